namespace Fentevo.FentevoLib.ExtentionMethods
{
    public static class StringExtensions
    {
        /// <summary>
        /// The first <paramref name="max"/> characters of the text; null stays null.
        /// </summary>
        public static string Truncate(this string s, int max)
        {
            return s == null || s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
