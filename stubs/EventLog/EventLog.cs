/*
 * STAND-IN for the Windows event log, used off Windows where System.Diagnostics.EventLog only
 * throws PlatformNotSupportedException. Only the members AgentLogger calls. Each entry becomes one
 * tab-separated line (time, source, type, event id, message with line breaks written as \n) in
 * <log>.log under the folder BCAGENT_EVENTLOG_DIRECTORY names, else eventlog/ under the temp
 * folder; sources.txt there records which log each source was created for.
 */
namespace System.Diagnostics;

public enum EventLogEntryType
{
    Error = 1,
    Warning = 2,
    Information = 4,
    SuccessAudit = 8,
    FailureAudit = 16,
}

public class EventLog
{
    static readonly object Gate = new();

    public static string Directory => Environment.GetEnvironmentVariable("BCAGENT_EVENTLOG_DIRECTORY") is { Length: > 0 } directory
        ? directory
        : IO.Path.Combine(IO.Path.GetTempPath(), "eventlog");

    public string Source { get; set; } = "";
    public string Log { get; set; } = "";

    public static bool SourceExists(string source)
    {
        lock (Gate) return Sources().ContainsKey(source);
    }

    public static void CreateEventSource(string source, string logName)
    {
        lock (Gate)
        {
            if (Sources().ContainsKey(source)) throw new ArgumentException("Source " + source + " already exists.");
            IO.Directory.CreateDirectory(Directory);
            IO.File.AppendAllText(IO.Path.Combine(Directory, "sources.txt"), source + "\t" + logName + Environment.NewLine);
        }
    }

    public void WriteEntry(string message, EventLogEntryType type, int eventID)
    {
        if (string.IsNullOrEmpty(Source)) throw new InvalidOperationException("Source property was not set before writing to the event log.");
        if (eventID is < 0 or > 65535) throw new ArgumentException("Invalid eventID value " + eventID + ".");
        lock (Gate)
        {
            // A source writes to the log it was created for, as on Windows.
            var log = Sources().TryGetValue(Source, out var registered) ? registered : Log;
            IO.Directory.CreateDirectory(Directory);
            var text = message.Replace("\r\n", "\n").Replace("\n", "\\n");
            IO.File.AppendAllText(IO.Path.Combine(Directory, log + ".log"),
                DateTimeOffset.Now.ToString("O") + "\t" + Source + "\t" + type + "\t" + eventID + "\t" + text + Environment.NewLine);
        }
    }

    static Dictionary<string, string> Sources()
    {
        var path = IO.Path.Combine(Directory, "sources.txt");
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (IO.File.Exists(path))
            foreach (var line in IO.File.ReadAllLines(path).Select(line => line.Split('\t')).Where(parts => parts.Length == 2))
                sources[line[0]] = line[1];
        return sources;
    }
}
