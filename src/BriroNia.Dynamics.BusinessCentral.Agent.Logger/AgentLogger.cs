/*
 * Writes messages to a Windows event log under one event source, registering that source against
 * the log the first time it is missing. Every public method ends in the private integer Log
 * overload. The severity methods pick a default LogId and replace empty text, and LogException
 * first expands the exception through ExceptionDiagnostics.Describe. The last step casts LogLevel
 * straight to EventLogEntryType, which works because both enums share numeric values.
 */
using System;
using System.Diagnostics;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
{
    public class AgentLogger : ILogger
    {
        private readonly EventLog eventLog;
        private readonly LogPreference logPreference;

        public AgentLogger(string logName, string eventSource, LogPreference logPreference = LogPreference.Information)
        {
            this.logPreference = logPreference;

            // Ensure arguments are not null before proceeding.  If they are, throw an exception.
            // This is a fail-fast strategy.  If we can't log, we should fail immediately.

            if (string.IsNullOrEmpty(logName)) throw new ArgumentException("Log name cannot be null or empty.", nameof(logName));
            if (string.IsNullOrEmpty(eventSource)) throw new ArgumentException("Event source cannot be null or empty.", nameof(eventSource));
            eventLog = new EventLog();
            // The source is created only when no log on the machine already holds it; an existing
            // registration is reused as it is.
            if (!EventLog.SourceExists(eventSource))
            {
                EventLog.CreateEventSource(eventSource, logName);
            }
            eventLog.Source = eventSource;
            eventLog.Log = logName;
        }

        /// <summary>
        /// Empty or null text is replaced rather than rejected, so a blank message never throws
        /// here; the overloads without an id tag entries with the general ids 10, 11 and 12.
        /// </summary>
        public void LogInformation(string message)
        {
            if (string.IsNullOrEmpty(message)) message = "An unspecified information message occurred.";
            Log(LogId.GeneralInformation, LogLevel.Information, message); 
        }

        public void LogInformation(LogId id, string message)
        {
            if (string.IsNullOrEmpty(message)) message = $"An unspecified information message occurred for LogId: {id}.";
            Log(id, LogLevel.Information, message);
        }

        public void LogWarning(string message)
        {
            if (string.IsNullOrEmpty(message)) message = "An unspecified warning occurred.";
            Log(LogId.GeneralWarning, LogLevel.Warning, message);
        }

        public void LogWarning(LogId id, string message)
        {
            if (string.IsNullOrEmpty(message)) message = $"An unspecified warning occurred for LogId: {id}.";
            Log(id, LogLevel.Warning, message);
        }

        public void LogError(string message)
        {
            if (string.IsNullOrEmpty(message)) message = "An unspecified error occurred.";
            Log(LogId.GeneralError, LogLevel.Error, message);
        }

        public void LogError(LogId id, string message)
        {
            if (string.IsNullOrEmpty(message)) message = $"An unspecified error occurred for LogId: {id}.";
            Log(id, LogLevel.Error, message);
        }

        public void LogException(Exception e)
        {
            var message = ExceptionDiagnostics.Describe(e);
            Log(LogId.ExceptionOccurred, LogLevel.Error, message);
        }

        public void Log(LogId logId, LogLevel level, string message)
        {
            if (string.IsNullOrEmpty(message)) message = $"An unspecified log message occurred for LogId: {logId}.";
            // The cast turns the enum into the event id shown in the log, so LogId.PluginLoad is
            // written as event 20.
            Log((int)logId, level, message);
        }

        private void Log(int eventID, LogLevel level, string message)
        {
            // The direct cast relies on LogLevel numbers equalling EventLogEntryType's (Error 1,
            // Warning 2, Information 4, audits 8 and 16), so LogLevel.Warning becomes
            // EventLogEntryType.Warning.
            var entryType = (EventLogEntryType)level;
            eventLog.WriteEntry(message, entryType, eventID);
        }
    }
}
