namespace Fentevo.Models
{
    /// <summary>
    /// A protocol-card command and the card it is for.
    /// </summary>
    public class PelmeRiaProtocolCardStatus
    {
        public ProtocolCardType CardType { get; set; }
        public ulong CardSerial { get; set; }
        /// <summary>Address on the card (for MIFARE the application id).</summary>
        public uint Address { get; set; }
        public uint Length { get; set; }
        public ProtocolCardControllerKey KeyNr { get; set; }
        public ProtocolCardFile CardFile { get; set; }
        public ProtocolCardFileType CardFileType { get; set; }
        public ProtocolCardCommand Command { get; set; }
    }
}
