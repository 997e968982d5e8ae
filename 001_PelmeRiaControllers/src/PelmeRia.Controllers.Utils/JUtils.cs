namespace PelmeRia.Controllers.Utils
{
    public static class JUtils
    {
        /// <summary>
        /// True when every byte of <paramref name="data"/> equals <paramref name="value"/>.
        /// </summary>
        public static bool CheckAllBytes(byte[] data, byte value)
        {
            return Array.TrueForAll(data, b => b == value);
        }
    }
}
