namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
    {
    /// <summary>
    /// Ordered from most detailed, 0, to most severe, 4.
    /// </summary>
    public enum LogPreference
        {
        Debug = 0,
        Verbose = 1,
        Information = 2,
        Warning = 3,
        Error = 4
        }
    }
