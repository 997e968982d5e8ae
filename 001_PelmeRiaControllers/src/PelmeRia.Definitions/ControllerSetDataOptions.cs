namespace PelmeRia.Definitions
{
    /// <summary>
    /// Everything SetData writes to a controller.
    /// </summary>
    public class ControllerSetDataOptions
    {
        public List<PelmeRiaUser> Users { get; set; } = new List<PelmeRiaUser>();
        public List<PelmeRiaAutomaticFunction> AutomaticFunctions { get; set; } = new List<PelmeRiaAutomaticFunction>();

        /// <summary>
        /// Time intervals by interval id (time interval, function, alternative function, interval function, outputs override).
        /// </summary>
        public IDictionary<Tuple<int, int, int, int, int>, PelmeRiaTimeInterval> Intervals { get; set; } = new Dictionary<Tuple<int, int, int, int, int>, PelmeRiaTimeInterval>();

        public List<PelmeRiaOfflineCommand> OfflineCommands { get; set; } = new List<PelmeRiaOfflineCommand>();

        /// <summary>The controller is reset: stored anti-passback states may be cleared.</summary>
        public bool Reset { get; set; }
    }
}
