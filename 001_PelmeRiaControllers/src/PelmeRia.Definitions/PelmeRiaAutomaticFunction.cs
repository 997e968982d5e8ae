namespace PelmeRia.Definitions
{
    /// <summary>
    /// A function the controller runs by itself on a reader in the given intervals.
    /// </summary>
    public class PelmeRiaAutomaticFunction
    {
        /// <summary>Reader; 0 = the controller.</summary>
        public int Reader { get; set; }
        public int Function { get; set; }
        public List<Tuple<int, int, int, int, int>> Intervals { get; set; } = new List<Tuple<int, int, int, int, int>>();
        /// <summary>Timed anti-passback structure.</summary>
        public bool isApbStructure { get; set; }
    }
}
