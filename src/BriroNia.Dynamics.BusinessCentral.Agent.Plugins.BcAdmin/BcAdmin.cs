using BriroNia.Dynamics.BusinessCentral.Agent.Common;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.BcAdmin;

[AgentPlugin(nameof(BcAdmin) + "/V1.0/app")]
public class BcAdmin : IAgentPlugin
{
    /// <summary>
    /// Publish AL app to Business Central container to be installed later
    /// </summary>
    /// <param name="AppPath">The path to the AL App</param>
    /// <param name="SkipVerification"> 1 to skip verification; 0 to include verification</param>
    [PluginMethod("GET")]
    public string Publish(string AppPath, int SkipVerification)
    {
        // Only exactly 1 skips verification; any other value, such as 2 or -1, keeps verification.
        if (SkipVerification == 1) { return "Publish, "+AppPath+", SkipVerification"; }

        return "Publish, " + AppPath;
    }

    /// <summary>
    /// Synchronizes the app schema with the Business Central SQL Server.
    /// </summary>
    /// <param name="AppPath">The path to the AL App</param>
    [PluginMethod("GET")]

    public string Sync(string AppPath) {
        return "Sync, " + AppPath;
    }

    /// <summary>
    /// Installs an app published earlier, returning only the command text.
    /// </summary>
    [PluginMethod("GET")]
    public string Install (string AppPath){
        // AppPath is appended unchecked, so a null path yields just "Install, ".
        return "Install, " + AppPath;   
    }
}
