using System.Text;

namespace Fentevo.FentevoLib.Locale
{
    /// <summary>
    /// The devices' Unicode text: UTF-16 little-endian, without a byte order mark.
    /// </summary>
    public class FentevoUnicodeEncoding : UnicodeEncoding
    {
        public FentevoUnicodeEncoding() : base(false, false)
        {
        }

        /// <summary>
        /// The text as the device stores it; the caller appends the "\0" that ends each text.
        /// </summary>
        public byte[] GetFentevoBytes(string text)
        {
            return GetBytes(text);
        }
    }
}
