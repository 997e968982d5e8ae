/*
 * Describes an on-screen keypad and its buttons as plain properties that callers fill in and read;
 * there is no behaviour. The resolution uses the controllers' ScreenResoluton enum. The button
 * list and the stream address list start as null rather than empty, so code reading them has to
 * check for null. The transparent setting is stored as text, not as a bool.
 */
using PelmeRia.Controllers;

namespace PelmeRia.Definitions
{
    /// <summary>
    /// The on-screen keypad of a controller with a display.
    /// </summary>
    public class PelmeRiaScrKeypad
    {
        public ScreenResoluton Resolution { get; set; }
        /// <summary>
        /// Null until set; an empty list and a missing list are different cases.
        /// </summary>
        public List<PelmeRiaScrKeypadButton>? Buttons { get; set; }
        /// <summary>Transparent display setting ("0" or "1").</summary>
        public string Transparent { get; set; } = "0";
        /// <summary>
        /// Null by default, and the port defaults to 0.
        /// </summary>
        public List<string>? StreamIPAddresses { get; set; }
        public int StreamPortNumber { get; set; }
        /// <summary>Colours as RGB.</summary>
        public int HighlightColor { get; set; }
        /// <summary>
        /// Defaults to 0 until set, like PassiveColor.
        /// </summary>
        public int StatusColor { get; set; }
        public int PassiveColor { get; set; }
    }

    /// <summary>
    /// One button of the on-screen keypad.
    /// </summary>
    public class PelmeRiaScrKeypadButton
    {
        /// <summary>
        /// These numeric fields are stored as they are given; nothing here checks their ranges.
        /// </summary>
        public int ButtonType { get; set; }
        public int TextNum { get; set; }
        public int KeyCode { get; set; }
        public int CharCode { get; set; }
        public int BtnFunction { get; set; }
        /// <summary>Colours as RGB.</summary>
        public int FGColor { get; set; }
        public int TXTColor { get; set; }
        public int BrdColor { get; set; }
        /// <summary>
        /// All four flags default to false.
        /// </summary>
        public bool Orientation { get; set; }
        public bool Border { get; set; }
        public bool Pressed { get; set; }
        public bool Image { get; set; }
        /// <summary>
        /// Position and size default to 0; their units are not defined here.
        /// </summary>
        public int PosX { get; set; }
        public int PosY { get; set; }
        public int LenX { get; set; }
        public int LenY { get; set; }
        public int TxtOffsetX { get; set; }
        public int TxtOffsetY { get; set; }
        public int FontPixelsX { get; set; }
        public int FontPixelsY { get; set; }
        public int FontThikness { get; set; }
        public int CharSpacingX { get; set; }
        public int CharSpacingY { get; set; }
        public int NewKeypadLevel { get; set; }
        public int KeypadLevel { get; set; }
        public int EventNumber { get; set; }
        public int Parameter0 { get; set; }
        public int ImageNumber { get; set; }
        public int SoundNumber { get; set; }
        public int ImageANumber { get; set; }
        public int ImageBNumber { get; set; }
        public int ImageCNumber { get; set; }
    }
}
