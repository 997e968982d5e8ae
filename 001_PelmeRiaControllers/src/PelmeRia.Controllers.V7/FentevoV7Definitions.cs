/*
 * Describes the memory of a controller spoken to over the V7 protocol. It holds the 24-bit
 * addresses of the memory regions, the numbers of the tables that can be cleared, the function
 * numbers, and FentevoByteTable layouts that give each field of a record or command packet its
 * offset, type, length and, for flag bits, a mask. The constructor fills every layout once. It
 * uses Sequence to place items of one type back to back and return the next free offset, and Flags
 * to name the bits of one byte. Several items share bytes, so a field can be read whole or by its
 * parts.
 */
using Fentevo.FentevoLib.Utils;

namespace PelmeRia.Controllers.V7
{
    /// <summary>
    /// Memory map and record layouts of a controller spoken to over the V7 protocol. Multi-byte
    /// numbers of the V7 records are big-endian; the V9 layouts (V7-to-9 models) are little-endian.
    /// </summary>
    public class FentevoV7Definitions
    {
        #region Addresses (24 bits)

        /// <summary>Status bytes, then the identity record (<see cref="DefApplication"/>); the V9 fixed flags follow.</summary>
        public const int ADDRESS_APPLICATION = 0x000000;
        /// <summary>Function record (<see cref="DefExecuteFunction"/>): a write runs the function.</summary>
        public const int ADDRESS_FUNCTION = 0x000040;
        /// <summary>A write here restores the factory settings of models without V9 firmware.</summary>
        public const int ADDRESS_FACTORY_DEFAULTS = 0x000048;
        /// <summary>
        /// The V7 settings record, laid out by DefSettings; the V9 settings (V9DefSettings) sit
        /// 0x100 higher at V9_ADDRESS_SETTINGS.
        /// </summary>
        public const int ADDRESS_SETTINGS = 0x000100;
        /// <summary>The controller's own address: item "Address" of <see cref="DefSettings"/>.</summary>
        public const int ADDRESS_SETTINGS_ADDRESS = ADDRESS_SETTINGS;
        public const int V9_ADDRESS_SETTINGS = 0x000200;
        /// <summary>The controller's own address: item "Address" of <see cref="V9DefSettings"/>.</summary>
        public const int V9_ADDRESS_SETTINGS_ADDRESS = V9_ADDRESS_SETTINGS;
        /// <summary>
        /// Some region sizes follow from these gaps: the display fills 0x400 to 0x600 (512 bytes)
        /// and the texts fill 0x600 to 0x1000 (2560 bytes), and the constructor sizes two records
        /// that way.
        /// </summary>
        public const int ADDRESS_KEY_TYPES = 0x000300;
        public const int ADDRESS_DISPLAY = 0x000400;
        public const int ADDRESS_TEXTS = 0x000600;
        public const int ADDRESS_HOLIDAYS = 0x001000;
        public const int V9_ADDRESS_MASTER = 0x001100;
        public const int V9_ADDRESS_SCREEN_KEYPAD = 0x001200;
        public const int ADDRESS_MACROS = 0x002000;
        public const int ADDRESS_TIMES = 0x003000;
        public const int ADDRESS_STRUCTURES = 0x003800;
        public const int ADDRESS_EVENT_MACROS = 0x004000;
        public const int ADDRESS_USERS = 0x010000;
        public const int V9_ADDRESS_NAMES = 0x060000;
        public const int ADDRESS_FIRMWARE = 0x0A0000;
        /// <summary>Firmware of the models whose name starts with a digit.</summary>
        public const int ADDRESS_FIRMWARE_BIG = 0x0C0000;

        #endregion

        #region Tables (cleared with 0xFF by number)

        /// <summary>
        /// These table numbers differ from SDKV9Table's: users are 1 here but SDKV9Table.Users is
        /// 4, so do not pass one set where the other is expected.
        /// </summary>
        public const int TABLE_USERS = 1;
        public const int TABLE_STRUCTURES = 2;
        public const int TABLE_HOLIDAYS = 3;
        public const int TABLE_TIMES = 4;
        public const int TABLE_EVENT_MACROS = 5;
        public const int TABLE_MACROS = 6;
        public const int TABLE_FIRMWARE = 7;
        /// <summary>Clearing it makes the controller take the uploaded firmware; it holds no memory.</summary>
        public const int TABLE_ACTIVATE_FIRMWARE = 8;
        public const int TABLE_KEY_TYPES = 9;

        #endregion

        /// <summary>Macro time duration that clears the timer; sent as is, not converted.</summary>
        public const int MacroClearTime = 65535;

        /// <summary>Functions run through <see cref="ADDRESS_FUNCTION"/>.</summary>
        public enum FentevoTerminalFunctions
        {
            /// <summary>
            /// The values 52 to 55, 58 and 59 equal IdentifyDevice, ResetDevice, StartAddressing,
            /// FinishAddressing, Factory_Default_2 and Flash_Format in SDKV9Functions, and 44 lies
            /// in the 42-44 key-manager range.
            /// </summary>
            FUNCTION_DXB_KEY_MANAGER_STATUS = 44,
            FUNCTION_RELOAD = 50,
            FUNCTION_IDENTIFY = 52,
            FUNCTION_RESET = 53,
            FUNCTION_START_DXB_ADDRESSING = 54,
            FUNCTION_STOP_DXB_ADDRESSING = 55,
            FUNCTION_SET_FACTORY_DEFAULTS = 58,
            FUNCTION_FORMAT = 59,
        }

        /// <summary>
        /// The V7 layouts are created with the argument true and the V9 layouts below without it,
        /// matching the byte-order split in the class summary.
        /// </summary>
        public FentevoByteTable DefStatus = new FentevoByteTable(true);
        public FentevoByteTable DefApplication = new FentevoByteTable(true);
        public FentevoByteTable DefSettings = new FentevoByteTable(true);
        public FentevoByteTable DefUser = new FentevoByteTable(true);
        public FentevoByteTable DefStructure = new FentevoByteTable(true);
        public FentevoByteTable DefInterval = new FentevoByteTable(true);
        public FentevoByteTable DefHoliday = new FentevoByteTable(true);
        public FentevoByteTable DefEventMacro = new FentevoByteTable(true);
        public FentevoByteTable DefMacro = new FentevoByteTable(true);
        public FentevoByteTable DefKeyTypes = new FentevoByteTable(true);
        public FentevoByteTable DefEvent = new FentevoByteTable(true);
        public FentevoByteTable DefStatusAndEvents = new FentevoByteTable(true);
        public FentevoByteTable DefClearTable = new FentevoByteTable(true);
        public FentevoByteTable DefSetPresent = new FentevoByteTable(true);
        public FentevoByteTable DefSetTime = new FentevoByteTable(true);
        public FentevoByteTable DefMemoryPacketRead = new FentevoByteTable(true);
        public FentevoByteTable DefMemoryCardWrite = new FentevoByteTable(true);
        public FentevoByteTable DefFindCard = new FentevoByteTable(true);
        public FentevoByteTable DefExecuteFunction = new FentevoByteTable(true);
        public FentevoByteTable DefWriteTexts = new FentevoByteTable(true);
        public FentevoByteTable DefDisplayMemory = new FentevoByteTable(true);
        public FentevoByteTable V9DefSettings = new FentevoByteTable();
        public FentevoByteTable V9DefNames = new FentevoByteTable();
        public FentevoByteTable V9DefFixed = new FentevoByteTable();
        public FentevoByteTable V9DefScreenKeyboard = new FentevoByteTable();

        private const FentevoDataTypes BYTE = FentevoDataTypes.BYTE;
        private const FentevoDataTypes WORD = FentevoDataTypes.WORD;
        private const FentevoDataTypes DWORD = FentevoDataTypes.DWORD;
        private const FentevoDataTypes ARRAY = FentevoDataTypes.ARRAY;
        private const FentevoDataTypes STRING = FentevoDataTypes.STRING;

        /// <summary>
        /// All layouts are built by threading a running offset, a, through Sequence, which returns
        /// the next free byte, and through Flags, which callers follow with a++ to step past the
        /// flag byte. Inserting or removing a name shifts every later item of that table.
        /// </summary>
        public FentevoV7Definitions()
        {
            // Status bytes lead both the application record and the status-and-events reply (7 bytes).
            foreach (var table in new[] { DefStatus, DefApplication })
                Sequence(table, 0, BYTE, 1, "AllInput", "AllOutput", "AllReaderBlocked", "AllBreakIn");
            // Model takes bytes 7-10, after the four named status bytes and three unnamed ones;
            // Time follows at 11-14.
            Sequence(DefApplication, 7, STRING, 4, "Model");
            DefApplication.Add("Time", new FentevoByteTableItem(11, ARRAY, 4));
            DefApplication.Add("Version", new FentevoByteTableItem(15, ARRAY, 3));
            // The 3-byte Version array and VersionMajor, VersionMinor and BuildVersion cover the
            // same bytes 15-17, so the version can be read whole or by part; MemoryCapacity is
            // byte 18.
            Sequence(DefApplication, 15, BYTE, 1, "VersionMajor", "VersionMinor", "BuildVersion", "MemoryCapacity");

            int a = Sequence(DefSettings, 0, BYTE, 1, "Address", "CardLng", "TimeRecLng", "Memory", "OutHEnabled", "OutLEnabled");
            // The flags of byte 6 run from bit 0 (buzzer) to bit 4. Bit 5 has no item, Licence is
            // bit 6 and FlagsPCOpensDoor is bit 7. The a++ passes 6 and moves a to 7.
            Flags(DefSettings, a++, "FlagsCTRBuzzer", "FlagsFire", "FlagsDoubleRead", "FlagsCurrentSensorOff", "FlagsNoLCDDisplay", "", "Licence", "FlagsPCOpensDoor");
            a = Sequence(DefSettings, a, BYTE, 1, "BCC7CryptByte", "Baud", "MobiLife", "Events", "AlarmInp", "InpHEnabled", "InpLEnabled",
                "SummerDLS", "AutumnDLS", "ComDelay", "DxbBaud", "EvnRecLevel", "RdrStopFor", "CntVal", "LEqMacro", "StartMacro", "GtMacro",
                "ControllerLang", "PathGlobalAPB", "PathAfterReader", "PathAfterDoorSwitch", "PathResetClear", "EnableUnicode", "PLCMode");
            // The 24 bytes before take offsets 7-30, so MaxCard sits at 31-32 and FirstLife at
            // 33-34, which leaves a at 35.
            a = Sequence(DefSettings, a, WORD, 2, "MaxCard", "FirstLife");
            // Ten 8-byte reader blocks fill 35-114; reader r starts at 35 + 8 × (r - 1), so
            // Reader2Invert is byte 43.
            for (int r = 1; r <= 10; r++)
                a = Sequence(DefSettings, a, BYTE, 1, "Reader" + r + "Invert", "Reader" + r + "KeyFunctions", "Reader" + r + "CounterMode", "Reader" + r + "Output",
                    "Reader" + r + "UnblockSource", "Reader" + r + "CardType", "Reader" + r + "Tag", "Reader" + r + "Parameter");

            a = Sequence(V9DefSettings, 0, BYTE, 1, "Address", "CardLng", "TimeRecLng", "EnableUnicode", "Events", "PathAfterReader", "PathAfterDoorSwitch", "PathResetClear", "PLCMode");
            Flags(V9DefSettings, a++, "FlagsCTRBuzzer", "FlagsFire", "FlagsDoubleRead", "FlagsPCOpensDoor");
            // The four empty names skip bits 0-3, so FlagsTransparentDisplay is bit 4 of byte 10.
            // Read as a little-endian word from byte 9, that is bit 8 + 4 = 12.
            Flags(V9DefSettings, a++, "", "", "", "", "FlagsTransparentDisplay"); // bit 12 of the flags word
            // Three 15-byte address strings take 11-55, the port takes 56-57, and the five 6-byte
            // colour strings take 58-87.
            a = Sequence(V9DefSettings, a, STRING, 15, "IPV4StreamAddress1", "IPV4StreamAddress2", "IPV4StreamAddress3");
            a = Sequence(V9DefSettings, a, WORD, 2, "IPV4StreamNetPort");
            Sequence(V9DefSettings, a, STRING, 6, "ColorsText", "ColorsBackground", "ColorsHighlight", "ColorsStatus", "ColorsPassive");

            V9DefNames.Add("NameData", new FentevoByteTableItem(0, ARRAY, 32));
            V9DefFixed.Add("KeypadChanged", new FentevoByteTableItem(0x20, BYTE, 1));

            // User record: its size is the CardLng setting (11 by default); the name needs 24 bytes, RollCounter 25.
            DefUser.Add("Card", new FentevoByteTableItem(0, ARRAY, 3));
            DefUser.Add("Group", new FentevoByteTableItem(3, BYTE, 1));
            DefUser.Add("Status", new FentevoByteTableItem(4, BYTE, 1));
            // Bits 4 and 5 of Status get no flag of their own because InOut reads them together
            // through the mask 0x30.
            Flags(DefUser, 4, "KeypadCard", "Master", "Lost", "DateValidation", "", "", "Counter");
            DefUser.Add("InOut", new FentevoByteTableItem(4, BYTE, 1, 0x30));
            // ValidTill takes bytes 6-7 and the PIN takes 8-10 with its most significant byte
            // first. The default 11-byte record therefore ends at PINByte0 and has no room for
            // Name or RollCounter.
            Sequence(DefUser, 5, BYTE, 1, "LinkCode", "ValidTillByte0", "ValidTillByte1", "PINByte2", "PINByte1", "PINByte0");
            DefUser.Add("Name", new FentevoByteTableItem(11, ARRAY, 13));
            DefUser.Add("RollCounter", new FentevoByteTableItem(24, BYTE, 1));

            // Structure record: a 6-byte header, then as many interval numbers as the TimeRecLng setting.
            Sequence(DefStructure, 0, BYTE, 1, "GroupL", "GroupH", "ReaderL", "ReaderH", "PLC", "Function");
            // Intervals is sized for the largest byte value of TimeRecLng, 255.
            DefStructure.Add("Intervals", new FentevoByteTableItem(6, ARRAY, 255));

            Sequence(DefInterval, 0, WORD, 2, "From", "To");
            DefInterval.Add("Function", new FentevoByteTableItem(4, BYTE, 1));
            // One bit per day, Monday in bit 0 through Sunday in bit 6, with bit 7 for holidays;
            // Free at 6-7 brings the record to 8 bytes.
            Flags(DefInterval, 5, "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday", "Holiday");
            DefInterval.Add("Free", new FentevoByteTableItem(6, ARRAY, 2));

            DefHoliday.Add("Date", new FentevoByteTableItem(0, ARRAY, 2));
            DefHoliday.Add("Free", new FentevoByteTableItem(2, BYTE, 1));

            // Each event number takes two bytes, 64 events in 128 bytes: event i sits at 2i, so
            // Event5RecordLevel is byte 10 and Event5Macro is byte 11.
            for (int i = 0; i < 64; i++)
                Sequence(DefEventMacro, 2 * i, BYTE, 1, "Event" + i + "RecordLevel", "Event" + i + "Macro");

            a = Sequence(DefMacro, 0, BYTE, 1, "EventId", "Reader");
            a = Sequence(DefMacro, a, WORD, 2, "Output0", "Output1", "Output2", "Output3");
            for (int i = 0; i < 8; i++)
                a = Sequence(DefMacro, a, BYTE, 1, "Input" + i + "Macro", "Input" + i + "Condition");
            // Each timer is a duration word plus a macro byte, 3 bytes in all. Time0 takes 26-28
            // and Time3 takes 35-37. That leaves a at 38 for Reader1-4 at 38-41, 42 bytes in all.
            for (int i = 0; i < 4; i++)
            {
                a = Sequence(DefMacro, a, WORD, 2, "Time" + i + "Duration");
                a = Sequence(DefMacro, a, BYTE, 1, "Time" + i + "Macro");
            }
            Sequence(DefMacro, a, BYTE, 1, "Reader1", "Reader2", "Reader3", "Reader4");

            // KeyType_i is byte i - 1, so the 15 types fill bytes 0-14.
            for (int i = 1; i <= 15; i++)
                DefKeyTypes.Add("KeyType_" + i, new FentevoByteTableItem(i - 1, BYTE, 1));

            // Event record (8 bytes): packed time in bits 0-26, reader and key flag in the low bits of
            // byte 3, card, then the event, or for key events the key (bits 3-7) and its event (bits 0-2).
            DefEvent.Add("DateTime", new FentevoByteTableItem(0, ARRAY, 4));
            // Byte 3 is shared: it is the last byte of the DateTime array and also carries Reader
            // (mask 0x0F) and HasKey (mask 0x10).
            DefEvent.Add("Reader", new FentevoByteTableItem(3, BYTE, 1, 0x0F));
            DefEvent.Add("HasKey", new FentevoByteTableItem(3, BYTE, 1, 0x10));
            DefEvent.Add("Card", new FentevoByteTableItem(4, ARRAY, 3));
            // Event, Key and KeyEvent all read byte 7. Event reads it whole, Key through 0xF8 and
            // KeyEvent through 0x07, so only one reading fits a given record.
            DefEvent.Add("Event", new FentevoByteTableItem(7, BYTE, 1));
            DefEvent.Add("Key", new FentevoByteTableItem(7, BYTE, 1, 0xF8));
            DefEvent.Add("KeyEvent", new FentevoByteTableItem(7, BYTE, 1, 0x07));

            // Command packets: a command byte, then its arguments.
            Sequence(DefStatusAndEvents, 0, BYTE, 1, "Const", "Flag");
            // Each packet starts with its command byte in Const; in ClearTable the Table byte
            // takes one of the TABLE_ numbers above.
            Sequence(DefClearTable, 0, BYTE, 1, "Const", "Table");
            Sequence(DefSetPresent, 0, BYTE, 1, "Const", "Const2", "CountH", "CountL", "Unused1", "Unused2");
            Sequence(DefSetTime, 0, BYTE, 1, "Const", "Const2", "Year", "Month", "Day", "Hour", "Minute", "Second", "DayOfWeek");
            // A2, A1 and A0 carry a 24-bit address with the high byte first, so ADDRESS_USERS
            // 0x010000 is sent as 01 00 00. Up to 128 data bytes follow from byte 5.
            a = Sequence(DefMemoryPacketRead, 0, BYTE, 1, "Const", "A2", "A1", "A0", "Length");
            DefMemoryPacketRead.Add("Data", new FentevoByteTableItem(a, ARRAY, 128));
            // The write packet has no length byte, so its data start one byte earlier, at 4.
            a = Sequence(DefMemoryCardWrite, 0, BYTE, 1, "Const", "A2", "A1", "A0");
            DefMemoryCardWrite.Add("Data", new FentevoByteTableItem(a, ARRAY, 128));
            DefFindCard.Add("Const", new FentevoByteTableItem(0, BYTE, 1));
            DefFindCard.Add("Card", new FentevoByteTableItem(1, ARRAY, 3));
            Sequence(DefExecuteFunction, 0, BYTE, 1, "Reader", "Function");
            // The texts run from ADDRESS_TEXTS to ADDRESS_HOLIDAYS, 0x1000 - 0x600 = 2560 bytes,
            // in one array.
            DefWriteTexts.Add("AllTexts", new FentevoByteTableItem(0, ARRAY, ADDRESS_HOLIDAYS - ADDRESS_TEXTS));
            a = Sequence(DefDisplayMemory, 0, BYTE, 1, "Seconds", "Const0", "PosX", "PosY", "Clear", "BuzzerPulse", "BuzzerRepeat", "BuzzerPause");
            // After the 8 header bytes the text fills the rest of the display region: 0x600 -
            // 0x400 - 8 = 504 bytes, so the record ends at 512.
            DefDisplayMemory.Add("Text", new FentevoByteTableItem(a, ARRAY, ADDRESS_TEXTS - ADDRESS_DISPLAY - a));

            a = Sequence(V9DefScreenKeyboard, 0, DWORD, 4, "SKbdFGColor", "SKbdTXTColor", "SKbdBrdColor");
            a = Sequence(V9DefScreenKeyboard, a, BYTE, 1, "SKbdButtonType");
            Flags(V9DefScreenKeyboard, a++, "SKbdFlagsOrientation", "SKbdFlagsBorder", "SKbdFlagsPressed", "SKbdFlagsImage");
            a = Sequence(V9DefScreenKeyboard, a, WORD, 2, "SKbdPosX", "SKbdPosY", "SKbdLenX", "SKbdLenY");
            a = Sequence(V9DefScreenKeyboard, a, BYTE, 1, "SKbdTextNum", "SKbdCharCode", "SKbdKeyCode", "SKbdBtnFunction", "SKbdTxtOffsetX", "SKbdTxtOffsetY",
                "SKbdFontPixelsX", "SKbdFontPixelsY", "SKbdFontThikness", "SKbdCharSpacingX", "SKbdCharSpacingY", "SKbdNewKeypadLevel", "SKbdKeypadLevel",
                "SKbdEventNumber", "SKbdParameter0");
            a = Sequence(V9DefScreenKeyboard, a, WORD, 2, "SKbdImageNumber", "SKbdSoundNumber", "SKbdImageANumber", "SKbdImageBNumber", "SKbdImageCNumber");
            // The colours, button type, flags, position words and single bytes take 0-36, and the
            // image and sound words take 37-46. That puts a at 47, so SKbdFree pads with 64 - 47 =
            // 17 bytes to a 64-byte record.
            V9DefScreenKeyboard.Add("SKbdFree", new FentevoByteTableItem(a, ARRAY, 64 - a));
        }

        /// <summary>Adds items of one type one after the other from <paramref name="address"/>; returns the address after them.</summary>
        private static int Sequence(FentevoByteTable table, int address, FentevoDataTypes type, int length, params string[] names)
        {
            // Each item starts where the previous one ended; three words placed from 0 land at 0,
            // 2 and 4, and the call returns 6.
            foreach (string name in names)
            {
                table.Add(name, new FentevoByteTableItem(address, type, length));
                address += length;
            }
            return address;
        }

        /// <summary>Adds the bits of the byte at <paramref name="address"/> as flags, bit 0 first; an empty name skips a bit.</summary>
        private static void Flags(FentevoByteTable table, int address, params string[] names)
        {
            // The name at index n gets the mask 1 << n, so index 6 gets 0x40. Flags returns
            // nothing, so callers move past the flag byte themselves.
            for (int bit = 0; bit < names.Length; bit++)
                if (names[bit].Length > 0) table.Add(names[bit], new FentevoByteTableItem(address, BYTE, 1, 1 << bit));
        }
    }
}
