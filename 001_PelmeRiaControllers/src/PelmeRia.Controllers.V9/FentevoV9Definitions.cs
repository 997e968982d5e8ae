/*
 * Describes the byte layouts of the V9 controller's tables, each a FentevoByteTable of named items
 * placed at byte offsets with a type, a length and, for single bytes, an optional bit mask. Most
 * layouts are built once per instance by Layout, which creates an empty table and runs a delegate
 * that adds the items through the short helpers Byte, Word, DWord and Array. The other layouts are
 * TypedLayout subclasses that declare each item as a public field, and the base constructor
 * registers every such field under its own name. Structures and automatic functions share their
 * items through AddStructure. Items may overlap: masked items share one byte, and some items sit
 * at the same address under different names.
 */
using Fentevo.FentevoLib.Utils;

namespace PelmeRia.Controllers.V9
{
    /// <summary>
    /// Record layouts of the V9 controller tables (little-endian) and the offsets within them.
    /// </summary>
    public class FentevoV9Definitions
    {
        /// <summary>Offset of the current sensor status in the Sensors table, after the sensor records.</summary>
        public const int OFFSET_APPLICATION_SENSORS = 4096;
        /// <summary>Offset of the card data in RWProtocolCardData, after the command/status record at offset 0.</summary>
        public const int OFFSET_RECORDS_CARD_DATA = 32;

        /// <summary>
        /// The application record covers bytes 0 to 83 with no gaps, from the 4-character model at
        /// 0 to the CN2_dssw word at 82–83.
        /// </summary>
        public readonly FentevoByteTable DefApplication = Layout(t =>
        {
            t.Add("Model", new FentevoByteTableItem(0, FentevoDataTypes.STRING, 4));
            t.Add("VersionMajor", Byte(4));
            t.Add("BuildVersion", Byte(5));
            t.Add("VersionMinor", Word(6));
            t.Add("DeviceType", Byte(8));
            // Only bit 0 of byte 9 is named here, so the other bits of that flags byte have no
            // item.
            t.Add("ControllerFlagsRTCBatteryWasEmpty", Byte(9, 0x01));
            t.Add("AllInput", Word(10));
            t.Add("AllOutput", Byte(12));
            t.Add("AllReaderBlocked", Byte(13));
            t.Add("AllBreakIn", Byte(14));
            t.Add("AllOutputUnlocked", Byte(15));
            t.Add("LastEventOffset", DWord(16));
            t.Add("NewEventOffset", DWord(20));
            t.Add("PresentCounter", DWord(24));
            t.Add("SoftwareFuses", Array(28, 4));
            t.Add("HardwareFuses", Array(32, 4));
            t.Add("MACAddress", new FentevoByteTableItem(36, FentevoDataTypes.MAC, 6));
            t.Add("CommercialName_Name", Array(42, 3));
            // The loop puts each name at 45 plus its index: "Communication" is at 45 and
            // "Processor" at 53. Reordering this array moves the fields.
            string[] commercialName = { "Communication", "Case", "Output", "Family", "SubType", "Card", "DeviceType", "SubdeviceType", "Processor" };
            for (int i = 0; i < commercialName.Length; i++)
                t.Add("CommercialName_" + commercialName[i], Byte(45 + i));
            t.Add("CN2_did", DWord(54));
            t.Add("CN2_dser", DWord(58));
            t.Add("CN2_dname", new FentevoByteTableItem(62, FentevoDataTypes.STRING, 16));
            t.Add("CN2_dhw", Byte(78));
            t.Add("CN2_dgen", Byte(79));
            t.Add("CN2_dsw", Word(80));
            t.Add("CN2_dssw", Word(82));
        });

        /// <summary>A user: 32 bytes.</summary>
        public readonly FentevoByteTable DefUsers = Layout(t =>
        {
            // Byte 11 packs seven flags through masks. FlagsAPBStatus takes the two low bits
            // (0x03), and the others take one bit each, from 0x04 up to 0x80.
            t.Add("Card", DWord(0));
            t.Add("Pin", DWord(4));
            t.Add("Group", Word(8));
            t.Add("RollCounter", Byte(10));
            t.Add("FlagsAPBStatus", Byte(11, 0x03));
            t.Add("Lost", Byte(11, 0x04));
            t.Add("Validation", Byte(11, 0x08));
            t.Add("Master", Byte(11, 0x10));
            t.Add("FlagsAltFunInUse", Byte(11, 0x20));
            t.Add("FlagsCounterMode", Byte(11, 0x40));
            t.Add("FlagsValueMode", Byte(11, 0x80));
            // Byte 12 is split: IdType uses the low seven bits and IdKeyManagerTag uses the top
            // bit.
            t.Add("IdType", Byte(12, 0x7F));
            t.Add("IdKeyManagerTag", Byte(12, 0x80));
            t.Add("LinkCode", Byte(13));
            t.Add("UserId", Word(14));
            t.Add("ValidFrom", Word(16));
            t.Add("ValidTo", Word(18));
            // For i from 1 to 4 the offsets are 20, 22, 24 and 26. The first template follows
            // ValidTo at 18–19, and Free at 28–31 completes the 32 bytes.
            for (int i = 1; i <= 4; i++)
                t.Add("TemplateNrRdr" + i, Word(18 + 2 * i));
            t.Add("Free", Array(28, 4));
        });

        /// <summary>The name of the user in the same record of the users table.</summary>
        public readonly FentevoByteTable DefNames = Layout(t => t.Add("NameData", Array(0, 32)));

        /// <summary>An access structure: 16 bytes.</summary>
        public readonly FentevoByteTable DefStructures = Layout(AddStructure);

        /// <summary>An automatic function: a structure with the timed anti-pass-back flag.</summary>
        public readonly FentevoByteTable DefAutoFunctions = Layout(t =>
        {
            // AddStructure runs first, so an automatic function has every structure item. The
            // extra item masks bit 0 of byte 7, the same byte the structure names "Flags".
            AddStructure(t);
            t.Add("FlagsTimedApbStructure", Byte(7, 0x01));
        });

        /// <summary>Index of a time interval: 2 bytes.</summary>
        public readonly FentevoByteTable DefTimeRecords = Layout(t => t.Add("IntervalId", Word(0)));

        /// <summary>
        /// A time interval uses bytes 0 to 15: four words at 0, 2, 4 and 6, then one byte each from
        /// 8 to 15.
        /// </summary>
        public readonly FentevoByteTable DefTimeIntervals = Layout(t =>
        {
            t.Add("ValidFrom", Word(0));
            t.Add("ValidTo", Word(2));
            t.Add("From", Word(4));
            t.Add("To", Word(6));
            t.Add("Function", Byte(8));
            string[] days = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday", "Holiday" };
            // Bit i of byte 9 is day i: Monday is 0x01, Sunday is 0x40 and Holiday is 0x80.
            for (int i = 0; i < days.Length; i++)
                t.Add(days[i], Byte(9, 1 << i));
            t.Add("SpecialDays", Byte(10));
            t.Add("IntervalType", Byte(11));
            t.Add("SmartHouseFunction", Byte(12));
            t.Add("Button", Byte(13));
            t.Add("Group", Byte(14));
            t.Add("OutputsOverride", Byte(15));
        });

        /// <summary>Record 0 holds the system id, the others one command each.</summary>
        public readonly FentevoByteTable DefOfflineCommands = Layout(t =>
        {
            // SystemId and CommandId name the same four bytes at offset 0. Which name applies
            // depends on whether the record is record 0 or a command record.
            t.Add("SystemId", DWord(0));
            t.Add("CommandId", DWord(0));
            t.Add("CommandType", Byte(4));
            string[] status = { "StatusPending", "StatusEnqueued", "StatusFreeB2", "StatusFreeB3", "StatusFreeB4", "StatusFreeB5", "StatusFreeB6", "StatusError" };
            // Bit i of byte 5 is status i: StatusPending is 0x01 and StatusError is 0x80.
            for (int i = 0; i < status.Length; i++)
                t.Add(status[i], Byte(5, 1 << i));
            t.Add("CommunicationAddress", Byte(6));
            t.Add("ControllerAddress", Byte(7));
            t.Add("GroupNumber", Word(8));
            t.Add("FunctionNumber", Byte(10));
            t.Add("CardNumber", DWord(12));
            t.Add("NewSystemId", DWord(16));
        });

        /// <summary>
        /// The year word takes bytes 0–1, and the loop puts Month at 2 through DayOfWeek at 7,
        /// giving an 8-byte record.
        /// </summary>
        public readonly FentevoByteTable DefDateTime = Layout(t =>
        {
            t.Add("Year", Word(0));
            string[] parts = { "Month", "Day", "Hour", "Minute", "Second", "DayOfWeek" };
            for (int i = 0; i < parts.Length; i++)
                t.Add(parts[i], Byte(2 + i));
        });

        /// <summary>A text shown on the screen; the text may run past the record.</summary>
        public readonly FentevoByteTable DefScreenText = Layout(t =>
        {
            string[] header = { "Seconds", "WriteToScreen", "PosX", "PosY", "Clear", "BuzzerPulse", "BuzzerPause", "BuzzerRepeat", "Color" };
            // The nine header bytes sit at 0 to 8, and byte 9 has no item. Text runs from 10 to
            // 255, because 10 plus 246 is 256.
            for (int i = 0; i < header.Length; i++)
                t.Add(header[i], Byte(i));
            t.Add("Text", Array(10, 246));
        });

        public readonly FentevoByteTable DefKeyTypes = Layout(t =>
        {
            // Key type i has Enabled at 2i−2 and Function at 2i−1. KeyType1 uses bytes 0 and 1,
            // and KeyType127 uses 252 and 253, so the table spans 254 bytes.
            for (int i = 1; i <= 127; i++)
            {
                t.Add("KeyType" + i + "Enabled", Byte(2 * i - 2));
                t.Add("KeyType" + i + "Function", Byte(2 * i - 1));
            }
        });

        /// <summary>The key table; the four card keys form one block from address 0.</summary>
        public readonly FentevoByteTable DefKeys = Layout(t =>
        {
            // The items run back to back from 0 to 271. The four 32-byte card keys end at 127, the
            // third-party key takes 128–143, and the Wi-Fi password ends the table at 208–271.
            t.Add("Key3PROCurrent", Array(0, 32));
            t.Add("Key3PROOld", Array(32, 32));
            t.Add("Key3PRODefault", Array(64, 32));
            t.Add("KeyMobile", Array(96, 32));
            t.Add("KeyThirdParty", Array(128, 16));
            t.Add("KeyV9Current", Array(144, 32));
            t.Add("WifiSSID", Array(176, 32));
            t.Add("WifiPassword", Array(208, 64));
        });

        /// <summary>The user record on a protocol card.</summary>
        public readonly FentevoByteTable DefCardData = Layout(t =>
        {
            // The protocol card record is 64 bytes and ends with RWCDEndFree at 62–63. Byte 35 has
            // no item. Unlike the users table, the APB status is a whole byte (12), and the flags
            // in byte 13 use single bits from 0x01 to 0x08.
            t.Add("RWCDRoll", Word(0));
            t.Add("RWCDGroup", Word(2));
            t.Add("RWCDCode", DWord(4));
            t.Add("RWCDPin", DWord(8));
            t.Add("RWCDFlagsAPBStatus", Byte(12));
            t.Add("RWCDFlagsLostCard", Byte(13, 0x01));
            t.Add("RWCDFlagsSupervisor", Byte(13, 0x02));
            t.Add("RWCDFlagsCounterMode", Byte(13, 0x04));
            t.Add("RWCDFlagsValueMode", Byte(13, 0x08));
            t.Add("RWCDIdType", Byte(14));
            t.Add("RWCDCompany", Byte(15));
            t.Add("RWCDValidFrom", Word(16));
            t.Add("RWCDValidTo", Word(18));
            t.Add("RWCDLink", Word(20));
            t.Add("RWCDTemplateNrRdr1", Word(22));
            t.Add("RWCDLastRegTimeHour", Byte(24));
            t.Add("RWCDLastRegTimeMinute", Byte(25));
            t.Add("RWCDCount", Word(26));
            t.Add("RWCDValue", Word(28));
            t.Add("RWCDUserId", Word(30));
            t.Add("RWCDKey0", Byte(32));
            t.Add("RWCDKey1", Byte(33));
            t.Add("RWCDChecksum", Byte(34));
            t.Add("RWCDName", Array(36, 26));
            t.Add("RWCDEndFree", Word(62));
        });

        /// <summary>
        /// This layout is a TypedLayout, so its items can also be reached as fields, such as
        /// DefCardDataOSSInfo.RWCDOSSInfoCardID.
        /// </summary>
        public readonly CardDataOSSInfoLayout DefCardDataOSSInfo = new CardDataOSSInfoLayout();

        public readonly FentevoByteTable DefCardDataOSSData = Layout(t =>
        {
            t.Add("RWCDOSSDataValidity", Array(0, 6));
            t.Add("RWCDOSSDataSiteID", Word(6));
            // The first suffix is empty, so byte 8 is named plain "RWCDOSSDataNOCHeader" and bytes
            // 9 to 14 carry the suffixes. RWCDOSSDataNOC then follows at 15.
            string[] header = { "", "Reserved1", "TimePeriodsPerDayID", "DayIDsPerDTSchedule", "DTScheduleEntries", "DoorInfoEntries", "Reserved2" };
            for (int i = 0; i < header.Length; i++)
                t.Add("RWCDOSSDataNOCHeader" + header[i], Byte(8 + i));
            t.Add("RWCDOSSDataNOC", Byte(15));
            t.Add("RWCDOSSDataNOCSystemCardType", Byte(16));
        });

        public readonly FentevoByteTable DefCardDataOSSEvent = Layout(t =>
        {
            string[] events = { "BatteryLow", "BatteryReplaced", "LockJammed", "SystemEvent", "InternalError", "FailedToUnlock", "TamperingDetected", "BlacklistedCardDetected", "BlacklistFull", "AccessGranted", "AccessDenied" };
            // The eleven event flags fill two bytes: i/8 picks the byte and i%8 the bit.
            // BatteryLow is byte 0 mask 0x01, AccessGranted (i = 9) is byte 1 mask 0x02, and
            // AccessDenied (i = 10) is byte 1 mask 0x04.
            for (int i = 0; i < events.Length; i++)
                t.Add("RWCDOSSEventEventConfig" + events[i], Byte(i / 8, 1 << (i % 8)));
            // The three reserved bytes sit at 1 + i, that is at 2, 3 and 4, just before the entry
            // count at 5.
            for (int i = 1; i <= 3; i++)
                t.Add("RWCDOSSEventEventConfigReserved" + i, Byte(1 + i));
            t.Add("RWCDOSSEventNoofEntries", Byte(5));
            // The entries take bytes 6 to 41 and the extra bytes take 42–43, giving a 44-byte
            // record.
            t.Add("RWCDOSSEventEntries", Array(6, 36));
            t.Add("RWCDOSSEventExtraBytes", Array(42, 2));
        });

        public readonly FentevoByteTable DefCardDataOSSBlacklist = Layout(t =>
        {
            t.Add("RWCDOSSBlacklistNoofEntries", Byte(0));
            // A one-byte count comes first, followed by 12 entry bytes at 1 to 12.
            t.Add("RWCDOSSBlacklistEntries", Array(1, 12));
        });

        public readonly CardDataCPBProjectLayout DefCardDataCPBProject = new CardDataCPBProjectLayout();

        public readonly FentevoByteTable DefCardDataCPBRFID = Layout(t =>
        {
            t.Add("RWCDCPBRFIDHeader0", Byte(0));
            t.Add("RWCDCPBRFIDHeader1", Byte(1));
            t.Add("RWCDCPBRFIDReserved0", Byte(2));
            // The project code word starts at the odd offset 3 and spans bytes 3–4. The 3-byte
            // application id follows at 5 to 7.
            t.Add("RWCDCPBRFIDProjectCode", Word(3));
            t.Add("RWCDCPBRFIDApplicationID", Array(5, 3));
            t.Add("RWCDCPBRFIDReserved1", Byte(8));
            t.Add("RWCDCPBRFIDKeyNumber", Byte(9));
            t.Add("RWCDCPBRFIDReserved2", Byte(10));
            t.Add("RWCDCPBRFIDKey", Array(11, 16));
            t.Add("RWCDCPBRFIDReserved3", Byte(27));
            t.Add("RWCDCPBRFIDLegicStamp", Array(28, 12));
            t.Add("RWCDCPBRFIDLegicStampLength", Byte(40));
            t.Add("RWCDCPBRFIDLegicLockLaunch", Byte(41));
        });

        public readonly SensorRecordLayout DefSensorRecord = new SensorRecordLayout();

        /// <summary>The current values of the controller's sensors, in tenths.</summary>
        public readonly FentevoByteTable DefSensorStatus = Layout(t =>
        {
            t.Add("Temperature", Word(0));
            t.Add("Humidity", Word(2));
            t.Add("Light", Word(4));
            t.Add("CO2", Word(6));
        });

        public readonly DirectoryLayout DefDirectory = new DirectoryLayout();

        public readonly ExecuteLayout DefExecute = new ExecuteLayout();

        /// <summary>A text box of the screen format: 16 bytes.</summary>
        public readonly FentevoByteTable DefFormatTextBox = Layout(t =>
        {
            // The seven one-byte items take offsets 0 to 6, and Free fills 7 to 15 to make the 16
            // bytes.
            string[] items = { "Type", "Parameter0", "Parameter1", "PosX", "PosY", "ColorActive", "ColorPassive" };
            for (int i = 0; i < items.Length; i++)
                t.Add(items[i], Byte(i));
            t.Add("Free", Array(7, 9));
        });

        /// <summary>
        /// The command/status record at offset 0 of RWProtocolCardData. The host writes a command for
        /// the card on the reader; the device clears Command when it is done and sets Error when it
        /// failed. CardType and CardSerial tell the card the reader holds.
        /// </summary>
        public readonly FentevoByteTable DefProtocolCardStatus = Layout(t =>
        {
            // Bytes 6–7 have no item. The record ends with Length at 20–23, below
            // OFFSET_RECORDS_CARD_DATA (32), where the card data starts.
            t.Add("Command", Byte(0));
            t.Add("Error", Byte(1));
            t.Add("CardType", Byte(2));
            t.Add("KeyNr", Byte(3));
            t.Add("CardFile", Byte(4));
            t.Add("CardFileType", Byte(5));
            // The card serial is split into two dwords, the low half at 8 and the high half at 12.
            t.Add("CardSerialLow", DWord(8));
            t.Add("CardSerialHigh", DWord(12));
            t.Add("Address", DWord(16));
            t.Add("Length", DWord(20));
        });

        private static void AddStructure(FentevoByteTable t)
        {
            // Group and reader are each split into a low and a high byte item rather than one
            // word. The nine bytes take 0 to 8, byte 9 has no item, and TimeRecordOffset (10–11)
            // and Free (12–15) complete the 16 bytes.
            string[] header = { "GroupL", "GroupH", "ReaderL", "ReaderH", "Function", "AlternativeFunction", "DeviceAddress", "Flags", "TimeRecordLength" };
            for (int i = 0; i < header.Length; i++)
                t.Add(header[i], Byte(i));
            t.Add("TimeRecordOffset", Word(10));
            t.Add("Free", Array(12, 4));
        }

        /// <summary>
        /// This method is static because a field initializer cannot call an instance method. It is
        /// therefore usable in the initializers of every table field above, and each instance gets
        /// its own tables.
        /// </summary>
        private static FentevoByteTable Layout(Action<FentevoByteTable> add)
        {
            var table = new FentevoByteTable();
            add(table);
            return table;
        }

        /// <summary>
        /// The default mask 0xFF names the whole byte. A smaller mask names only those bits, so
        /// several items can share one address.
        /// </summary>
        private static FentevoByteTableItem Byte(int address, int mask = 0xFF) => new FentevoByteTableItem(address, FentevoDataTypes.BYTE, 1, mask);
        /// <summary>
        /// Word, DWord and Array pass no mask. Their length is 2, 4 or the given count of bytes
        /// from the address.
        /// </summary>
        private static FentevoByteTableItem Word(int address) => new FentevoByteTableItem(address, FentevoDataTypes.WORD, 2);
        private static FentevoByteTableItem DWord(int address) => new FentevoByteTableItem(address, FentevoDataTypes.DWORD, 4);
        private static FentevoByteTableItem Array(int address, int length) => new FentevoByteTableItem(address, FentevoDataTypes.ARRAY, length);

        /// <summary>
        /// A layout whose items are its public item fields, each under the field's name, so callers
        /// can name an item with nameof.
        /// </summary>
        public abstract class TypedLayout : FentevoByteTable
        {
            /// <summary>
            /// Adding a public FentevoByteTableItem field to a subclass is enough to register it
            /// under the field's name. Fields that are not public, or whose value is not an item,
            /// are not added.
            /// </summary>
            protected TypedLayout()
            {
                // Field initialisers of the subclass have run before this constructor.
                foreach (var field in GetType().GetFields())
                    if (field.GetValue(this) is FentevoByteTableItem item)
                        Add(field.Name, item);
            }
        }

        /// <summary>The offline-lock info file of a protocol card.</summary>
        public class CardDataOSSInfoLayout : TypedLayout
        {
            /// <summary>
            /// The info file covers bytes 0 to 15, with the 8-byte card id at 4 to 11.
            /// </summary>
            public readonly FentevoByteTableItem RWCDOSSInfoVersionMajor = Byte(0);
            public readonly FentevoByteTableItem RWCDOSSInfoVersionMinor = Byte(1);
            public readonly FentevoByteTableItem RWCDOSSInfoCardTypeMfgCode = Byte(2);
            public readonly FentevoByteTableItem RWCDOSSInfoCardTypeProprietary = Byte(3);
            public readonly FentevoByteTableItem RWCDOSSInfoCardID = Array(4, 8);
            public readonly FentevoByteTableItem RWCDOSSInfoMaxEventEntries = Byte(12);
            public readonly FentevoByteTableItem RWCDOSSInfoMaxBlacklistEntries = Byte(13);
            public readonly FentevoByteTableItem RWCDOSSInfoReserved = Word(14);
        }

        /// <summary>The project file of an offline-lock configuration card.</summary>
        public class CardDataCPBProjectLayout : TypedLayout
        {
            public readonly FentevoByteTableItem RWCDCPBProjectHeader0 = Byte(0);
            public readonly FentevoByteTableItem RWCDCPBProjectReserved0 = Byte(1);
            public readonly FentevoByteTableItem RWCDCPBProjectHeader1 = Byte(2);
            public readonly FentevoByteTableItem RWCDCPBProjectReserved1 = Byte(3);
            public readonly FentevoByteTableItem RWCDCPBProjectDoorID = Word(4);
            public readonly FentevoByteTableItem RWCDCPBProjectCode = Word(6);
            public readonly FentevoByteTableItem RWCDCPBProjectDateTime = DWord(8);
            public readonly FentevoByteTableItem RWCDCPBProjectReserved2 = Byte(12);
            public readonly FentevoByteTableItem RWCDCPBProjectCouplePeriod = Byte(13);
            public readonly FentevoByteTableItem RWCDCPBProjectExtendedCouplePeriod = Byte(14);
            /// <summary>
            /// Byte 15 is fully named: five single-bit flags from 0x01 to 0x10, and
            /// RWCDProjectFlagsReserved covering the top three bits with 0xE0.
            /// </summary>
            public readonly FentevoByteTableItem RWCDCPBProjectFlagsFeedbackIgnore = Byte(15, 0x01);
            public readonly FentevoByteTableItem RWCDCPBProjectFlagsMailboxMode = Byte(15, 0x02);
            public readonly FentevoByteTableItem RWCDCPBProjectFlagsToggleAlways = Byte(15, 0x04);
            public readonly FentevoByteTableItem RWCDCPBProjectFlagsToggleIgnore = Byte(15, 0x08);
            public readonly FentevoByteTableItem RWCDCPBProjectFlagsUserEventsIgnore = Byte(15, 0x10);
            public readonly FentevoByteTableItem RWCDCPBProjectFlagsReserved = Byte(15, 0xE0);
            public readonly FentevoByteTableItem RWCDCPBProjectTimeSwitch0 = Word(16);
            public readonly FentevoByteTableItem RWCDCPBProjectTimeSwitch1 = Word(18);
            public readonly FentevoByteTableItem RWCDCPBProjectServiceKeyReference = Byte(20);
            public readonly FentevoByteTableItem RWCDCPBProjectBatteryChangeKeyReference = Byte(21);
            public readonly FentevoByteTableItem RWCDCPBProjectDisassemblyKeyReference = Byte(22);
            public readonly FentevoByteTableItem RWCDCPBProjectReserved3 = Byte(23);
            public readonly FentevoByteTableItem RWCDCPBProjectSerialNumber = DWord(24);
            public readonly FentevoByteTableItem RWCDCPBProjectExtraGroupElements = Byte(28);
            public readonly FentevoByteTableItem RWCDCPBProjectHolidayElements = Byte(29);
            /// <summary>
            /// The holiday list takes 30 to 37, the groups 38 to 53 and the extra groups 54 to 61,
            /// so the project file is 62 bytes.
            /// </summary>
            public readonly FentevoByteTableItem RWCDCPBProjectHolidayList = Array(30, 8);
            public readonly FentevoByteTableItem RWCDCPBProjectGroups = Array(38, 16);
            public readonly FentevoByteTableItem RWCDCPBProjectExtraGroups = Array(54, 8);
        }

        /// <summary>
        /// A record of a measuring quantity: the day it starts, the interval and limits, and one
        /// 2-byte measurement (big-endian, 0xFFFF = none) an interval.
        /// </summary>
        public class SensorRecordLayout : TypedLayout
        {
            /// <summary>
            /// Byte 7 has no item. The limits are words at 8 and 10, and the 96 two-byte
            /// measurements start at 12, so a record is 12 + 192 = 204 bytes.
            /// </summary>
            public readonly FentevoByteTableItem Year = Word(0);
            public readonly FentevoByteTableItem Month = Byte(2);
            public readonly FentevoByteTableItem Day = Byte(3);
            public readonly FentevoByteTableItem Hour = Byte(4);
            public readonly FentevoByteTableItem Minute = Byte(5);
            public readonly FentevoByteTableItem MeasureInterval = Byte(6);
            public readonly FentevoByteTableItem MinValue = Word(8);
            public readonly FentevoByteTableItem MaxValue = Word(10);
            public readonly FentevoByteTableItem Measurements = Array(12, 96 * 2);
        }

        /// <summary>An entry of the directory: where a looped table writes its next record.</summary>
        public class DirectoryLayout : TypedLayout
        {
            /// <summary>
            /// Each directory entry is a single dword at offset 0.
            /// </summary>
            public readonly FentevoByteTableItem CurrentOffset = DWord(0);
        }

        /// <summary>A function call through the Execute table.</summary>
        public class ExecuteLayout : TypedLayout
        {
            /// <summary>
            /// Reader and Function take bytes 0 and 1, two flag bits sit in byte 2, and byte 3 has
            /// no item. The two event offsets are dwords at 4 and 8, so the record is 12 bytes.
            /// </summary>
            public readonly FentevoByteTableItem Reader = Byte(0);
            public readonly FentevoByteTableItem Function = Byte(1);
            public readonly FentevoByteTableItem FlagsSetNewEventOffset = Byte(2, 0x01);
            public readonly FentevoByteTableItem FlagsSetLastEventOffset = Byte(2, 0x02);
            public readonly FentevoByteTableItem NewEventOffset = DWord(4);
            public readonly FentevoByteTableItem LastEventOffset = DWord(8);
        }
    }
}
