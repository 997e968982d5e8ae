namespace Fentevo.FentevoLib.Logger
{
    /// <summary>
    /// Level of a log message.
    /// </summary>
    public enum Message
    {
        DEBUG = 0,
        INFO = 1,
        WARNING = 2,
        ERROR = 3,
    }
}
