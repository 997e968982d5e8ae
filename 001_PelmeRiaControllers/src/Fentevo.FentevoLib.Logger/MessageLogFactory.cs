/*
 * Every caller gets a console logger named after the given name, or after the type's name when the
 * name is null or empty. Each message becomes one timestamped line on standard error, with the
 * exception's message added in parentheses.
 */
namespace Fentevo.FentevoLib.Logger
{
    /// <summary>
    /// Hands out the loggers: each writes one line per message to the standard error stream.
    /// </summary>
    public static class MessageLogFactory
    {
        public static IMessageLog GetMessageLogger(Type type, string name)
        {
            return new ConsoleMessageLog(string.IsNullOrEmpty(name) ? type.Name : name);
        }

        private class ConsoleMessageLog : IMessageLog
        {
            private static readonly string[] LevelNames = { "DEBUG", "INFO", "WARNING", "ERROR" };
            private readonly string _Name;

            public ConsoleMessageLog(string name)
            {
                _Name = name;
            }

            public void LogMessage(Message level, string message, string source, string function, Exception? e, int dbgLevel)
            {
                // The level indexes LevelNames, so that array's order must match Message's values
                // 0 to 3; source and dbgLevel are not written.
                string line = $"{DateTime.Now:HH:mm:ss.fff} {LevelNames[(int)level]} {_Name}.{function}: {message}";
                if (e != null) line += " (" + e.Message + ")";
                Console.Error.WriteLine(line);
            }
        }
    }
}
