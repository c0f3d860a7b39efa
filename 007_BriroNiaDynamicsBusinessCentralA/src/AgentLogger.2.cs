using System;
using System.Diagnostics;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
    {
    /// <summary>
    /// Writes every message to one Windows event log under one source. Null or empty messages get
    /// default text, so no entry is blank.
    /// </summary>
    public class AgentLogger : ILogger
        {
        private readonly EventLog eventLog;
        private readonly LogPreference logPreference;

        public AgentLogger(string logName, string eventSource, LogPreference logPreference = LogPreference.Information)
            {
            this.logPreference = logPreference;

            // Checks run before any event log work, so bad arguments never create a source.
            if (string.IsNullOrEmpty(logName))
                { throw new ArgumentException("Log name cannot be null or empty.", nameof(logName)); }

            if (string.IsNullOrEmpty ( eventSource ))
                { throw new ArgumentException("Event source cannot be null or empty.", nameof(eventSource)); }

            eventLog = new EventLog ();

            // Creating a source usually needs administrator rights. A source that already exists
            // keeps the log it was registered to, even if that differs from logName.
            if (!EventLog.SourceExists(eventSource))
                { EventLog.CreateEventSource(eventSource, logName); }

            eventLog.Source = eventSource;
            eventLog.Log = logName;
            }

        public void LogInformation(string message)
            {
            if (string.IsNullOrEmpty(message))
                { message = "An unspecified information message occurred."; }

            Log(LogId.GeneralInformation, LogLevel.Information, message);
            }

        public void LogInformation(LogId id, string message)
            {
            if (string.IsNullOrEmpty ( message ))
                { message = $"An unspecified information message occurred for LogId: {id}."; }

            Log(id, LogLevel.Information, message);
            }

        public void LogWarning(string message)
            {
            if ( string.IsNullOrEmpty ( message ) )
                { message = "An unspecified warning occurred."; }

            Log(LogId.GeneralWarning, LogLevel.Warning, message);
            }

        public void LogWarning(LogId id, string message)
            {
            if (string.IsNullOrEmpty(message))
                { message = $"An unspecified warning occurred for LogId: {id}."; }

            Log(id, LogLevel.Warning, message);
            }

        public void LogError(string message)
            {
            if ( string.IsNullOrEmpty ( message ) )
                { message = "An unspecified error occurred."; }

            Log ( LogId.GeneralError , LogLevel.Error, message );
            }

        public void LogError(LogId id, string message)
            {
            if ( string.IsNullOrEmpty ( message ) )
                { message = $"An unspecified error occurred for LogId: {id}."; }

            Log(id, LogLevel.Error, message);
            }

        public void LogException(Exception e)
            {
            // Only the exception message is written. The stack trace and inner exceptions are left
            // out.
            string message = (e == null) ? "An unspecified exception occurred." : $"{e.Message}";

            Log(LogId.ExceptionOccurred, LogLevel.Error, message);
            }

        public void Log(LogId logId, LogLevel level, string message)
            {
            if ( string.IsNullOrEmpty ( message ) )
                { message = $"An unspecified log message occurred for LogId: {logId}."; }

            // The enum value becomes the event ID. For example, LogId.AgentServiceError is written
            // as 103.
            Log((int)logId, level, message);
            }

        void Log(int eventID, LogLevel level, string message)
            {
            // This cast holds because LogLevel values equal EventLogEntryType values. A LogLevel
            // outside the defined values passes through unchecked.
            EventLogEntryType entryType = (EventLogEntryType)level;
            eventLog.WriteEntry(message, entryType, eventID);
            }
        }
    }
