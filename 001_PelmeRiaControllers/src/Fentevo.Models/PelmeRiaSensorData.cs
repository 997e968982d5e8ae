namespace Fentevo.Models
{
    /// <summary>
    /// One sensor record: the measurements of a period from its start time.
    /// </summary>
    public class PelmeRiaSensorData
    {
        public DateTime DateCreated { get; set; }
        /// <summary>Minutes between two measurements.</summary>
        public byte MeasurementInterval { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public MeasuringQuantities TableName { get; set; }
        public List<KeyValuePair<DateTime, int>> Measurements { get; set; } = new List<KeyValuePair<DateTime, int>>();
    }

    /// <summary>
    /// One sample of a measuring quantity.
    /// </summary>
    public class SensorDataValue
    {
        public double Value { get; set; }
        public DateTime Time { get; set; }
        public MeasuringQuantities MeasuringQuantity { get; set; }
    }
}
