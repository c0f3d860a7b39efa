/*
 * Checks the tab-separated lines that AgentLogger appends to Application.log in a temporary folder
 * named through BCAGENT_EVENTLOG_DIRECTORY. It also checks the text ExceptionDiagnostics.Describe
 * builds for nested exceptions. LastEntry reads the newest line after each call, so each assertion
 * sees the entry of the call just before it.
 */
using BriroNia.Dynamics.BusinessCentral.Agent.Logger;

namespace BusinessCentralAgent.Tests;

public class LoggerTests
{
    static readonly string EventLogDirectory = Directory.CreateTempSubdirectory("eventlog").FullName;

    /// <summary>
    /// The static constructor runs before the first test creates a logger, so the variable is set
    /// before any entry is written. The folder itself already exists, because the field initializer
    /// runs before the constructor body.
    /// </summary>
    static LoggerTests() => Environment.SetEnvironmentVariable("BCAGENT_EVENTLOG_DIRECTORY", EventLogDirectory);

    /// <summary>
    /// The tests skip the first field, or the first two when the source is not checked, and compare
    /// the level, the numeric id and the message.
    /// </summary>
    static string[] LastEntry() => File.ReadAllLines(Path.Combine(EventLogDirectory, "Application.log")).Last().Split('\t');

    [Fact]
    public void AgentLoggerWritesEntriesWithIdsAndTypes()
    {
        var logger = new AgentLogger("Application", "BusinessCentralAgent");
        // An empty message is replaced with a default text. Without a LogId a warning gets id 11
        // and information gets id 10; with a LogId the replacement names it, as with 252 for
        // AgentDataProcessingError.
        logger.LogWarning("");
        Assert.Equal(["BusinessCentralAgent", "Warning", "11", "An unspecified warning occurred."], LastEntry()[1..]);
        logger.Log(LogId.PluginLoad, LogLevel.Information, "loaded");
        Assert.Equal(["Information", "20", "loaded"], LastEntry()[2..]);
        logger.LogError(LogId.AgentDataProcessingError, "");
        Assert.Equal(["Error", "252", "An unspecified error occurred for LogId: AgentDataProcessingError."], LastEntry()[2..]);
        logger.LogInformation("hello");
        Assert.Equal(["Information", "10", "hello"], LastEntry()[2..]);

        // An exception entry has id 30, and its message ends with the file name carried by the
        // inner FileNotFoundException.
        logger.LogException(new InvalidOperationException("outer", new FileNotFoundException("gone", "Missing.Assembly.dll")));
        var entry = LastEntry();
        Assert.Equal(["Error", "30"], entry[2..4]);
        Assert.Contains("System.InvalidOperationException: outer", entry[4]);
        Assert.EndsWith("Missing file/assembly: Missing.Assembly.dll", entry[4]);
    }

    [Fact]
    public void AgentLoggerRefusesAnEmptyLogOrSource()
    {
        Assert.Throws<ArgumentException>(() => new AgentLogger("", "BusinessCentralAgent"));
        Assert.Throws<ArgumentException>(() => new AgentLogger("Application", null!));
    }

    [Fact]
    public void DescribeNamesMissingAndUnusableAssembliesInsideAggregates()
    {
        // Describe searches nested AggregateExceptions and inner exceptions. A
        // FileNotFoundException without a file name is shown as (not supplied), and a null
        // exception gives a fixed text.
        var text = ExceptionDiagnostics.Describe(new AggregateException(
            new FileLoadException("bad", "Bad.dll"),
            new AggregateException(new Exception("wrapped", new FileNotFoundException("gone")))));
        Assert.Contains("Unusable file/assembly: Bad.dll", text);
        Assert.Contains("Missing file/assembly: (not supplied)", text);
        Assert.Equal("An unspecified exception occurred.", ExceptionDiagnostics.Describe(null));
    }
}
