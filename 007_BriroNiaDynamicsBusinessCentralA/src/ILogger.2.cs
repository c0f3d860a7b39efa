using System;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
    {
    /// <summary>
    /// The overloads without an id use a general event number for their level.
    /// </summary>
    public interface ILogger
        {
        void LogInformation(string message);
        void LogInformation(LogId id, string message);
        void LogWarning(string message);
        void LogWarning(LogId id, string message);
        void LogError(string message);
        void LogError(LogId id, string message);
        void LogException(Exception e);
        void Log(LogId id, LogLevel level, string message);
        }
    }
