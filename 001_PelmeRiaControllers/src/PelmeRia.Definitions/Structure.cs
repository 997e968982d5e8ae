namespace PelmeRia.Definitions
{
    /// <summary>
    /// An access structure: for the users of a group, on readers ReaderFrom..ReaderTo, the
    /// function and alternative function in the listed time intervals.
    /// </summary>
    public class Structure
    {
        public int Group { get; set; }
        public int ReaderFrom { get; set; }
        public int ReaderTo { get; set; }
        public int Function { get; set; }
        public int AlternativeFunction { get; set; }

        /// <summary>
        /// Interval ids: (time interval, function, alternative function, interval function, outputs override).
        /// </summary>
        public List<Tuple<int, int, int, int, int>> IntervalIds { get; set; } = new List<Tuple<int, int, int, int, int>>();

        public override string ToString()
        {
            return $"Group {Group}, readers {ReaderFrom}-{ReaderTo}, function {Function}/{AlternativeFunction}, intervals [{string.Join(", ", IntervalIds)}]";
        }
    }
}
