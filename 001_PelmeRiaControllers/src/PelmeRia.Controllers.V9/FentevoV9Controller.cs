using Fentevo.FentevoLib;
using Fentevo.FentevoLib.Definitions;
using Fentevo.FentevoLib.Logger;
using Fentevo.FentevoLib.Utils;
using Fentevo.SDK.V9;
using Fentevo.SDK.V9.Tables;
using PelmeRia.Communication;
using PelmeRia.Controllers.V9;
using PelmeRia.Controllers.V9.Tables;
using PelmeRia.Manager;
using System;
using System.Diagnostics;


namespace PelmeRia.Controllers.V9
{
    public partial class FentevoV9Controller : FentevoControllerBase, IFentevoController, IDisposable
    {
        private FentevoV9Definitions _Definitions = new FentevoV9Definitions(); 

        public FentevoV9Definitions Definitions { get { return _Definitions; } }

        private SDKCommunication _CommunicationLine;

        /// <summary>
        /// Parameter komunikacie podla pouzitej zbernice.
        /// </summary>
        private byte _Param
        {
            get { return (byte)(_Bus == CommunicationBus.ProtocolReader ? PROTOCOL_READER_FLAG : 0); }
        }

        /// <summary>
        /// Logovanie spravy.
        /// </summary>
        /// <param name="msgLevel">Uroven spravy</param>
        /// <param name="msg">Sprava</param>
        private void Log(Message msgLevel, string msg)
        {
            Log(msgLevel, msg, "", DeviceId, 10, null);
        }

        /// <summary>
        /// Logovanie spravy.
        /// </summary>
        /// <param name="msgLevel">Uroven spravy</param>
        /// <param name="msg">Sprava</param>
        /// <param name="function">Volana funkcia</param>
        /// <param name="device">Zariadenie</param>
        /// <param name="dbgLevel">Uroven debugovania</param>
        /// <param name="e">Výnimka</param>
        private void Log(Message msgLevel, string msg, string function, string device, int dbgLevel = 10, Exception e = null)
        {
            if (string.IsNullOrWhiteSpace(device))
                device = DeviceId;

            Logger.LogMessage(msgLevel, "Device: " + device + " " + msg, "", function, e, dbgLevel);
        }


        private bool RTCBatteryWasEmpty = false;

        /// <summary>
        /// Maximálne povolená veľkosť packetu pre komunikáciu.
        /// </summary>
        public const int MAX_PAYLOAD_SIZE = 256;
        /// <summary>
        /// Príznaky pre prepínanie protokolu
        /// </summary>
        private const byte PROTOCOL_READER_FLAG = 0x40;

        /// <summary>
        /// Maska pre podporu skrytej Unicode bezpečnostnej zložky v ID kóde.
        /// 
        /// Envision.ID(akceptuje kompletné ID kódy)
        /// HID ID(povoliť Unicode SIA-UAS 1.0)
        /// HID ID(zakázať Unicode)
        /// FreeDOOR ID(prijíma kompletné ID kódy)
        /// </summary>
        const string UNICODE_ENABLED = "254";
        const string UNICODE_DISABLED = "255";

        /// <summary>
        /// Udržiavaný offset na poslednú udalosť, ktorý ešte nebol spracovaný.
        /// </summary>
        private int SavedEventOffset = -1;
        /// <summary>
        /// Aktuálny offset na poslednú udalosť v zariadení.
        /// </summary>
        private int LastEventOffset = -1;
        /// <summary>
        /// Offset na poslednú udalosť, ktorá ešte nebola vyčítaná.
        /// </summary>
        private int NewEventOffset = -1;

        private SDKV9Attributes getEventsFlags = SDKV9Attributes.Saved | SDKV9Attributes.NotSaved;

        /// <summary>
        /// Vlastnosť, ktorá uchováva informáciu o prítomnosti nespracovaných udalostí.
        /// </summary>
        private bool hasWaitingEvents = true;

        /// <summary>
        /// Priznak push komunikacie.
        /// </summary>
        private bool isPushCommunication = false;

        private bool isInEventWaitState = false;

        /// <summary>
        /// Interval, v ktorom presvedcujeme zariadenie, ze odpovedame.
        /// </summary>
        private int pushKeepAliveInterval = 10000;
        /// <summary>
        /// INterval, ktorý bol posledný raz aplikovaný.
        /// </summary>
        private Stopwatch pushKeepAliveStopwatch = new Stopwatch();

        private bool isOfflineMode = false;

        private byte[] DoorToReader = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        /// <summary>
        /// Stavtove bajty zariadeni.
        /// </summary>
        byte StatusAllInput = 0x00;
        byte StatusAllOutput = 0x00;
        byte StatusAllReader = 0x00;
        byte StatusAllBreakIn = 0x00;

        /// <summary>
        /// Cipher key 3Pro pre Kjd karty
        /// 32 znakov Kjd.
        /// </summary>
        private readonly byte[] RWCardKjd = new byte[32];
        /// <summary>
        /// Cipher key 3Pro pre Knc karty
        /// 32 znakov padding
        /// </summary>
        private readonly byte[] RWCardKnc = new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 };
        /// <summary>
        /// Cipher key 3Pro pre Ktp karty, padding
        /// </summary>
        private readonly byte[] RWCardKtp = new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255};

        private byte[] Key3PROCurrent;
        private byte[] Key3PROOld;
        private byte[] Key3PRODefault;
        private byte[] KeyMobile;
        private byte[] KeyThirdParty;

        /// <summary>
        /// Spojenie medzi CardNumber a ControllerId.
        /// </summary>
        System.Collections.Generic.Dictionary<int, int> AddressToControllerId = new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// Konštruktor. Pouziva sa pri volani externej DLL.
        /// </summary>
        public FentevoV9Controller(int id) : base(id)
        {
            // V9 przy komunikácii nedochádza k zlyhaniam samostatne
            this.CommunicationLostEventGenerated = false;
            this.FirstCommunicationLostEventTimestamp = -1L;
            this.SequentialFailedOperations = 0;
        }

        /// <summary>
        /// Konštruktor. Pouziva sa pri volani z Fentevo klienta.
        /// </summary>
        public FentevoV9Controller(int id, EventHandler<FentevoDeviceStatus> statusChanged) : base(id, statusChanged)
        {
            // V9 przy komunikácii nedochádza k zlyhaniam samostatne
            this.CommunicationLostEventGenerated = false;
            this.FirstCommunicationLostEventTimestamp = -1L;
            this.SequentialFailedOperations = 0;
        }

        public byte GetDoorReader(int door)
        {
            return DoorToReader[door - 1];
        }

        public byte GetReaderDoor(int reader)
        {
            for (int i = 0; i < DoorToReader.Length; i++)
            {
                if (reader == DoorToReader[i])
                    return (byte)(i + 1);
            }

            return 0;
        }

        /// <summary>
        /// Nastavenie prisluchajuceho citacky pre dvere.
        /// </summary>
        /// <param name="door"></param>
        /// <param name="reader"></param>
        private void SetDoorReader(int door, byte reader)
        {
            DoorToReader[door - 1] = reader;
        }

        /// <summary>
        /// Vytvorenie skratenej reprezentacie zariadenia
        /// </summary>
        /// <returns>Inicializovaný objekt pre identifikáciu</returns>
        public override PelmeRiaDiscoveryController ToDiscovery()
        {
            PelmeRia.Manager.PelmeRiaDiscoveryController result = base.ToDiscovery();
            if (result != null)
            {
                result.CommercialNameData = connectedControllerCommercialNameData;
                result.CommercialName = connectedControllerCommercialName?.GetDetailedCommercialName() ?? string.Empty;
                result.BaseCommercialName = connectedControllerCommercialName?.FullCommercialName ?? string.Empty;
                result.SoftwareFuses = connectedControllerSoftwareFuses;
                result.HardwareFuses = connectedControllerHardwareFuses;
            }
            return result;
        }

        /// <summary>
        /// Pridanie kontroléra.
        /// </summary>
        /// <param name="settings"></param>
        public void Add(FentevoData settings)
        {
            Log(Message.DEBUG, "Add IN " + Id, "Add", DeviceId);

            Add_base(settings);

            // Mozny limit velkosti packetu.
            if (!int.TryParse(settings.Get("MaximumPayloadSize", true), out this.MaximumPayloadSize) || !(this.MaximumPayloadSize > 0) || this.MaximumPayloadSize > MAX_PAYLOAD_SIZE)
            {
                if (this.MaximumPayloadSize != 0)
                    Log(Message.WARNING, "MaximumPayloadSize invalid value", "Add", DeviceId, 3);
                this.MaximumPayloadSize = MAX_PAYLOAD_SIZE;
            }

            if (this.controllerType == ControllerType.ProtocolReader)
            {
                this.MaximumPayloadSize = 32;
                Log(Message.WARNING, "MaximumPayloadSize set 32 for ProtocolReader", "Add", DeviceId, 3);
            }

            // Kontroluje, ci je sa priradena adresa nachadza v rozmedzi, na ktore je to zariadenie povolene.
            CheckControllerAddress(this.configuredControllerDescriptor, this.Address);

            for (int i = 1; i <= 16; i++)
            {
                for (int j = 1; j <= 16; j++)
                {
                    bool used = settings.Get("Reader" + i + "Door" + j, true) == "true";
                    if (used)
                    {
                        SetDoorReader(j, (byte)i);
                        break;
                    }
                }
            }

            //Update manual set controller type for discovery to correct latter
            if (settings.Get("DeviceType", true) != null)
            {
                this.configuredDeviceType = (ControllerDeviceType)(Enum.Parse(typeof(ControllerDeviceType), settings.Get("DeviceType", true)));
            }

            //set card present indication
            this.connectedControllerShowCounterData = settings.Get("CounterDataShown", true) == "true";

            // Dĺžka číselného identifikátora užívateľa je 32 bytov vždy (ako číselný reťazec).
            this.UserLength = 32;

            // Dĺžka fyzického identifikátora je konfigurovateľná.
            CardNumberLength lenCardNumber = settings.Get<CardNumberLength>("CardNumberLength", CardNumberLength._4bytes);
            this.CardMask = ulong.MaxValue >> (64 - Math.Min((int)lenCardNumber * 8, 64));

            // Zapnutie/vypnutie pushovania udalosti.
            if (settings.Get("EnablePushEvents", true) != null)
            {
                this.isPushCommunication = settings.Get("EnablePushEvents", true) == "true";
            }

            // Interval udrziavania push spojenia
            if (settings.Get("ComPushKeepAliveInterval", true) != null)
            {
                try
                {
                    this.pushKeepAliveInterval = Convert.ToInt32(settings.Get("ComPushKeepAliveInterval", true));
                }
                catch (System.Exception)
                {
                    Log(Message.WARNING, "ComPushKeepAliveInterval invalid value for " + Id, "Add", DeviceId);
                }
            }

            this.isOfflineMode = controllerType == ControllerType.Betax ||
                                  settings.Get("OfflineMode", true) == "true";

            // V9 Keys pro kodování identifikačních karet
            this.Key3PROCurrent = settings.Get("Key3PROCurrent", RWCardKjd);
            this.Key3PROOld = settings.Get("Key3PROOld", RWCardKjd);
            this.Key3PRODefault = settings.Get("Key3PRODefault", RWCardKjd);
            this.KeyMobile = settings.Get("KeyMobile", RWCardKjd);
            this.KeyThirdParty = settings.Get("KeyThirdParty", RWCardKtp);

            Log(Message.INFO, "Add controller " + Id + " with address " + Address, "Add", DeviceId);
        }

        /// <summary>
        /// Pripojenie kontroléra.
        /// </summary>
        public void Connect()
        {
            int ret = _CommunicationLine.Open();
            switch (ret)
            {
                case 0:
                    Log(Message.INFO, "Open returned " + ret, "Connect", DeviceId);
                    break;
                default:
                    Log(Message.WARNING, "Open returned " + ret, "Connect", DeviceId);
                    break;
            }
        }

        /// <summary>
        /// Odpojenie kontroléra od komunikačnej linky.
        /// </summary>
        public void Disconnect()
        {
            this._CommunicationLine.Close();
            Log(Message.INFO, "Close called", "Disconnect", DeviceId);
        }

        /// <summary>
        /// Opätovné pripojenie kontroléra na komunikačnú linku, ak nieje aktívne.
        /// </summary>
        /// <returns></returns>
        private bool Reconnect()
        {
            if (_CommunicationLine.IsConnected())
            {
                return true;
            }

            int ret = _CommunicationLine.Reconnect();
            switch (ret)
            {
                case 0:
                    Log(Message.DEBUG, "Reconnect returned " + ret, "Reconnect", DeviceId);
                    return true;
                default:
                    Log(Message.WARNING, "Reconnect returned " + ret, "Reconnect", DeviceId);
                    return false;
            }
        }

        /// <summary>
        /// Kontrola vystupu viacerych funkcii, ci neskoncili s chybou.
        /// </summary>
        /// <param name="reply">
        /// Vystup funkcie.
        /// </param>
        /// <exception cref="FentevoException">
        /// </exception>
        public static void CheckReply(int reply)
        {
            if (reply >= 0)
                return;

            string text;
            if (reply <= -100000 && reply > -200000)
                text = $"Communication error {reply} (SocketError {-100000 - reply})!";
            else if (reply <= -200000)
                text = $"Communication error {reply} (SerialPortError {-200000 - reply})!";
            else if (Enum.IsDefined(typeof(CommunicationError), reply))
                text = $"Communication error {reply} ({(CommunicationError)reply})!";
            else
                text = $"Communication error {reply}!";
            throw new FentevoExceptionCommunication(text);
        }

        /// <summary>
        /// Kontrola vystupu viacerych funkcii, ci neskoncili s chybou.
        /// </summary>
        /// <param name="reply">
        /// Vystup funkcie.
        /// </param>
        /// <exception cref="FentevoException">
        /// </exception>
        public static void CheckReplyData(int reply)
        {
            if (reply != 0)
                throw new FentevoExceptionCommunication($"Communication error {reply}!");
        }

        /// <summary>
        /// Nastavenie linky pre kontrolér. Musí byť volané pred prácou s kontrolérom.
        /// </summary>
        /// <param name="line">
        /// Komunikačná línka.
        /// </param>
        public void SetCommunicationLine(SDKCommunication line)
        {
            Log(Message.DEBUG, "SetCommunicationLine for " + Id, nameof(SetCommunicationLine), "");
            _CommunicationLine = line;
        }

        /// <summary>
        /// Vráti referenciu na nastavenú komunikačnú linku.
        /// </summary>
        /// <returns></returns>
        public SDKCommunication GetCommunicationLine()
        {
            return _CommunicationLine;
        }

        /// <summary>
        /// Neimplementovaná metóda pre nastavenie virtuálneho transport layera.
        /// </summary>
        /// <param name="stream"></param>
        /// <exception cref="NotSupportedException"></exception>
        public void SetCommunicationStream(IFentevoCommunicationStream stream)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Nastavenie adresy pre kontrolér
        /// </summary>
        /// <param name="a">
        /// Nová adresa.
        /// </param>
        private protected override void SetAddress(byte a) 
        {
            int ret = _CommunicationLine.ChangeControllerAddress(Address, a, true, _Param);

            switch (ret)
            {
                case 0:
                    Address = a;
                    Reconnect();
                    Log(Message.DEBUG, "SetAddress returned " + ret, "SetAddress", DeviceId);
                    break;
                default:
                    Log(Message.WARNING, "SetAddress returned " + ret, "SetAddress", DeviceId);
                    break;
            }
        }

        /// <summary>
        /// Spustenie resetu kontroléra. Kontrolér odstraňuje z pamäte všetky dočasný objekty, tabuľky, a pod.
        /// </summary>
        public void Reset()
        {
            ExecuteFunction(SDKV9Functions.ResetDevice, SDKV9Attributes.None);
        }

        /// <summary>
        /// Spustenie identifikácie kontroléra - preblikanie signalizačné diody pre daný kontrolér.
        /// </summary>
        public void Identify()
        {
            ExecuteFunction(SDKV9Functions.IdentifyDevice, SDKV9Attributes.None);
        }

        /// <summary>
        /// Stav aktuálnej, zvolenej adresy kontroléra.
        /// </summary>
        /// <returns>Stav aktuálnej, zvolenej adresy kontroléra.</returns>
        public override FentevoData GetSettings()
        {
            Log(Message.DEBUG, "In GetSettings", "GetSettings", DeviceId);

            FentevoData settings = GetApplicationSettings();
            settings.Merge(GetSystemSettings());
            settings.Merge(GetFingerSettings());

            this.Settings = settings;

            Log(Message.DEBUG, "Out GetSettings", "GetSettings", DeviceId);

            return settings;
        }

        /// <summary>
        /// Stavy nastavení, pro aktuální adresu zařízení, read-only.
        /// </summary>
        /// <returns>Aktuální nastavení.</returns>
        public FentevoData GetApplicationSettings()
        {
            return this.GetApplicationSettings(this.PacketRetryCount);
        }

        /// <summary>
        /// Stavy nastavení, pro aktuální adresu zařízení, read-only.
        /// </summary>
        /// <returns>Aktuální nastavení.</returns>
        public FentevoData GetApplicationSettings(int retry)
        {
            byte[] dResult = MemoryRead(SDKV9Table.Application, 0, this._Definitions.DefApplication.GetRecordSize(), retry, 0, null);

            FentevoData result = new FentevoData();
            foreach (var item in this._Definitions.DefApplication.GetTableItems())
            {
                result.Set(item.Key, this._Definitions.DefApplication.GetValueAsString(dResult, item.Key));
            }

            byte versionMajor = 0;
            ushort versionMinor = 0;
            byte buildVersion = 0;
            byte[] commercialName_Name = new byte[3];
            byte commercialName_Communication = 0;
            byte commercialName_Case = 0;
            byte commercialName_Output = 0;
            byte commercialName_Family = 0;
            byte commercialName_SubType = 0;
            byte commercialName_Card = 0;
            byte commercialName_DeviceType = 0;
            byte commercialName_SubdeviceType = 0;
            byte commercialName_Processor = 0;

            ushort allInput = 0;
            byte allOutput = 0;
            byte allReaderBlocked = 0;
            byte allBreakIn = 0;
            byte allOutputUnlocked = 0;

            uint CN2_did = 0;
            uint CN2_dser = 0;
            string CN2_dname = string.Empty;
            byte CN2_dhw = 0;
            byte CN2_dgen = 0;
            ushort CN2_dsw = 0;
            ushort CN2_dssw = 0;

            foreach (var item in this._Definitions.DefApplication.GetTableItems())
            {
                string value = result.Get(item.Key);

                switch (item.Key)
                {
                    case "CN2_did":
                        CN2_did = (uint)this._Definitions.DefApplication.GetValue(dResult, item.Key);
                        value = CN2_did.ToString();
                        break;
                    case "CN2_dser":
                        CN2_dser = (uint)this._Definitions.DefApplication.GetValue(dResult, item.Key);
                        value = CN2_dser.ToString();
                        break;
                    case "CN2_dname":
                        CN2_dname = this._Definitions.DefApplication.GetValueAsString(dResult, item.Key);
                        value = CN2_dname;
                        break;
                    case "CN2_dhw":
                        CN2_dhw = (byte)this._Definitions.DefApplication.GetValue(dResult, item.Key);
                        value = CN2_dhw.ToString();
                        break;
                    case "CN2_dgen":
                        CN2_dgen = (byte)this._Definitions.DefApplication.GetValue(dResult, item.Key);
                        value = CN2_dgen.ToString();
                        break;
                    case "CN2_dsw":
                        CN2_dsw = (ushort)this._Definitions.DefApplication.GetValue(dResult, item.Key);
                        value = CN2_dsw.ToString();
                        break;
                    case "CN2_dssw":
                        CN2_dssw = (ushort)this._Definitions.DefApplication.GetValue(dResult, item.Key);
                        value = CN2_dssw.ToString();
                        break;

                    case "Model":
                        this.connectedControllerModel = this._Definitions.DefApplication.GetValueAsString(dResult, item.Key);
                        value = this.connectedControllerModel;
                        break;
                    case "VersionMajor":
                        versionMajor = (byte)this._Definitions.DefApplication.GetValue(dResult, "VersionMajor");
                        value = versionMajor.ToString();
                        break;
                    case "VersionMinor":
                        versionMinor = (ushort)this._Definitions.DefApplication.GetValue(dResult, "VersionMinor");
                        value = versionMinor.ToString();
                        break;
                    case "BuildVersion":
                        buildVersion = (byte)this._Definitions.DefApplication.GetValue(dResult, "BuildVersion");
                        value = buildVersion.ToString();
                        break;
                    case "LastEventOffset":
                        LastEventOffset = Convert.ToInt32(this._Definitions.DefApplication.GetValue(dResult, "LastEventOffset"));
                        SavedEventOffset = LastEventOffset;
                        value = LastEventOffset.ToString();
                        break;
                    case "NewEventOffset":
                        NewEventOffset = Convert.ToInt32(this._Definitions.DefApplication.GetValue(dResult, "NewEventOffset"));
                        value = NewEventOffset.ToString();
                        break;
                    case "DeviceType":
                        string devType = this._Definitions.DefApplication.GetValueAsString(dResult, item.Key);
                        Enum.TryParse(devType, out this.connectedDeviceType);
                        value = devType;
                        break;

                    case "CommercialName_Name":
                        commercialName_Name = (byte[])this._Definitions.DefApplication.GetValue(dResult, "CommercialName_Name");
                        break;
                    case "CommercialName_Communication":
                        commercialName_Communication = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_Communication");
                        break;
                    case "CommercialName_Case":
                        commercialName_Case = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_Case");
                        break;
                    case "CommercialName_Output":
                        commercialName_Output = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_Output");
                        break;
                    case "CommercialName_Family":
                        commercialName_Family = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_Family");
                        break;
                    case "CommercialName_SubType":
                        commercialName_SubType = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_SubType");
                        break;
                    case "CommercialName_Card":
                        commercialName_Card = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_Card");
                        break;
                    case "CommercialName_DeviceType":
                        commercialName_DeviceType = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_DeviceType");
                        break;
                    case "CommercialName_SubdeviceType":
                        commercialName_SubdeviceType = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_SubdeviceType");
                        break;
                    case "CommercialName_Processor":
                        commercialName_Processor = (byte)this._Definitions.DefApplication.GetValue(dResult, "CommercialName_Processor");
                        break;

                    case "AllInput":
                        allInput = (ushort)this._Definitions.DefApplication.GetValue(dResult, "AllInput");
                        break;
                    case "AllOutput":
                        allOutput = (byte)this._Definitions.DefApplication.GetValue(dResult, "AllOutput");
                        break;
                    case "AllReaderBlocked":
                        allReaderBlocked = (byte)this._Definitions.DefApplication.GetValue(dResult, "AllReaderBlocked");
                        break;
                    case "AllBreakIn":
                        allBreakIn = (byte)this._Definitions.DefApplication.GetValue(dResult, "AllBreakIn");
                        break;
                    case "AllOutputUnlocked":
                        allOutputUnlocked = (byte)this._Definitions.DefApplication.GetValue(dResult, "AllOutputUnlocked");
                        break;
                    case "SoftwareFuses":
                        this.connectedControllerSoftwareFuses = (SoftwareFuses)BitConverter.ToUInt32((byte[])this._Definitions.DefApplication.GetValue(dResult, "SoftwareFuses"), 0);
                        break;
                    case "HardwareFuses":
                        this.connectedControllerHardwareFuses = (HardwareFuses)BitConverter.ToUInt32((byte[])this._Definitions.DefApplication.GetValue(dResult, "HardwareFuses"), 0);
                        break;
                    case "MACAddress":
                        this.connectedControllerMACAddress = this._Definitions.DefApplication.GetValue(dResult, "MACAddress").ToString();
                        break;
                    case "ControllerFlagsRTCBatteryWasEmpty":
                        bool currentVal = Convert.ToBoolean(this._Definitions.DefApplication.GetValue(dResult, "ControllerFlagsRTCBatteryWasEmpty"));
                        if (this.RTCBatteryWasEmpty == false && currentVal == true)
                            this.LastSetTime = DateTime.MinValue;
                        this.RTCBatteryWasEmpty = currentVal;
                        value = this._Definitions.DefApplication.GetValueAsString(dResult, item.Key);
                        break;
                    default:
                        value = this._Definitions.DefApplication.GetValueAsString(dResult, item.Key);
                        break;
                }

                result.Set(item.Key, value);
            }

            //
            // nastaveni hodnot
            //

            this.isCommercialNameV2 = CommercialNameDescriptor.CheckIfCommercialNameV2Device(commercialName_Name);

            // nastaveni verze
            this.SetConnectedControllerVersion(versionMajor, versionMinor, buildVersion, CommunicationProtocol.V9);
            // nastaveni commit volby, priznak ze je soucasti tabulky je platny i pro offline mode
            this.SetConnectedControllerCommitOptions();

            // novsi firmware (od 9.8) nebo CN2 zarizeni se identifikuje pomoci komercni znacky
            if (versionMajor > 9 || (versionMajor == 9 && versionMinor >= 8) || this.isCommercialNameV2)
            {
                if (this.isCommercialNameV2)
                {
                    this.connectedControllerCommercialName = FentevoDevices.GetDescriptorByCN2DeviceIdent(CN2_did);
                }
                else
                {
                    this.SetConnectedControllerCommercialName(commercialName_Name, commercialName_Communication, commercialName_Case,
                                                              commercialName_Output, commercialName_Family, commercialName_SubType,
                                                              commercialName_Card, commercialName_DeviceType, commercialName_SubdeviceType,
                                                              commercialName_Processor);

                    this.connectedControllerCommercialName = FentevoDevices.GetDescriptorByCommercialNameData(this.connectedControllerCommercialNameData);
                }
                
                if (this.connectedControllerCommercialName != null)
                {
                    result.Set("FentevoCommercialName", this.connectedControllerCommercialName.GetDetailedCommercialName());
                }
            }
            //
            // schemy
            //

            this.SetConnectedControllerDescriptor();

            //
            // statovy table
            //
            SetInputsState(allInput);
            SetOutputsState(allOutput);
            SetReaderBlockedState(allReaderBlocked);
            SetDoorBreakState(allBreakIn);
            SetDoorUnlockedState(allOutputUnlocked);
            GetAllReaderStatesFromDevice();

            connectedControllerDeviceTime = GetTime();
            result.Set("Time", connectedControllerDeviceTime.ToString("o"));

            Log(Message.DEBUG, "LastEventOffset = " + LastEventOffset + " NewEventOffset = " + NewEventOffset, " GetApplicationSettings", DeviceId);

            OnDeviceReaderStateChanged(this.ReaderInfo);
            OnDeviceDoorStateChanged(this.DoorInfo);

            return result;
        }

        /// <summary>
        /// Nastavuje stav zablokovania citacky v odpovedi na aplikacnej tabulke
        /// </summary>
        /// <param name="readerBlockedFlags">stav zablokovani citacky dodanych od ovladace</param>
        private void SetReaderBlockedState(byte readerBlockedFlags)
        {
            for (int i = 0; i < this.ReaderInfo.ReaderStatuses.Count && i < 8; i++)
            {
                if ((readerBlockedFlags & (1 << i)) > 0)
                    this.ReaderInfo.SetReaderBlockedStatus(i + 1, PelmeRiaReaderBlockStatuses.Blocked);
                else
                    this.ReaderInfo.SetReaderBlockedStatus(i + 1, PelmeRiaReaderBlockStatuses.Unblocked);
            }            
        }

        /// <summary>
        /// Nacitava posledni stav citacek ovladaci
        /// </summary>
        private void GetAllReaderStatesFromDevice()
        {
            if ((this.connectedControllerVersion < 90846 || this.connectedControllerVersion == 90900) && !isCommercialNameV2)
            {
                // pouziva starou aplikaci - tabulka neexistuje
                Log(Message.DEBUG, "Unable to get ReaderStatus table, Unsupported firmware version: " + this.connectedControllerVersion + ". Consider firmware upgrade.", "GetAllReaderStatesFromDevice", DeviceId);
                return;
            }

            int maxReaders = Math.Min(this.connectedControllerDescriptor.maxReaders, 16);
            for (int i = 1; i <= maxReaders; i++)
            {
                GetReaderStateFromDevice(i);
            }
        }

        /// <summary>
        /// Nacitava stav citacky od ovladace
        /// </summary>
        /// <param name="readerNr">cislo citacky</param>
        private void GetReaderStateFromDevice(int readerNr)
        {
            if ((this.connectedControllerVersion < 90846 || this.connectedControllerVersion == 90900) && !isCommercialNameV2)
            {
                // pouziva starou aplikaci - tabulka neexistuje
                Log(Message.DEBUG, "Unable to get ReaderStatus table, Unsupported firmware version: " + this.connectedControllerVersion + ". Consider firmware upgrade.", "GetReaderStateFromDevice", DeviceId);
                return;
            }

            var table = new TblDynamic();

            byte[] data = MemoryRead(SDKV9Table.ReaderStatus, readerNr, table.RecordSize);
            table.LoadData(data);

            PelmeRiaCardPresentStatuses cardPresentStatus = table.IsCardPresent ? PelmeRiaCardPresentStatuses.CardPresent : PelmeRiaCardPresentStatuses.NoCardInTheReader;

            this.ReaderInfo.SetCardPresentStatus(readerNr, cardPresentStatus);
            if (cardPresentStatus == PelmeRiaCardPresentStatuses.CardPresent)
                this.ReaderInfo.SetCardNumber(readerNr, EventCardDataToCard(table.CardL, table.CardH));
            else
                this.ReaderInfo.SetCardNumber(readerNr, string.Empty);

            this.ReaderInfo.SetLastEvent(readerNr, table.LastEvent);

            Log(Message.DEBUG, "Reader " + readerNr + " card present: " + this.ReaderInfo.GetCardPresentStatus(readerNr) + ", card nr: " + this.ReaderInfo.GetCardNumber(readerNr), " GetReaderStateFromDevice", DeviceId);
        }

        /// <summary>
        /// Nastavuje stav vstupu v odpovedi na aplikacnej tabulke
        /// </summary>
        /// <param name="inputFlags">data pre nastavenie stavov</param>
        private void SetInputsState(ushort inputFlags)
        {
            for (int i = 0; i < this.DoorInfo.DoorStatuses.Count && i < 8; i++)
            {
                if ((inputFlags & (1 << (i * 2))) > 0)
                    this.DoorInfo.SetDoorSwitchStatus(i, FentevoHardwarIOStatus.Active);
                else
                    this.DoorInfo.SetDoorSwitchStatus(i, FentevoHardwarIOStatus.Inactive);

                if ((inputFlags & (1 << (i * 2 + 1))) > 0)  // +1 pre bit tlacidla
                    this.DoorInfo.SetPushButtonStatus(i, FentevoHardwarIOStatus.Active);
                else
                    this.DoorInfo.SetPushButtonStatus(i, FentevoHardwarIOStatus.Inactive);
            }
        }

        /// <summary>
        /// Nastavuje stav vystupu v odpovedi na aplikacnej tabulke
        /// </summary>
        /// <param name="outputFlags">data pre nastavenie stavov</param>
        private void SetOutputsState(byte outputFlags)
        {
            for (int i = 0; i < this.DoorInfo.DoorStatuses.Count && i < 8; i++)
            {
                if ((outputFlags & (1 << i)) > 0)
                    this.DoorInfo.SetOutputStatus(i, FentevoHardwarIOStatus.Active);
                else
                    this.DoorInfo.SetOutputStatus(i, FentevoHardwarIOStatus.Inactive);
            }
        }

        /// <summary>
        /// Nastavuje stav vlomu dveri v odpovedi na aplikacnej tabulke
        /// </summary>
        /// <param name="doorBreakFlags">data pre nastavenie stavov</param>
        private void SetDoorBreakState(byte doorBreakFlags)
        {
            for (int i = 0; i < this.DoorInfo.DoorStatuses.Count && i < 8; i++)
            {
                if ((doorBreakFlags & (1 << i)) > 0)
                    this.DoorInfo.SetDoorBreakStatus(i, PelmeRiaDoorBreakStatuses.NotClosed);
                else
                    this.DoorInfo.SetDoorBreakStatus(i, PelmeRiaDoorBreakStatuses.Closed);
            }
        }

        /// <summary>
        /// Nastavuje stav odblokovania vystupu v odpovedi na aplikacnej tabulke
        /// </summary>
        /// <param name="doorUnlockedFlags">data pre nastavenie stavov</param>
        private void SetDoorUnlockedState(byte doorUnlockedFlags)
        {
            for (int i = 0; i < this.DoorInfo.DoorStatuses.Count && i < 8; i++)
            {
                if ((doorUnlockedFlags & (1 << i)) > 0)
                    this.DoorInfo.SetDoorUnlockedStatus(i, PelmeRiaDoorUnlockedStatuses.Unlocked);
                else
                    this.DoorInfo.SetDoorUnlockedStatus(i, PelmeRiaDoorUnlockedStatuses.Locked);
            }
        }

        /// <summary>
        /// Nastavenie parametrov kontroléra na zadané defaultné. Zachová sa reader, konfigurácia komunikačného kanálu. Hodnoty siete sú nastavené jednotne (0.0.0.0, resp. inicializačné).
        /// </summary>
        public void SetFactoryDefaults()
        {
            Log(Message.DEBUG, $" FentevoV9Controller SetFactoryDefaults IN ", nameof(SetFactoryDefaults), DeviceId);
            GetConnectedControllerType();
            byte dfAddr = FentevoDevices.GetDefaultAddress(this.connectedControllerDescriptor.controllerKind);
            CheckAddress(dfAddr);
            // Ostatné žiadne parametre nevstupujú do tohto typu.
            ExecuteFunction(SDKV9Functions.Factory_Default_2, SDKV9Attributes.None); // toto je zmazani vsetko
            connectedDeviceType = ControllerDeviceType.OneDoorOneReader;
            SetAddress(dfAddr); // starsie ovladace zmazu po tomto prikaze aj adresu
            WaitForController(30000);  // ovladac bol resetovan
            GetKeyManagerStatus();
            Log(Message.DEBUG, $" FentevoV9Controller SetFactoryDefaults OUT ", nameof(SetFactoryDefaults), DeviceId);
        }

        /// <summary>
        /// Naformatovanie pamati kontroléra. V B70 sa naformatuje na FAT12 interná SFLASH.
        /// </summary>
        public void Format()
        {
            Log(Message.DEBUG, $" FentevoV9Controller SetFactoryDefaults IN ", nameof(SetFactoryDefaults), DeviceId);
            GetConnectedControllerType();
            byte dfAddr = FentevoDevices.GetDefaultAddress(this.connectedControllerDescriptor.controllerKind);
            CheckAddress(dfAddr);
            // Ostatné žiadne parametre nevstupujú do tohto typu.
            ExecuteFunction(SDKV9Functions.Flash_Format, SDKV9Attributes.None); // toto je zmazani vsetko
            connectedDeviceType = ControllerDeviceType.OneDoorOneReader;
            SetAddress(dfAddr); // starsie ovladace zmazu po tomto prikaze aj adresu
            WaitForController(30000);  // ovladac bol resetovan
            GetKeyManagerStatus();
            Log(Message.DEBUG, $" FentevoV9Controller SetFactoryDefaults OUT ", nameof(SetFactoryDefaults), DeviceId);
        }

        /// <summary>
        /// Start adresovania kontroléra. Po zavolaní, kontrolér začne pri každom zavolaní přisvojovať (čiastčočný SetAddress) ďalšiemu OneDooru postupne nasledujúcu adresu.
        /// </summary>
        public void StartAddressing()
        {
            Log(Message.DEBUG, $" FentevoV9Controller StartAddressing IN ", nameof(StartAddressing), DeviceId);
            ExecuteFunction(SDKV9Functions.StartAddressing, SDKV9Attributes.None);
            Log(Message.DEBUG, $" FentevoV9Controller StartAddressing OUT ", nameof(StartAddressing), DeviceId);
        }

        /// <summary>
        /// Ukončenie adresovania kontroléra.
        /// </summary>
        public void StopAddressing()
        {
            Log(Message.DEBUG, $" FentevoV9Controller StopAddressing IN ", nameof(StopAddressing), DeviceId);
            ExecuteFunction(SDKV9Functions.FinishAddressing, SDKV9Attributes.None);
            Log(Message.DEBUG, $" FentevoV9Controller StopAddressing OUT ", nameof(StopAddressing), DeviceId);
        }

        /// <summary>
        /// Získanie typu kontroléra.
        /// </summary>
        private void GetConnectedControllerType()
        {
            // To vypljva z dovodu, ze metoda curr. device descriptor vrti nekonzistetne typy controlleru, a paste SDK potrebuje pre spravne nasatvenie packetu spravne hodnoty
            if (this.connectedControllerType == ControllerType.Unknown)
            {
                GetApplicationSettings(0);
            }
        }

        /// <summary>
        /// Komunikačná metóda pre zmenu adresy kontroléra.
        /// </summary>
        /// <param name="newAddress">nova adresa</param>
        public void ChangeControllerAddress(int newAddress)
        {
            Log(Message.DEBUG, $" FentevoV9Controller ChangeControllerAddress IN ", nameof(ChangeControllerAddress), DeviceId);
            byte masterAddress = Convert.ToByte(newAddress);
            GetConnectedControllerType();
            CheckControllerAddress(this.connectedControllerDescriptor, masterAddress);
            CheckAddress(masterAddress);

            int ret = _CommunicationLine.ChangeControllerAddress(Address, masterAddress, false, _Param); // toto nastavuje druhu adresu => TCP port = 10000 + address
            CheckReply(ret);
            Address = masterAddress; // bez tejto zmeny tam nezostava nova adresa
            WaitForController(30000);  // ovladac bol resetovan
            Log(Message.DEBUG, $" FentevoV9Controller ChangeControllerAddress OUT ", nameof(ChangeControllerAddress), DeviceId);
        }

        /// <summary>
        /// Aktualizácia nastavení kontroléra.
        /// </summary>
        /// <param name="data">nastavenie</param>
        public void UpdateSettings(FentevoData data)
        {
            Log(Message.INFO, "IN for " + Name, "UpdateSettings", DeviceId, 3);
            this.GetConnectedControllerType();

            FentevoData actualSettings = PrepareV9Settings(data);

            this.UpdateSystemSettings(actualSettings);
            this.SetProtocolCardKeys(Key3PROCurrent, Key3PROOld, Key3PRODefault, KeyMobile, KeyThirdParty);

            if (this.connectedControllerDescriptor.screenResoluton != ScreenResoluton.NONE && this.connectedControllerDescriptor.screenResoluton != ScreenResoluton.PROTOCOLREADER)
            {
                this.SetCounterShownData();
            }

            Log(Message.INFO, "UpdateSettings V9 completed!", "UpdateSettingsV9", DeviceId);
        }

        /// <summary>
        /// Prevod času z aplikačnej jednotky do jednotky napojenia, pred komunikáciou od ovladača.
        /// </summary>
        public string ConvertToFentevoTime(string v)
        {
            int t = System.Convert.ToInt32(v);
            t = ConvertToFentevoTime(t);

            return t.ToString();
        }

        /// <summary>
        /// Převod času do apikačnej jednotky pred komunikáciou od ovladača.
        /// </summary>
        public int ConvertToFentevoTime(int time)
        {
            return FentevoDevices.V7to9Controllers.Contains(this.controllerType) ? time / 100 : time / 50;
        }
    }
}
