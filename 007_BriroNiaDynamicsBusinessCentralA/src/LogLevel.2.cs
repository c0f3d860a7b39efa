namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
    {
    /// <summary>
    /// Values mirror EventLogEntryType, so AgentLogger converts a level by a plain cast.
    /// </summary>
    public enum LogLevel
        {
        Error = System.Diagnostics.EventLogEntryType.Error,
        Warning = System.Diagnostics.EventLogEntryType.Warning,
        Information = System.Diagnostics.EventLogEntryType.Information,
        SuccessAudit = System.Diagnostics.EventLogEntryType.SuccessAudit,
        FailureAudit = System.Diagnostics.EventLogEntryType.FailureAudit
        }
    }
