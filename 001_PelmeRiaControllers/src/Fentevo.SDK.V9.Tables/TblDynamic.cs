using Fentevo.FentevoLib.Utils;

namespace Fentevo.SDK.V9.Tables
{
    /// <summary>
    /// Status record of one reader, read from <see cref="SDKV9Table.ReaderStatus"/>.
    /// </summary>
    public class TblDynamic : FentevoByteTable
    {
        private byte[] _Data;

        public TblDynamic()
        {
            Add(nameof(CardL), new FentevoByteTableItem(0, FentevoDataTypes.WORD, 2));
            Add(nameof(CardH), new FentevoByteTableItem(2, FentevoDataTypes.WORD, 2));
            Add(nameof(LastEvent), new FentevoByteTableItem(4, FentevoDataTypes.BYTE, 1));
            Add(nameof(IsCardPresent), new FentevoByteTableItem(5, FentevoDataTypes.BYTE, 1, 0x01));
            Add("Free", new FentevoByteTableItem(6, FentevoDataTypes.ARRAY, 2));
            _Data = new byte[GetRecordSize()];
        }

        public int RecordSize => GetRecordSize();

        /// <summary>Takes the record read from the device.</summary>
        public void LoadData(byte[] data)
        {
            _Data = data;
            FirstRecord();
        }

        public bool IsCardPresent => (byte)GetValue(_Data, nameof(IsCardPresent)) != 0;

        /// <summary>Low 16 bits of the card on the reader.</summary>
        public ushort CardL => (ushort)GetValue(_Data, nameof(CardL));

        /// <summary>High 16 bits of the card on the reader.</summary>
        public ushort CardH => (ushort)GetValue(_Data, nameof(CardH));

        /// <summary>Number of the last event on the reader.</summary>
        public byte LastEvent => (byte)GetValue(_Data, nameof(LastEvent));
    }
}
