// Stand-in for a controller reached over the V9 protocol (the hardware behind the SDK's communication
// line). It keeps one byte image per SDKV9Table, laid out by FentevoV9Definitions: table read, write,
// rewrite and clear (0xFF), the master-key table (Security), functions, macros, counters and its address;
// it records what it executed, and plays a protocol card held on its reader. What it answers is what was
// written into it, or what its caller put in: the identity record, any table, the card on the reader.
using Fentevo.FentevoLib.Utils;
using Fentevo.Models;
using Fentevo.SDK.V9;
using Fentevo.SDK.V9.Tables;
using PelmeRia.Controllers.V9;

namespace PelmeRia.Stubs
{
    public class FentevoV9Device : SDKCommunication
    {
        /// <summary>
        /// Tables the controller addresses by record number rather than by byte: reader statuses, and the
        /// 256-byte records of the user memory and the local tables (WiFi, smart house).
        /// </summary>
        private static readonly Dictionary<SDKV9Table, int> RecordSizes = new Dictionary<SDKV9Table, int>
        {
            [SDKV9Table.ReaderStatus] = new TblDynamic().RecordSize,
            [SDKV9Table.userMemory7] = FentevoV9Controller.MAX_PAYLOAD_SIZE,
            [SDKV9Table.LocalTables] = FentevoV9Controller.MAX_PAYLOAD_SIZE,
        };

        private readonly FentevoV9Definitions _Definitions = new FentevoV9Definitions();
        private readonly Dictionary<SDKV9Table, byte[]> _Tables = new Dictionary<SDKV9Table, byte[]>();
        private byte[] _Reply = new byte[0];
        private bool _Connected;

        /// <summary>Address the device answers to.</summary>
        public byte Address { get; private set; }
        /// <summary>While set, the device answers nothing (it is switched off or unplugged).</summary>
        public bool Away { get; set; }
        /// <summary>So many of the next requests get no answer, as on a noisy line.</summary>
        public int DropNext { get; set; }

        /// <summary>Functions executed: function, reader and data.</summary>
        public List<(SDKV9Functions Function, byte Reader, byte[] Data)> Functions { get; } = new List<(SDKV9Functions, byte, byte[])>();
        public List<ushort> MacrosExecuted { get; } = new List<ushort>();
        /// <summary>Macro fields changed: macro, field and its new bytes.</summary>
        public List<(ushort MacroId, byte Field, byte[] Value)> MacroChanges { get; } = new List<(ushort, byte, byte[])>();
        public Dictionary<byte, int> Counters { get; } = new Dictionary<byte, int>();
        public List<SDKV9Table> Cleared { get; } = new List<SDKV9Table>();

        // The card held on the reader: its applications and files, by card address (for MIFARE the
        // application) and file number.
        private ProtocolCardType _CardType = ProtocolCardType.Unknown;
        private ulong _CardSerial;
        private readonly HashSet<uint> _Applications = new HashSet<uint>();
        private readonly Dictionary<(uint Address, ProtocolCardFile File), byte[]> _Files = new Dictionary<(uint, ProtocolCardFile), byte[]>();
        private int _CardDataWritten;

        /// <summary>
        /// A controller of the model (see FentevoDevices) and firmware at the address; with a commercial
        /// name (three letters and family) when it reports one.
        /// </summary>
        public FentevoV9Device(byte address, string model, int major, int minor, int build, string? commercialName = null, byte family = 0)
        {
            Address = address;
            FentevoByteTable application = _Definitions.DefApplication;
            byte[] identity = Table(SDKV9Table.Application, 0, application.GetRecordSize());
            Array.Fill(identity, (byte)0);
            application.SetValue(identity, "Model", model);
            application.SetValue(identity, "VersionMajor", major);
            application.SetValue(identity, "VersionMinor", minor);
            application.SetValue(identity, "BuildVersion", build);
            application.SetValue(identity, "DeviceType", 1);
            if (commercialName != null)
            {
                application.SetValue(identity, "CommercialName_Name", System.Text.Encoding.ASCII.GetBytes(commercialName));
                application.SetValue(identity, "CommercialName_Family", family);
            }
            SetTable(SDKV9Table.Application, 0, identity);
            SetTable(SDKV9Table.RWProtocolCardData, 0, new byte[_Definitions.DefProtocolCardStatus.GetRecordSize()]);
        }

        /// <summary>Puts bytes into a table, at the offset the controller reads it with.</summary>
        public void SetTable(SDKV9Table table, int offset, byte[] data)
        {
            offset = ByteOffset(table, offset);
            byte[] image = Image(table, offset + data.Length);
            Array.Copy(data, 0, image, offset, data.Length);
        }

        /// <summary>Bytes of a table at the offset the controller reads it with; 0xFF where nothing was written.</summary>
        public byte[] Table(SDKV9Table table, int offset, int length)
        {
            offset = ByteOffset(table, offset);
            byte[] image = Image(table, offset + length);
            return FentevoByteTable.GetSubArray(image, offset, length);
        }

        /// <summary>Puts a protocol card on the reader; a card of type Unknown takes it off.</summary>
        public void PutCard(ProtocolCardType type, ulong serial)
        {
            _CardType = type;
            _CardSerial = serial;
            _Applications.Clear();
            _Files.Clear();
            byte[] record = Table(SDKV9Table.RWProtocolCardData, 0, _Definitions.DefProtocolCardStatus.GetRecordSize());
            ShowCard(record);
            SetTable(SDKV9Table.RWProtocolCardData, 0, record);
        }

        /// <summary>The file of the card on the reader, or null.</summary>
        public byte[]? CardFile(uint address, ProtocolCardFile file)
        {
            return _Files.TryGetValue((address, file), out byte[]? data) ? data : null;
        }

        public override int Open()
        {
            return Reconnect();
        }

        public override void Close()
        {
            _Connected = false;
        }

        public override bool IsConnected()
        {
            return _Connected;
        }

        public override int Reconnect()
        {
            _Connected = !Away;
            return Away ? (int)CommunicationError.ReconnectFailed : 0;
        }

        public override int ChangeControllerAddress(byte address, byte newAddress, bool primary, byte param)
        {
            if (!Answers(address))
                return (int)CommunicationError.Timeout;
            Address = newAddress;
            return 0;
        }

        public override int ReadTable(byte address, SDKV9Table table, uint offset, uint length, SDKV9Attributes attributes, byte param, uint accessKey)
        {
            if (!Answers(address))
                return (int)CommunicationError.Timeout;
            _Reply = Table(table, (int)offset, (int)length);
            return (int)length;
        }

        public override int GetReplyData(int length, ref byte[]? data)
        {
            data = FentevoByteTable.GetSubArray(_Reply, 0, length);
            return 0;
        }

        public override int WriteTable(byte address, SDKV9Table table, uint offset, uint length, byte[] data, SDKV9Attributes attributes, byte param, uint accessKey)
        {
            if (!Answers(address))
                return (int)CommunicationError.Timeout;
            SetTable(table, (int)offset, FentevoByteTable.GetSubArray(data, 0, (int)length));
            if (table == SDKV9Table.RWProtocolCardData)
                TakeCardData((int)offset, (int)length);
            return (int)length;
        }

        public override int ReWriteTable(byte address, SDKV9Table table, uint offset, uint length, byte[] data, SDKV9Attributes attributes, byte param)
        {
            return WriteTable(address, table, offset, length, data, attributes, param, 0);
        }

        public override int ClearTable(byte address, SDKV9Table table, byte param)
        {
            if (!Answers(address))
                return (int)CommunicationError.Timeout;
            Array.Fill(Image(table, 0), (byte)0xFF);
            Cleared.Add(table);
            return 0;
        }

        /// <summary>The master-key item subcommand writes into the master cards (key) table.</summary>
        public override int Security(byte address, SDKV9SecSubcommands subcommand, uint offset, ushort length, byte[] data, SDKV9Attributes attributes, byte param)
        {
            return WriteTable(address, SDKV9Table.tMasterCards, offset, length, data, attributes, param, 0);
        }

        public override int ExecuteFunction(byte address, byte reader, SDKV9Functions function, byte param, SDKV9Attributes attributes)
        {
            return ExecuteFunction2(address, reader, function, param, new byte[0], 0, attributes);
        }

        public override int ExecuteFunction2(byte address, byte reader, SDKV9Functions function, byte param, byte[] data, byte length, SDKV9Attributes attributes)
        {
            if (!Answers(address))
                return (int)CommunicationError.Timeout;
            Functions.Add((function, reader, FentevoByteTable.GetSubArray(data, 0, length)));
            return 0;
        }

        public override int ExecuteMacro2(byte address, byte reader, ushort macroId, byte param, byte[] data, byte length, SDKV9Attributes attributes)
        {
            if (!Answers(address))
                return (int)CommunicationError.Timeout;
            MacrosExecuted.Add(macroId);
            return 0;
        }

        public override int ChangeMacro2(byte address, ushort macroId, byte field, byte[] value, SDKV9Attributes attributes)
        {
            if (!Answers(address))
                return (int)CommunicationError.Timeout;
            MacroChanges.Add((macroId, field, value));
            return 0;
        }

        public override int SetCounter(byte address, byte param, byte counterId, int value)
        {
            if (!Answers(address))
                return (int)CommunicationError.Timeout;
            Counters[counterId] = value;
            return 0;
        }

        /// <summary>Whether the device hears a request to the address.</summary>
        private bool Answers(byte address)
        {
            if (DropNext > 0)
            {
                DropNext--;
                return false;
            }
            return _Connected && !Away && address == Address;
        }

        private static int ByteOffset(SDKV9Table table, int offset)
        {
            return RecordSizes.TryGetValue(table, out int size) ? offset * size : offset;
        }

        /// <summary>The table's image, grown with erased bytes (0xFF) to at least the length.</summary>
        private byte[] Image(SDKV9Table table, int length)
        {
            _Tables.TryGetValue(table, out byte[]? image);
            image ??= new byte[0];
            if (image.Length < length)
            {
                int old = image.Length;
                Array.Resize(ref image, length);
                Array.Fill(image, (byte)0xFF, old, length - old);
                _Tables[table] = image;
            }
            return image;
        }

        /// <summary>
        /// Card data written after the status record is kept for the next command; a command written into
        /// the status record is carried out on the card held.
        /// </summary>
        private void TakeCardData(int offset, int length)
        {
            int cardData = FentevoV9Definitions.OFFSET_RECORDS_CARD_DATA;
            if (offset + length > cardData)
                _CardDataWritten = Math.Max(_CardDataWritten, offset + length - cardData);
            FentevoByteTable layout = _Definitions.DefProtocolCardStatus;
            if (offset >= layout.GetRecordSize())
                return;
            byte[] record = Table(SDKV9Table.RWProtocolCardData, 0, layout.GetRecordSize());
            layout.FirstRecord();
            var command = (ProtocolCardCommand)(byte)layout.GetValue(record, "Command");
            if (command == 0)
                return;
            ulong serial = ((ulong)(uint)layout.GetValue(record, "CardSerialHigh") << 32) | (uint)layout.GetValue(record, "CardSerialLow");
            uint address = (uint)layout.GetValue(record, "Address");
            int cardLength = (int)(uint)layout.GetValue(record, "Length");
            var file = (ProtocolCardFile)(byte)layout.GetValue(record, "CardFile");
            ProtocolCardError error = _CardType == ProtocolCardType.Unknown || serial != _CardSerial
                ? ProtocolCardError.ReadWriteError
                : RunCardCommand(command, address, file, cardLength);
            _CardDataWritten = 0;
            layout.SetValue(record, "Command", 0);
            layout.SetValue(record, "Error", error);
            ShowCard(record);
            SetTable(SDKV9Table.RWProtocolCardData, 0, record);
        }

        /// <summary>
        /// Carries out a command on the card held. A MIFARE card has applications that must be created
        /// before they are authenticated or get files, and files that must be created before they are
        /// written; on the other cards a write makes the file.
        /// </summary>
        private ProtocolCardError RunCardCommand(ProtocolCardCommand command, uint address, ProtocolCardFile file, int length)
        {
            bool mifare = _CardType == ProtocolCardType.MIFARE;
            var key = (address, file);
            switch (command)
            {
                case ProtocolCardCommand.Format:
                    _Applications.Clear();
                    _Files.Clear();
                    return ProtocolCardError.None;
                case ProtocolCardCommand.CreateApplication:
                    _Applications.Add(address);
                    return ProtocolCardError.None;
                case ProtocolCardCommand.Auth:
                    return !mifare || _Applications.Contains(address) ? ProtocolCardError.None : ProtocolCardError.AuthenticationErrororCardNotExists;
                case ProtocolCardCommand.CreateFile:
                    if (!_Applications.Contains(address))
                        return ProtocolCardError.AuthenticationErrororCardNotExists;
                    _Files[key] = new byte[length];
                    return ProtocolCardError.None;
                case ProtocolCardCommand.Write:
                    if (mifare && !_Files.ContainsKey(key))
                        return ProtocolCardError.AuthenticationErrororCardNotExists;
                    _Files[key] = Table(SDKV9Table.RWProtocolCardData, FentevoV9Definitions.OFFSET_RECORDS_CARD_DATA, _CardDataWritten);
                    return ProtocolCardError.None;
                case ProtocolCardCommand.Read:
                    if (!_Files.TryGetValue(key, out byte[]? data))
                        return ProtocolCardError.AuthenticationErrororCardNotExists;
                    SetTable(SDKV9Table.RWProtocolCardData, FentevoV9Definitions.OFFSET_RECORDS_CARD_DATA, data);
                    return ProtocolCardError.None;
                default:
                    return ProtocolCardError.ReadWriteError;
            }
        }

        /// <summary>The status record tells the type and serial of the card on the reader.</summary>
        private void ShowCard(byte[] record)
        {
            FentevoByteTable layout = _Definitions.DefProtocolCardStatus;
            layout.FirstRecord();
            layout.SetValue(record, "CardType", _CardType);
            layout.SetValue(record, "CardSerialLow", (uint)_CardSerial);
            layout.SetValue(record, "CardSerialHigh", (uint)(_CardSerial >> 32));
        }
    }
}
