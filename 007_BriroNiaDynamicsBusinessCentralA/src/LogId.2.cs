namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
    {
    /// <summary>
    /// Each value is written as the event ID, so it must stay within 0 to 65535.
    /// </summary>
    public enum LogId
        {
        Debug = 1,
        Verbose = 2,

        GeneralInformation = 10,
        GeneralWarning = 11,
        GeneralError = 12,

        PluginLoad = 20,
        PluginMethodNotFound = 21,
        PlugionLoadError = 22,

        ExceptionOccurred = 30,

        AgentServiceStarted = 100,
        AgentServiceStopped = 101,
        AgentServiceConfigurationChanged = 102,
        AgentServiceError = 103,

        AgentStartup = 200,
        AgentConnectionEstablished = 210,
        AgentConnectionLost = 211,

        AgentIncomingRequest = 250,
        AgentDataProcessed = 251,
        AgentDataProcessingError = 252
        }
    }
