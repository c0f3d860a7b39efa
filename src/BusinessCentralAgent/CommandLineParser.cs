/*
 * Reads the agent's relay switches, written as /name:value (the value may hold colons, such as
 * /relaynamespace:127.0.0.1:9350 or /pluginfolder:C:\Agent\Plugins). A later switch of the same
 * name wins, so the /pluginfolder: that Program appends replaces one from the config file.
 */
namespace BriroNia.Dynamics.BusinessCentral.Agent.RequestDispatcher;

public sealed record CommandLineArguments(string RelayNamespace, string HybridConnectionName, string KeyName, string SharedAccessKey, string PluginFolder);

public static class CommandLineParser
{
    public static CommandLineArguments Parse(string[] args, string baseDirectory)
    {
        var switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var argument in args)
        {
            var separator = argument.IndexOf(':');
            if (argument.StartsWith('/') && separator > 1)
                switches[argument[1..separator]] = argument[(separator + 1)..];
        }
        string Required(string name) => switches.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new ArgumentException("Agent-Argument /" + name + ": fehlt.", name);
        var pluginFolder = switches.TryGetValue("pluginfolder", out var folder) && !string.IsNullOrWhiteSpace(folder) ? folder : "Plugins";
        return new(Required("relaynamespace"), Required("hybridconnectionname"), Required("keyname"), Required("sharedaccesskey"),
            Path.GetFullPath(pluginFolder, baseDirectory));
    }
}
