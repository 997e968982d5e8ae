using Fentevo.FentevoLib.ExtentionMethods;
using Fentevo.FentevoLib.Locale;
using PelmeRia.Controllers;

namespace PelmeRia.Definitions
{
    /// <summary>
    /// A text shown for a while on a controller's display, with an optional buzzer signal.
    /// </summary>
    public class FentevoDisplayText
    {
        /// <summary>Characters of a display without a screen (two lines of 16).</summary>
        public const int LCD_LENGTH = 32;

        public string Text { get; set; } = string.Empty;
        /// <summary>Seconds the text stays on the display.</summary>
        public int Duration { get; set; }
        public int BuzzerPulse { get; set; }
        public int BuzzerRepeat { get; set; }
        public int BuzzerPause { get; set; }

        /// <summary>
        /// The text as the controller takes it: cut to the LCD on models without a screen, zero-terminated,
        /// in the device's Unicode when enabled, else in 7-bit YU ASCII.
        /// </summary>
        public byte[] GetBytes(FentevoControllerDescriptor descriptor, bool unicode, CommunicationProtocol protocol)
        {
            string text = descriptor.screenResoluton == ScreenResoluton.NOT_SCREEN ? Text.Truncate(LCD_LENGTH) : Text;
            if (!unicode)
                return new FentevoYUAsciiEncoding().GetBytesChangeYU(text + "\0");
            var encoding = new FentevoUnicodeEncoding();
            return protocol == CommunicationProtocol.simple ? encoding.GetFentevoBytes(text + "\0") : encoding.GetBytes(text + "\0");
        }
    }
}
