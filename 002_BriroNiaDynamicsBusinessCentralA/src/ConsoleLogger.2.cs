using BriroNia.Dynamics.BusinessCentral.Agent.Logger;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Agent
{
    /// <summary>
    /// Writes every entry to standard output. The overloads without an id fill in a fixed LogId for
    /// their level.
    /// </summary>
    internal class ConsoleLogger : ILogger
    {
        public ConsoleLogger()
        {
        }

        public void Log(LogId id, LogLevel level, string message)
        {
            LogConsole(id, level, message);
        }

        public void LogError(string message)
        {
            LogConsole(LogId.ERROR, LogLevel.Error, message);
        }

        public void LogError(LogId id, string message)
        {
            LogConsole(id, LogLevel.Error, message);
        }

        public void LogException(Exception e)
        {
            // ToString keeps the exception type, message, stack trace and inner exceptions
            // together in one entry.
            LogConsole(LogId.EXCEPTION, LogLevel.Error, e.ToString());
        }

        public void LogInformation(string message)
        {
            LogConsole(LogId.INFORMATION, LogLevel.Information, message);
        }

        public void LogInformation(LogId id, string message)
        {
            LogConsole(id, LogLevel.Information, message);
        }

        public void LogWarning(string message)
        {
            LogConsole(LogId.WARNING, LogLevel.Warning, message);
        }

        public void LogWarning(LogId id, string message)
        {
            LogConsole(id, LogLevel.Warning, message);
        }

        private void LogConsole(LogId id, LogLevel level, string message)
        {
            // Uses local time to the second, not UTC. Level and id print by their enum names.
            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] [{id}] {message}");
        }
    }
}
