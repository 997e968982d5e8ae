namespace Fentevo.FentevoLib.Utils.DataFormatting
{
    /// <summary>
    /// Data formatting helpers; imported with <c>using static</c>, no member is used yet.
    /// </summary>
    public static class DataFormatter
    {
    }
}
