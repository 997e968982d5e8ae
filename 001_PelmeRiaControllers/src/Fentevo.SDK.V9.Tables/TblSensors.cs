using Fentevo.FentevoLib.Utils;

namespace Fentevo.SDK.V9.Tables
{
    /// <summary>
    /// Layout of <see cref="SDKV9Table.SmartHouse30"/>: one row per variable, each a ring of one
    /// day of per-minute samples (2 bytes, little-endian, low 12 bits the value in tenths).
    /// </summary>
    public class TblSensors : FentevoByteTable
    {
        /// <summary>Samples in one row: a day of minutes.</summary>
        public const int SAMPLES_PER_ROW = 24 * 60;

        public TblSensors()
        {
            Add("Samples", new FentevoByteTableItem(0, FentevoDataTypes.ARRAY, SAMPLES_PER_ROW * 2));
        }

        /// <summary>Distance in bytes from one variable row to the next.</summary>
        public int GetInitialTableOffset()
        {
            return GetRecordSize();
        }
    }
}
