/*
 * Numeric event ids that are written as the Windows event id, grouped by range. Single digits are
 * for debug output, tens for general, plugin and exception events, and hundreds for the agent
 * service, core and request handling.
 */
using System;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger
{
    // Defines a set of log identifiers for the Agent Logger
    // Each log can have unqiue Ids or General Ids
    // Allocate numbers in such a way that the first digit represents the general category of the log.
    // By design, all general log Ids start with a 0
    // This allows us to filter on the first digit to determine the general category of the log.
    // The second digit represents the specific category of the log.
    // The third digit represents the specific log Id.
    // Calculate any eventId N1XX where both 1 and XX are non-zero as a General Id.
    // Do not use Historical LogIds after migrating to this new Agent Logging System
    public enum LogId
    {
        // Debugging and Verbose Logging
        Debug = 1,
        Verbose = 2,


        // General Logging IDs
        GeneralInformation = 10,
        GeneralWarning = 11,
        GeneralError = 12,

        // Plugin Loading and Execution
        PluginLoad = 20,
        PluginMethodNotFound = 21,
        PluginLoadError = 22,

        // Exception Handling
        ExceptionOccurred = 30,

        // Agent Service and Management
        AgentServiceStarted = 100,
        AgentServiceStopped = 101,
        AgentServiceConfigurationChanged = 102,
        AgentServiceError = 103,

        // Agent Core
        AgentStartup = 200,
        /// <summary>
        /// Core ids jump from 200 to 210, and 250 starts data handling. A new id must fit inside
        /// the range its group already uses, or it would collide with the next group.
        /// </summary>
        AgentConnectionEstablished = 210,
        AgentConnectionLost = 211,

        // Data and Request Handling
        AgentIncomingRequest = 250,
        AgentDataProcessed = 251,
        AgentDataProcessingError = 252,
    }
}
