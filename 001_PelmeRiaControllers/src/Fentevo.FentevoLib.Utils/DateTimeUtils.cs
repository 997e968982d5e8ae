namespace Fentevo.FentevoLib.Utils
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// The same time without its fraction of a second; the kind is kept.
        /// </summary>
        public static DateTime RoundTimeToSeconds(this DateTime t)
        {
            return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, t.Kind);
        }
    }
}
