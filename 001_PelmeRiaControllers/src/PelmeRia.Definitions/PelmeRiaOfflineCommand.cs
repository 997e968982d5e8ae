namespace PelmeRia.Definitions
{
    /// <summary>
    /// A command the controller hands to offline devices.
    /// </summary>
    public class PelmeRiaOfflineCommand
    {
        public int CommandId { get; set; }
        /// <summary>1 group and card, 2-3 card, 4 new system id, 5 function.</summary>
        public int Type { get; set; }
        public bool StatusPending { get; set; }
        public bool StatusEnqueued { get; set; }
        public bool StatusError { get; set; }
        public int CommunicationAddress { get; set; }
        public int ControllerAddress { get; set; }
        public ushort GroupNumber { get; set; }
        public ulong CardNumber { get; set; }
        public int NewSystemId { get; set; }
        public int FunctionNumber { get; set; }
        public List<Tuple<int, int, int, int, int>> Intervals { get; set; } = new List<Tuple<int, int, int, int, int>>();
    }
}
