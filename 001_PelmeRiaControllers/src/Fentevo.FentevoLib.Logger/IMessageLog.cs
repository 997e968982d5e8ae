namespace Fentevo.FentevoLib.Logger
{
    /// <summary>
    /// Receives the log messages of a component.
    /// </summary>
    public interface IMessageLog
    {
        void LogMessage(Message level, string message, string source, string function, Exception? e, int dbgLevel);
    }
}
