/*
 * The agent's code logs through this contract: each severity has a default-id and an explicit-id
 * overload, plus exception and raw-level entry points.
 */
using System;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
{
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
