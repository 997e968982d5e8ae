namespace PelmeRia.Definitions
{
    /// <summary>
    /// A card holder and the access they get.
    /// </summary>
    public class PelmeRiaUser
    {
        /// <summary>Person id; records sharing one get a common BindId.</summary>
        public int Id { get; set; }
        public ushort BindId { get; set; }
        /// <summary>Card number as decimal text.</summary>
        public string CardID { get; set; } = string.Empty;
        public string? PIN { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool LicensePlate { get; set; }
        public string LicensePlateNumber { get; set; } = string.Empty;
        /// <summary>Anti-passback direction of the card.</summary>
        public byte AntiPassBackStatus { get; set; }
        public bool LostCard { get; set; }
        public bool Master { get; set; }
        public bool Keypad { get; set; }
        public bool Mobile { get; set; }
        /// <summary>Id type: 1 card, 5 keypad, 6 mobile.</summary>
        public int IDType { get; set; } = 1;
        public bool KeyManagerKeyTag { get; set; }
        public bool RequiresValidation { get; set; }
        public bool IsAlternativeActionActive { get; set; }
        public bool Blocked { get; set; }
        public int LinkCode { get; set; }
        /// <summary>Reader (1-4) the biometric template is for.</summary>
        public int TemplateReader { get; set; }
        public int TemplateNumber { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTill { get; set; }
        public List<PelmeRiaUserTimeInterval> Intervals { get; set; } = new List<PelmeRiaUserTimeInterval>();
        public List<PelmeRiaTimeInterval>? ValidationInterval { get; set; }

        /// <summary>Raw values of user record items, by item name.</summary>
        public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return $"{Id} {CardID} {Name}";
        }
    }

    /// <summary>
    /// Access of a user on a reader in a time interval.
    /// </summary>
    public class PelmeRiaUserTimeInterval
    {
        public int Reader { get; set; }
        public int TimeInterval { get; set; }
        public int Function { get; set; }
        public int AlternativeFunction { get; set; }
        public int IntervalFunction { get; set; }
        /// <summary>Macro run instead of the function (sent as function 64 + macro).</summary>
        public int Macro { get; set; }
        public int AlternativeMacro { get; set; }
        public int IntervalMacro { get; set; }
        public int OutputsOverride { get; set; }
        public bool DoNotSend { get; set; }
    }
}
