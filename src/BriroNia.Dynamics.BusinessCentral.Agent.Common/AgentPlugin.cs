/*
 * Attributes that export a class as a System.Composition IAgentPlugin with a root path as
 * metadata, and tag plugin methods with an HTTP method as metadata.
 */
using System.Composition;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Common;

/// <summary>
/// The contract under which every plugin class is exported; the agent calls its [PluginMethod]
/// methods by name.
/// </summary>
public interface IAgentPlugin
{
}

[MetadataAttribute, AttributeUsage(AttributeTargets.Class)]
public sealed class AgentPluginAttribute(string rootPath) : ExportAttribute(typeof(IAgentPlugin))
{
    public string RootPath { get; } = rootPath;
}

[MetadataAttribute, AttributeUsage(AttributeTargets.Method)]
public sealed class PluginMethodAttribute(string httpMethod) : Attribute
{
    public string HttpMethod { get; } = httpMethod;
}
