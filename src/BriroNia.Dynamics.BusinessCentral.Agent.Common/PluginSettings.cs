/*
 * Keeps *Settings.json files in a shared settings folder under root and copies them into the new
 * agent and plugin directories. A stored copy is never replaced, so the first source found for a
 * name wins. The active version named by current.json is searched before the new directories.
 */
using System.Text.Json;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Common;

public static class PluginSettings
{
    public static void Preserve(string root, string agentDirectory, string pluginDirectory)
    {
        var settings = Path.Combine(root, "settings");
        Directory.CreateDirectory(settings);
        var pointer = Path.Combine(root, "current.json");
        List<string> existing = [agentDirectory, pluginDirectory];
        if (File.Exists(pointer))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(pointer));
            var activeHash = document.RootElement.GetProperty("Sha256").GetString();
            // GetProperty throws if Sha256 is absent. The value must be exactly 64 hex digits
            // before it becomes a folder name under versions.
            if (activeHash?.Length != 64 || !activeHash.All(Uri.IsHexDigit))
                throw new InvalidDataException("Installationszeiger ungueltig.");
            var active = Path.Combine(root, "versions", activeHash);
            // After both inserts the search order is the active version, its Plugins folder, the
            // agent directory, then the plugin directory.
            existing.Insert(0, Path.Combine(active, "Plugins"));
            existing.Insert(0, active);
        }
        foreach (var source in existing.Where(Directory.Exists).SelectMany(directory => Directory.GetFiles(directory, "*Settings.json")))
        {
            var target = Path.Combine(settings, Path.GetFileName(source));
            if (!File.Exists(target))
                File.Copy(source, target, false);
        }
        // Every stored file overwrites the copy in both target directories, including files that
        // were stored before this run.
        foreach (var preserved in Directory.GetFiles(settings, "*Settings.json"))
        {
            File.Copy(preserved, Path.Combine(agentDirectory, Path.GetFileName(preserved)), true);
            File.Copy(preserved, Path.Combine(pluginDirectory, Path.GetFileName(preserved)), true);
        }
    }
}
