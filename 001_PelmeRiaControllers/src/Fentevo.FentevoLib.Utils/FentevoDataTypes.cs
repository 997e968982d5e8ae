namespace Fentevo.FentevoLib.Utils
{
    /// <summary>
    /// Type of an item in a record: unsigned numbers of 1, 2 and 4 bytes, raw bytes, Latin-1
    /// text and a 6-byte MAC address.
    /// </summary>
    public enum FentevoDataTypes
    {
        BYTE,
        WORD,
        DWORD,
        ARRAY,
        STRING,
        MAC,
    }
}
