using System.Text;
using Fentevo.FentevoLib.Definitions;
using Fentevo.FentevoLib.Locale;
using Fentevo.FentevoLib.Utils;
using Fentevo.SDK.V9;
using PelmeRia.Controllers.V7;
using PelmeRia.Controllers.V9;
using PelmeRia.Manager;

namespace PelmeRia.Controllers
{
    /// <summary>
    /// State and logic that the V7 and the V9 controller drivers share.
    /// </summary>
    public abstract class FentevoControllerBase
    {
        /// <summary>Layouts of the V7 protocol, shared by every controller for the settings and user records.</summary>
        private static readonly FentevoV7Definitions V7Layouts = new FentevoV7Definitions();
        /// <summary>Layouts of the V9 protocol.</summary>
        private static readonly FentevoV9Definitions V9Layouts = new FentevoV9Definitions();

        /// <summary>Size of the masters table that <see cref="PrepareMaster"/> empties.</summary>
        protected const int MASTERS_TABLE_SIZE = 64;

        private readonly EventHandler<FentevoDeviceStatus>? statusChanged;

        public int Id { get; }
        public string DeviceId { get; protected set; } = string.Empty;
        public string Name { get; protected set; } = string.Empty;
        public byte Address { get; protected set; }

        public int MaximumPayloadSize;
        public byte UserLength;
        public ulong CardMask = uint.MaxValue;
        public int PacketRetryCount = 3;
        public int PacketRetryDelay = 100;

        protected bool CommunicationLostEventGenerated;
        protected long FirstCommunicationLostEventTimestamp = -1L;
        protected int SequentialFailedOperations;

        /// <summary>Settings read by the last GetSettings.</summary>
        public FentevoData? Settings { get; protected set; }
        /// <summary>Settings the controller was added with.</summary>
        public FentevoData InitSettings { get; protected set; } = new FentevoData();

        public TimeZoneInfo TimeZone { get; protected set; } = TimeZoneInfo.Local;
        protected DateTime LastSetTime = DateTime.MinValue;
        /// <summary>Seconds between two time settings when the last setting is checked.</summary>
        protected int TimeSetFrequency = 3600;

        protected ControllerType controllerType = ControllerType.Unknown;
        protected ControllerType connectedControllerType = ControllerType.Unknown;
        protected CommunicationProtocol connectedControllerProtocol = CommunicationProtocol.simple;
        protected int connectedControllerVersion;
        protected string connectedControllerModel = string.Empty;
        protected DateTime connectedControllerDeviceTime;
        protected byte connectedControllerMemoryCapacity;
        protected ControllerDeviceType connectedDeviceType;
        protected ControllerDeviceType configuredDeviceType;
        protected bool connectedControllerShowCounterData;
        protected CommercialNameDescriptor? connectedControllerCommercialName;
        protected CommercialNameData? connectedControllerCommercialNameData;
        protected SoftwareFuses connectedControllerSoftwareFuses;
        protected HardwareFuses connectedControllerHardwareFuses;
        protected string connectedControllerMACAddress = string.Empty;
        protected bool isCommercialNameV2;
        /// <summary>Whether written data takes effect only after a commit (reload) of the controller.</summary>
        protected bool connectedControllerRequiresCommit = true;

        protected FentevoControllerDescriptor configuredControllerDescriptor = FentevoDevices.UnknownDescriptor;
        protected FentevoControllerDescriptor connectedControllerDescriptor = FentevoDevices.UnknownDescriptor;

        public FentevoDeviceStatus DeviceStatus { get; } = new FentevoDeviceStatus();
        public PelmeRiaReaderInfo ReaderInfo { get; } = new PelmeRiaReaderInfo();
        public PelmeRiaDoorInfo DoorInfo { get; } = new PelmeRiaDoorInfo();

        protected FentevoEvent LastReceivedEvent = new FentevoEvent();
        protected List<FentevoEvent> SoftwareEvents = new List<FentevoEvent>();

        /// <summary>Packed date that stands for "no lower limit".</summary>
        protected readonly DateTime fentevoNotUsedMinDate = new DateTime(2000, 1, 1);
        /// <summary>Packed date that stands for "no upper limit".</summary>
        protected readonly DateTime fentevoNotUsedMaxDate = new DateTime(2099, 12, 31);

        protected FentevoControllerBase(int id)
        {
            Id = id;
            DeviceStatus.Id = id;
        }

        protected FentevoControllerBase(int id, EventHandler<FentevoDeviceStatus> statusChanged) : this(id)
        {
            this.statusChanged = statusChanged;
        }

        #region Overridable members

        private protected abstract void SetAddress(byte a);

        public abstract FentevoData GetSettings();

        public abstract void WaitForController(int maxTime = 30000, bool waitForControllerDelay = false);

        public abstract byte[] MemoryRead(SDKV9Table table, int offset, int length, TaskProgress? progress = null);

        /// <summary>
        /// Writes the memory in packets of the largest payload, each through the controller's own write,
        /// which a controller overrides with its line's write.
        /// </summary>
        public virtual void MemoryWrite(SDKV9Table table, int offset, byte[] memory, TaskProgress? progress = null)
        {
            int packetLength = GetPacketLength(0);
            for (int done = 0; done < memory.Length; done += packetLength)
            {
                MemoryWrite(table, offset + done, FentevoByteTable.GetSubArray(memory, done, Math.Min(packetLength, memory.Length - done)));
                progress?.Report(100 * done / memory.Length);
            }
            progress?.Complete();
        }

        /// <summary>Address of the card's record in the users table, or -1.</summary>
        public abstract int FindCard(string code);

        /// <summary>Makes written data take effect; controllers that apply writes at once need nothing.</summary>
        public virtual void Commit(bool reset, bool silent = false, bool waitForControllerDelay = false)
        {
            if (connectedControllerRequiresCommit)
                WaitForController(30000, waitForControllerDelay);
        }

        /// <summary>Writes a part of the users table, at an address relative to its start.</summary>
        public virtual void MemoryCardWrite(int address, byte[] memory, bool writeBack, bool wait)
        {
            MemoryWrite(SDKV9Table.Users, address, memory);
        }

        public virtual int ExecuteMacro2(int Macro2Id)
        {
            throw new NotSupportedException($"{GetType().Name} has no macros 2.");
        }

        public virtual int ChangeMacro2(PelmeRia.Definitions.ChangeMacro2Options changeMacro2Options)
        {
            throw new NotSupportedException($"{GetType().Name} has no macros 2.");
        }

        /// <summary>Short identity of the controller for discovery.</summary>
        public virtual PelmeRiaDiscoveryController ToDiscovery()
        {
            return new PelmeRiaDiscoveryController
            {
                Id = Id,
                DeviceId = DeviceId,
                Name = Name,
                Address = Address,
                Model = connectedControllerModel,
                Version = connectedControllerVersion.ToString(),
                ControllerType = connectedControllerType,
            };
        }

        #endregion

        #region Settings

        /// <summary>
        /// Takes the settings a controller is added with: address, name, device id, configured model,
        /// retries, time zone and time-set frequency.
        /// </summary>
        protected void Add_base(FentevoData settings)
        {
            InitSettings = settings;
            Address = Convert.ToByte(settings.Get("Address"));
            Name = settings.Get("Name", true) ?? string.Empty;
            DeviceId = settings.Get("DeviceId", true) ?? $"{Id}@{Address}";
            configuredControllerDescriptor = FentevoDevices.GetDescriptorByModel(settings.Get("Model", true));
            controllerType = configuredControllerDescriptor.controllerType;
            PacketRetryCount = settings.Get("PacketRetryCount", PacketRetryCount);
            PacketRetryDelay = settings.Get("PacketRetryDelay", PacketRetryDelay);
            TimeSetFrequency = settings.Get("TimeSetFrequency", TimeSetFrequency);
            string? timeZone = settings.Get("TimeZone", true);
            if (!string.IsNullOrEmpty(timeZone))
                TimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        }

        protected string GetSettingValue(string key)
        {
            return GetSettingValue(key, false)!;
        }

        /// <summary>A setting read from the controller, else one it was added with.</summary>
        protected string? GetSettingValue(string key, bool optional)
        {
            string? value = Settings?.Get(key, true) ?? InitSettings.Get(key, true);
            if (value == null && !optional)
                throw new FentevoExceptionBadData($"Setting {key} is not known for controller {DeviceId}.");
            return value;
        }

        /// <summary>Layout of the system settings record in the controller's parameters table.</summary>
        private FentevoByteTable SystemSettingsLayout
        {
            get
            {
                bool v9Settings = this is FentevoV9Controller || FentevoDevices.V7to9Controllers.Contains(controllerType);
                return v9Settings ? V7Layouts.V9DefSettings : V7Layouts.DefSettings;
            }
        }

        /// <summary>Reads the system settings from the controller.</summary>
        protected FentevoData GetSystemSettings()
        {
            FentevoByteTable layout = SystemSettingsLayout;
            layout.FirstRecord();
            byte[] record = MemoryRead(SDKV9Table.tParameters, 0, layout.GetRecordSize());
            FentevoData result = new FentevoData();
            foreach (var item in layout.GetTableItems())
                result.Set(item.Key, layout.GetValueAsString(record, item.Key));
            return result;
        }

        /// <summary>Settings of the finger readers and the card number length, as the controller was added with them.</summary>
        protected FentevoData GetFingerSettings()
        {
            FentevoData result = new FentevoData();
            foreach (var item in InitSettings.Where(s => s.Key.StartsWith("Finger", StringComparison.Ordinal) || s.Key == "CardNumberLength"))
                result.Set(item.Key, item.Value);
            return result;
        }

        /// <summary>
        /// Writes the given system settings into the controller; the other settings keep their values.
        /// Keys the settings record does not hold are skipped.
        /// </summary>
        protected void UpdateSystemSettings(FentevoData settings)
        {
            FentevoByteTable layout = SystemSettingsLayout;
            layout.FirstRecord();
            byte[] record = MemoryRead(SDKV9Table.tParameters, 0, layout.GetRecordSize());
            foreach (var item in settings)
            {
                if (!layout.ContainsKey(item.Key))
                    continue;
                layout.SetValue(ref record, item.Key, item.Value);
                Settings?.Set(item.Key, item.Value);
            }
            MemoryWrite(SDKV9Table.tParameters, 0, record);
        }

        /// <summary>
        /// The controller's current system settings with the given values over them, Unicode turned into its flag value.
        /// </summary>
        protected FentevoData PrepareV9Settings(FentevoData data)
        {
            FentevoData settings = GetSystemSettings();
            foreach (var item in data)
            {
                if (settings.ContainsKey(item.Key))
                    settings.Set(item.Key, item.Value);
            }
            if (settings.ContainsKey("EnableUnicode"))
                settings.Set("EnableUnicode", data.Get("EnableUnicode", true) == "true" ? "254" : "255");
            return settings;
        }

        #endregion

        #region Connected controller

        protected void CheckAddress(byte address)
        {
            if (address == 0 || address == 255)
                throw new FentevoExceptionBadData($"Address {address} is not a valid controller address.");
        }

        /// <summary>Checks that the address lies in the range the model allows.</summary>
        protected void CheckControllerAddress(FentevoControllerDescriptor descriptor, byte address)
        {
            if (address < descriptor.minAddress || address > descriptor.maxAddress)
                throw new FentevoExceptionBadData($"Address {address} is out of range {descriptor.minAddress}-{descriptor.maxAddress} of model {descriptor.model}.");
        }

        protected void SetConnectedControllerVersion(int major, int minor, int build, CommunicationProtocol protocol)
        {
            connectedControllerVersion = major * 10000 + minor * 100 + build;
            connectedControllerProtocol = protocol;
        }

        /// <summary>Firmware 9 and the V9 protocol apply written data at once; older firmware needs a commit.</summary>
        protected void SetConnectedControllerCommitOptions()
        {
            connectedControllerRequiresCommit = connectedControllerProtocol == CommunicationProtocol.simple && connectedControllerVersion < 90000;
        }

        protected void SetConnectedControllerDescriptor()
        {
            connectedControllerDescriptor = FentevoDevices.GetDescriptorByModel(connectedControllerModel);
            connectedControllerType = connectedControllerDescriptor.controllerType;
        }

        protected void SetConnectedControllerCommercialName(byte[] name, byte communication, byte @case, byte output, byte family, byte subType, byte card, byte deviceType, byte subdeviceType, byte processor)
        {
            connectedControllerCommercialNameData = new CommercialNameData
            {
                Name = Encoding.ASCII.GetString(name).TrimEnd('\0'),
                Communication = communication,
                Case = @case,
                Output = output,
                Family = family,
                SubType = subType,
                Card = card,
                DeviceType = deviceType,
                SubdeviceType = subdeviceType,
                Processor = processor,
            };
        }

        /// <summary>Largest packet that holds whole chunks of the given size.</summary>
        protected int GetPacketLength(int chunkSize)
        {
            if (chunkSize <= 0 || chunkSize >= MaximumPayloadSize)
                return MaximumPayloadSize;
            return MaximumPayloadSize / chunkSize * chunkSize;
        }

        protected void OnDeviceReaderStateChanged(PelmeRiaReaderInfo readerInfo)
        {
            statusChanged?.Invoke(this, DeviceStatus);
        }

        protected void OnDeviceDoorStateChanged(PelmeRiaDoorInfo doorInfo)
        {
            statusChanged?.Invoke(this, DeviceStatus);
        }

        #endregion

        #region Users

        /// <summary>Content of an empty masters table.</summary>
        protected byte[] PrepareMaster()
        {
            byte[] masters = new byte[MASTERS_TABLE_SIZE];
            Array.Fill(masters, (byte)0xFF);
            return masters;
        }

        /// <summary>Anti-pass-back status that the controller keeps for the card; 0 when it has no such card.</summary>
        protected byte GetAntiPassBackDirection(string cardId)
        {
            int address = FindCard(cardId);
            if (address < 0)
                return 0;
            bool v9 = this is FentevoV9Controller;
            FentevoByteTable layout = v9 ? V9Layouts.DefUsers : V7Layouts.DefUser;
            string item = v9 ? "FlagsAPBStatus" : "InOut";
            layout.FirstRecord();
            byte[] record = MemoryRead(SDKV9Table.Users, address, v9 ? layout.GetRecordSize() : UserLength);
            return Convert.ToByte(layout.GetValue(record, item));
        }

        /// <summary>Packs a date as year since 2000 (7 bits), month (4 bits) and day (5 bits); an unset date packs <paramref name="notUsed"/>, a blocked one 0.</summary>
        protected ushort PackDate(DateTime date, DateTime notUsed, bool blocked = false)
        {
            if (blocked)
                return 0;
            if (date < fentevoNotUsedMinDate || date > fentevoNotUsedMaxDate)
                date = notUsed;
            return (ushort)(((date.Year - 2000) << 9) | (date.Month << 5) | date.Day);
        }

        protected DateTime UnPackDate(ushort packed)
        {
            int month = (packed >> 5) & 0x0F;
            int day = packed & 0x1F;
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(2000 + (packed >> 9), month))
                return DateTime.MinValue;
            return new DateTime(2000 + (packed >> 9), month, day);
        }

        protected byte[] PackUserNameUnicode(string? name)
        {
            return new FentevoUnicodeEncoding().GetBytes(name ?? string.Empty);
        }

        protected string UnPackUserNameUnicode(byte[] data)
        {
            string name = new FentevoUnicodeEncoding().GetString(data);
            int end = name.IndexOf('\0');
            return end < 0 ? name : name.Substring(0, end);
        }

        #endregion

        #region Events

        /// <summary>Records a function run by the software as an event of the controller.</summary>
        protected void GenerateSoftwareEvent(int function, int reader, int adminId)
        {
            DateTime now = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZone).RoundTimeToSeconds();
            SoftwareEvents.Add(new FentevoEvent(DateTime.Now)
            {
                Time = now,
                UTCOffset = GetUTCOffset(now),
                DSTDelta = GetDSTDelta(now),
                ControllerId = Id,
                Address = Address,
                Reader = reader,
                UserToken = adminId.ToString(),
                EventId = function,
            });
        }

        protected TimeSpan GetUTCOffset(DateTime time)
        {
            return TimeZone.GetUtcOffset(time);
        }

        /// <summary>Daylight saving shift in force at the time.</summary>
        protected TimeSpan GetDSTDelta(DateTime time)
        {
            return TimeZone.GetUtcOffset(time) - TimeZone.BaseUtcOffset;
        }

        #endregion
    }
}
