namespace PelmeRia.Manager
{
    /// <summary>
    /// Communication status of a device: how many packets went through and how many failed.
    /// </summary>
    public class FentevoDeviceStatus : EventArgs
    {
        /// <summary>Id of the controller.</summary>
        public int Id { get; set; }
        public int PacketNumOK { get; private set; }
        public int PacketNumError { get; private set; }

        public void PacketNumOKInc()
        {
            PacketNumOK++;
        }

        public void PacketNumErrorInc()
        {
            PacketNumError++;
        }
    }
}
