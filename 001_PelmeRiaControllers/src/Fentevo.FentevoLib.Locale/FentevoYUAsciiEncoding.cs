namespace Fentevo.FentevoLib.Locale
{
    /// <summary>
    /// 7-bit Yugoslav ASCII (the national variant of ISO 646): the letters Č Ć Ž Š Đ take the
    /// places of @ [ \ ] ^ ` { | } ~.
    /// </summary>
    public class FentevoYUAsciiEncoding
    {
        private static readonly Dictionary<char, byte> YULetters = new Dictionary<char, byte>
        {
            ['Ž'] = 0x40, ['Š'] = 0x5B, ['Đ'] = 0x5C, ['Ć'] = 0x5D, ['Č'] = 0x5E,
            ['ž'] = 0x60, ['š'] = 0x7B, ['đ'] = 0x7C, ['ć'] = 0x7D, ['č'] = 0x7E,
        };

        /// <summary>
        /// One byte per character: ASCII as is, the YU letters on their code points, anything
        /// else as '?'.
        /// </summary>
        public byte[] GetBytesChangeYU(string text)
        {
            byte[] bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bytes[i] = c < 0x80 ? (byte)c : YULetters.TryGetValue(c, out byte b) ? b : (byte)'?';
            }
            return bytes;
        }
    }
}
