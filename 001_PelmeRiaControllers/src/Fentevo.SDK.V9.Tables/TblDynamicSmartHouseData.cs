/*
 * Reads the fixed-layout status record of one smart-house slave device from a byte buffer that
 * holds the device records. The constructor maps every field to an offset, a type and, for flag
 * bits, a mask. LoadData then hands over the buffer and the start of the current record, and every
 * property re-reads its field from that buffer on each access through ReadByte or ReadWord. Those
 * two return 0 without reading when the current record would run past the end of the buffer, so a
 * short read yields an empty device instead of out-of-range data.
 */
using Fentevo.FentevoLib.Utils;

namespace Fentevo.SDK.V9.Tables
{
    /// <summary>
    /// Status records of the smart-house slave devices in <see cref="SDKV9Table.LocalTables"/>,
    /// one record per device. Values are those of the current record; a record past the loaded
    /// data reads as all zeros (no device).
    /// </summary>
    public class TblDynamicSmartHouseData : FentevoByteTable
    {
        /// <summary>Records in the table.</summary>
        public const int MAX_SLAVE_DEVICES = 8;

        /// <summary>Offset in <see cref="SDKV9Table.LocalTables"/> of the first record, after the WiFi scan text.</summary>
        public const int INITIAL_TABLE_OFFSET = 512;

        /// <summary>
        /// Starts empty, so until LoadData is called every property returns 0 or false.
        /// </summary>
        private byte[] _Data = new byte[0];

        /// <summary>
        /// The items span bytes 0 to 31, because the last one, Free, starts at 26 and is 6 long.
        /// Eight records of that size take 256 bytes.
        /// </summary>
        public TblDynamicSmartHouseData()
        {
            Add(nameof(Address), new FentevoByteTableItem(0, FentevoDataTypes.BYTE, 1));
            Add(nameof(CtrType), new FentevoByteTableItem(1, FentevoDataTypes.BYTE, 1));
            // Three flags share byte 2 through the masks 0x01, 0x02 and 0x04; bytes 4 and 6 hold
            // the alarm and fire bits the same way.
            Add(nameof(Flags_CommActive), new FentevoByteTableItem(2, FentevoDataTypes.BYTE, 1, 0x01));
            Add(nameof(Flags_ThermostatActive), new FentevoByteTableItem(2, FentevoDataTypes.BYTE, 1, 0x02));
            Add(nameof(Flags_PartyMode), new FentevoByteTableItem(2, FentevoDataTypes.BYTE, 1, 0x04));
            Add(nameof(Routine), new FentevoByteTableItem(3, FentevoDataTypes.BYTE, 1));
            Add(nameof(AlarmStatus_Armed), new FentevoByteTableItem(4, FentevoDataTypes.BYTE, 1, 0x01));
            Add(nameof(AlarmStatus_Triggered), new FentevoByteTableItem(4, FentevoDataTypes.BYTE, 1, 0x02));
            Add(nameof(AlarmStatus_TriggeredInput), new FentevoByteTableItem(5, FentevoDataTypes.BYTE, 1));
            Add(nameof(FireAlarmStatus_Armed), new FentevoByteTableItem(6, FentevoDataTypes.BYTE, 1, 0x01));
            Add(nameof(FireAlarmStatus_Triggered), new FentevoByteTableItem(6, FentevoDataTypes.BYTE, 1, 0x02));
            Add(nameof(FireAlarmStatus_TriggeredInput), new FentevoByteTableItem(7, FentevoDataTypes.BYTE, 1));
            Add(nameof(Inputs), new FentevoByteTableItem(8, FentevoDataTypes.BYTE, 1));
            Add(nameof(Outputs), new FentevoByteTableItem(9, FentevoDataTypes.BYTE, 1));
            for (int i = 0; i < 16; i++)
            {
                // Inputs 1-8 go to bits 0-7 of byte 10 and inputs 9-16 to byte 11; outputs use
                // bytes 12 and 13 the same way. For i = 9 (Input_10) the offset is 10 + 9 / 8 = 11
                // and the mask is 1 << (9 % 8) = 0x02.
                Add("Input_" + (i + 1), new FentevoByteTableItem(10 + i / 8, FentevoDataTypes.BYTE, 1, 1 << (i % 8)));
                Add("Output_" + (i + 1), new FentevoByteTableItem(12 + i / 8, FentevoDataTypes.BYTE, 1, 1 << (i % 8)));
            }
            // Words from here on are two bytes each; TempMeasured and TempTemperatureSet are read
            // unsigned and made signed by their properties.
            Add(nameof(TempMeasured), new FentevoByteTableItem(14, FentevoDataTypes.WORD, 2));
            Add(nameof(TempTemperatureSet), new FentevoByteTableItem(16, FentevoDataTypes.WORD, 2));
            Add(nameof(Humidity), new FentevoByteTableItem(18, FentevoDataTypes.BYTE, 1));
            Add(nameof(PowerLoad), new FentevoByteTableItem(19, FentevoDataTypes.BYTE, 1));
            Add(nameof(LightMeasured), new FentevoByteTableItem(20, FentevoDataTypes.WORD, 2));
            Add(nameof(LevelMeasured), new FentevoByteTableItem(22, FentevoDataTypes.WORD, 2));
            Add(nameof(PartyTimeLeft), new FentevoByteTableItem(24, FentevoDataTypes.WORD, 2));
            Add("Free", new FentevoByteTableItem(26, FentevoDataTypes.ARRAY, 6));
        }

        /// <summary>
        /// Returns the same 512 as INITIAL_TABLE_OFFSET, where the first device record begins in
        /// the local tables.
        /// </summary>
        public int GetInitialTableOffset()
        {
            return INITIAL_TABLE_OFFSET;
        }

        /// <summary>Takes the records read from the device; the current record starts at offset.</summary>
        public void LoadData(byte[] data, int offset)
        {
            // The array is kept by reference, not copied, so a caller that later overwrites it
            // changes what the properties return.
            _Data = data;
            // The offset is in bytes into data; to read another device, call LoadData again with
            // that record's start.
            SetOffset(offset);
        }

        private byte ReadByte(string name)
        {
            // Reads only if the whole current record fits. With a 32-byte record and 768 bytes of
            // data, offset 736 reads (736 + 32 = 768 <= 768), while offset 768 gives 0 for every
            // field.
            return GetOffset() + GetRecordSize() <= _Data.Length ? (byte)GetValue(_Data, name) : (byte)0;
        }

        private ushort ReadWord(string name)
        {
            // Uses the same guard as ReadByte. The signed temperature properties reinterpret the
            // unsigned word, so 0xFFF6 becomes -10, that is -1.0 degree.
            return GetOffset() + GetRecordSize() <= _Data.Length ? (ushort)GetValue(_Data, name) : (ushort)0;
        }

        /// <summary>Bus address of the device; 0 = no device.</summary>
        public byte Address => ReadByte(nameof(Address));
        /// <summary>
        /// Device type byte, returned as stored.
        /// </summary>
        public byte CtrType => ReadByte(nameof(CtrType));
        /// <summary>
        /// Flag properties test the masked byte against zero, so the result holds whether or not
        /// the masked bits are shifted down.
        /// </summary>
        public bool Flags_CommActive => ReadByte(nameof(Flags_CommActive)) != 0;
        public bool Flags_ThermostatActive => ReadByte(nameof(Flags_ThermostatActive)) != 0;
        public bool Flags_PartyMode => ReadByte(nameof(Flags_PartyMode)) != 0;
        /// <summary>Active routine; 0 = none.</summary>
        public byte Routine => ReadByte(nameof(Routine));
        public bool AlarmStatus_Armed => ReadByte(nameof(AlarmStatus_Armed)) != 0;
        public bool AlarmStatus_Triggered => ReadByte(nameof(AlarmStatus_Triggered)) != 0;
        public byte AlarmStatus_TriggeredInput => ReadByte(nameof(AlarmStatus_TriggeredInput));
        public bool FireAlarmStatus_Armed => ReadByte(nameof(FireAlarmStatus_Armed)) != 0;
        public bool FireAlarmStatus_Triggered => ReadByte(nameof(FireAlarmStatus_Triggered)) != 0;
        public byte FireAlarmStatus_TriggeredInput => ReadByte(nameof(FireAlarmStatus_TriggeredInput));
        /// <summary>Number of inputs of the device.</summary>
        public byte Inputs => ReadByte(nameof(Inputs));
        /// <summary>Number of outputs of the device.</summary>
        public byte Outputs => ReadByte(nameof(Outputs));
        /// <summary>Measured temperature in tenths of a degree, signed.</summary>
        public short TempMeasured => unchecked((short)ReadWord(nameof(TempMeasured)));
        /// <summary>Set temperature in tenths of a degree, signed.</summary>
        public short TempTemperatureSet => unchecked((short)ReadWord(nameof(TempTemperatureSet)));
        /// <summary>Relative humidity in percent.</summary>
        public byte Humidity => ReadByte(nameof(Humidity));
        /// <summary>Power load in percent.</summary>
        public byte PowerLoad => ReadByte(nameof(PowerLoad));
        /// <summary>Measured light in tenths.</summary>
        public ushort LightMeasured => ReadWord(nameof(LightMeasured));
        /// <summary>
        /// Level reading, an unsigned word with no scaling applied here.
        /// </summary>
        public ushort LevelMeasured => ReadWord(nameof(LevelMeasured));
        /// <summary>Minutes left in party mode.</summary>
        public ushort PartyTimeLeft => ReadWord(nameof(PartyTimeLeft));

        /// <summary>
        /// Each of these string literals must match a name built by the constructor's loop
        /// ("Input_" or "Output_" plus 1-16), so change both spellings together.
        /// </summary>
        public bool Input_1 => ReadByte("Input_1") != 0;
        public bool Input_2 => ReadByte("Input_2") != 0;
        public bool Input_3 => ReadByte("Input_3") != 0;
        public bool Input_4 => ReadByte("Input_4") != 0;
        public bool Input_5 => ReadByte("Input_5") != 0;
        public bool Input_6 => ReadByte("Input_6") != 0;
        public bool Input_7 => ReadByte("Input_7") != 0;
        public bool Input_8 => ReadByte("Input_8") != 0;
        public bool Input_9 => ReadByte("Input_9") != 0;
        public bool Input_10 => ReadByte("Input_10") != 0;
        public bool Input_11 => ReadByte("Input_11") != 0;
        public bool Input_12 => ReadByte("Input_12") != 0;
        public bool Input_13 => ReadByte("Input_13") != 0;
        public bool Input_14 => ReadByte("Input_14") != 0;
        public bool Input_15 => ReadByte("Input_15") != 0;
        public bool Input_16 => ReadByte("Input_16") != 0;
        /// <summary>
        /// Outputs 1-16 read bits of bytes 12 and 13; for example, Output_9 is bit 0 of byte 13.
        /// </summary>
        public bool Output_1 => ReadByte("Output_1") != 0;
        public bool Output_2 => ReadByte("Output_2") != 0;
        public bool Output_3 => ReadByte("Output_3") != 0;
        public bool Output_4 => ReadByte("Output_4") != 0;
        public bool Output_5 => ReadByte("Output_5") != 0;
        public bool Output_6 => ReadByte("Output_6") != 0;
        public bool Output_7 => ReadByte("Output_7") != 0;
        public bool Output_8 => ReadByte("Output_8") != 0;
        public bool Output_9 => ReadByte("Output_9") != 0;
        public bool Output_10 => ReadByte("Output_10") != 0;
        public bool Output_11 => ReadByte("Output_11") != 0;
        public bool Output_12 => ReadByte("Output_12") != 0;
        public bool Output_13 => ReadByte("Output_13") != 0;
        public bool Output_14 => ReadByte("Output_14") != 0;
        public bool Output_15 => ReadByte("Output_15") != 0;
        public bool Output_16 => ReadByte("Output_16") != 0;
    }
}
