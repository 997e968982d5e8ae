/*
 * The fields of a user record on a protocol card, as plain settable properties with no logic of
 * their own. Each field's type fixes its range: a byte holds 0 to 255, a ushort 0 to 65535 and a
 * uint up to 4294967295. Name starts as an empty string rather than null.
 */
namespace Fentevo.Models
{
    /// <summary>
    /// User record stored on a protocol card.
    /// </summary>
    public class PelmeRiaProtocolCardData
    {
        public ushort Roll { get; set; }
        public ushort Group { get; set; }
        public uint Code { get; set; }
        /// <summary>Card code of the offline-lock application.</summary>
        public uint CodeOSS { get; set; }
        public uint Pin { get; set; }
        public byte APBStatus { get; set; }
        public bool LostCard { get; set; }
        public bool SupervisorCard { get; set; }
        public bool CounterMode { get; set; }
        public bool ValueMode { get; set; }
        public byte IdType { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public ushort LinkCode { get; set; }
        public ushort TemplateNr { get; set; }
        /// <summary>
        /// LastRegisteredTime holds a TimeSpan, not a DateTime like ValidFrom and ValidTo.
        /// </summary>
        public TimeSpan LastRegisteredTime { get; set; }
        public ushort Count { get; set; }
        public ushort Value { get; set; }
        public ushort UserId { get; set; }
        public byte Company { get; set; }
        public byte Key0 { get; set; }
        public byte Key1 { get; set; }
        public byte Checksum { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
