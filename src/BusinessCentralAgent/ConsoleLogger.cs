/*
 * Every log call becomes one console line stamped with local time, level and id. Exceptions are
 * also appended to an error.log file whose directory comes from BCAGENT_LOG_DIRECTORY, or from the
 * stop-file location, or else the application base directory. The file is rotated to a single ".1"
 * backup once it grows past 5 MiB. A static lock serializes the rotation check and the append
 * across all logger instances in the process.
 */
using BriroNia.Dynamics.BusinessCentral.Agent.Logger;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Agent;

internal class ConsoleLogger : ILogger
{
    public ConsoleLogger() { }

    public void LogError(string message)
    {
        LogConsole(LogId.GeneralError, LogLevel.Error, message);
    }

    private static readonly object errorLogLock = new();

    public void LogException(Exception e)
    {
        var message = ExceptionDiagnostics.Describe(e);
        LogConsole(LogId.ExceptionOccurred, LogLevel.Error, message);

        // Failure logging is secondary to returning a structured response;
        // an inaccessible log directory must not replace the real plugin error.
        try
        {
            var logDirectory = Environment.GetEnvironmentVariable("BCAGENT_LOG_DIRECTORY");
            if (string.IsNullOrEmpty(logDirectory))
            {
                var stopFile = Environment.GetEnvironmentVariable("BCAGENT_STOP_FILE");
                // With a stop file such as C:\r\signals\s1\stop, going two levels above its
                // directory C:\r\signals\s1 gives C:\r, so errors go to C:\r\logs.
                logDirectory = string.IsNullOrEmpty(stopFile)
                    ? Path.Combine(AppContext.BaseDirectory, "logs")
                    : Path.Combine(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(stopFile)!, "..", "..")), "logs");
            }
            Directory.CreateDirectory(logDirectory);
            // The lock is static because callers create several ConsoleLogger instances, and a
            // rotation must not interleave with another thread's append.
            lock (errorLogLock)
            {
                var path = Path.Combine(logDirectory, "error.log");
                // The limit is 5,242,880 bytes and is checked before appending, so the file can
                // exceed it by one entry; the move overwrites any older ".1", so only one backup
                // is kept.
                if (File.Exists(path) && new FileInfo(path).Length > 5 * 1024 * 1024) File.Move(path, path + ".1", true);
                File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + Environment.NewLine + message + Environment.NewLine);
            }
        }
        catch (Exception logException)
        {
            // Only the type name is printed here, because the full description already went to the
            // console before the file attempt.
            Console.Error.WriteLine("Error log unavailable: " + logException.GetType().Name);
        }
    }

    public void LogWarning(string message)
    {
        LogConsole(LogId.GeneralWarning, LogLevel.Warning, message);
    }
    public void LogWarning(LogId id, string message)
    {
        LogConsole(id, LogLevel.Warning, message);
    }

    public void LogInformation(string message)
    {
        LogConsole(LogId.GeneralInformation, LogLevel.Information, message);
    }

    public void LogError(LogId id, string message)
    {
        LogConsole(id, LogLevel.Error, message);
    }

    public void LogInformation(LogId id, string message)
    {
        LogConsole(id, LogLevel.Information, message);
    }

    public void Log(LogId id, LogLevel level, string message)
    {
        LogConsole(id, level, message);
    }

    private void LogConsole(LogId id, LogLevel level, string message)
    {
        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] [{id}] {message}");
    }
}
