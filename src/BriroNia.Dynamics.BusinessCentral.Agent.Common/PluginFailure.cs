/*
 * Turns any exception from a plugin call into a failure record with an HTTP status, an error code,
 * a German user message and a new diagnostic ID, and serializes it as a JSON error body. Wrapper
 * exceptions are removed first so the type match sees the real cause. PluginOperationException
 * lets plugin code choose its own code and status.
 */
using System.Reflection;
using System.Text.Json;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Common;

public sealed record PluginFailure(int Status, string Code, string Message, string ErrorId)
{
    public static PluginFailure Create(Exception exception)
    {
        var meaningful = exception;
        // A TargetInvocationException around an AggregateException that holds one
        // ArgumentException ends at the ArgumentException and gives 400 invalid_argument. An
        // aggregate with two inner exceptions stops the loop and maps to plugin_failed.
        while ((meaningful is TargetInvocationException || meaningful is AggregateException { InnerExceptions.Count: 1 }) && meaningful.InnerException is not null)
            meaningful = meaningful.InnerException;

        var errorId = Guid.NewGuid().ToString("N");
        return meaningful switch
        {
            PluginOperationException failure => new(failure.Status, failure.Code, failure.Message, errorId),
            FileNotFoundException missingFile => new(500, "missing_file", "Eine erforderliche Datei fehlt: " + FileName(missingFile.FileName) + ". Details im Agent-Fehlerlog.", errorId),
            FileLoadException assembly => new(500, "assembly_load_failed", "Eine Agent-Abhaengigkeit konnte nicht geladen werden: " + FileName(assembly.FileName) + ".", errorId),
            DirectoryNotFoundException => new(500, "missing_directory", "Ein erforderliches Agent-Verzeichnis fehlt. Details im Agent-Fehlerlog.", errorId),
            HttpRequestException => new(502, "dependency_unavailable", "Ein vom Plugin benoetigter Dienst ist nicht erreichbar oder meldet einen Fehler. Details im Agent-Fehlerlog.", errorId),
            ArgumentException => new(400, "invalid_argument", "Ein benoetigter Plugin-Parameter fehlt oder ist ungueltig.", errorId),
            _ => new(500, "plugin_failed", "Der Plugin-Aufruf ist fehlgeschlagen. Details mit dieser Diagnose-ID im Agent-Fehlerlog.", errorId)
        };
    }

    /// <summary>
    /// Status is not written into the body. Only code, message and errorId appear, under an error
    /// object.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new { error = new { code = Code, message = Message, errorId = ErrorId } });
    /// <summary>
    /// Backslashes become slashes, so a Windows path such as C:\a\b.dll reduces to b.dll on any
    /// platform.
    /// </summary>
    static string FileName(string? file) => string.IsNullOrEmpty(file) ? "(unbekannt)" : Path.GetFileName(file.Replace('\\', '/'));
}

public sealed class PluginOperationException(string code, string message, int status = 500, Exception? inner = null) : Exception(message, inner)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}
