namespace Fentevo.FentevoLib.Utils
{
    /// <summary>
    /// One item of a record layout: where it starts, its type and its length in bytes. A BYTE
    /// with a mask other than 0xFF is a bit field of that byte.
    /// </summary>
    public class FentevoByteTableItem
    {
        private readonly int _Length;

        public int Address { get; }
        public FentevoDataTypes Type { get; }
        public int Mask { get; }

        public FentevoByteTableItem(int address, FentevoDataTypes type, int length, int mask = 0xFF)
        {
            Address = address;
            Type = type;
            _Length = length;
            Mask = mask;
        }

        public int GetLength()
        {
            return _Length;
        }
    }
}
