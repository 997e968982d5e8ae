namespace PelmeRia.Definitions
{
    /// <summary>
    /// A time interval: the time of day, the days and the validity dates.
    /// </summary>
    public class PelmeRiaTimeInterval
    {
        public int Id { get; set; }
        public DateTime From { get; set; }
        /// <summary>End of the interval; midnight means the end of the day.</summary>
        public DateTime To { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }
        public bool Holiday { get; set; }
        public int Function { get; set; }
        public int IntervalFunction { get; set; }
        public int OutputsOverride { get; set; }
        public bool DoNotSend { get; set; }
        public bool isValidationInterval { get; set; }
        public bool isSmartHouseInterval { get; set; }
        public int SmartHouseFunction { get; set; }
        public int Button { get; set; }
        public int SmartHouseTimetableGroup { get; set; }

        public PelmeRiaTimeInterval Clone()
        {
            return (PelmeRiaTimeInterval)MemberwiseClone();
        }
    }
}
