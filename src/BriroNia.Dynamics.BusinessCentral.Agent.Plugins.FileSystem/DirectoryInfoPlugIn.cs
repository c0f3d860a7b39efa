/*
 * Lists a directory's contents and returns them as JSON text through three GET operations
 * registered under filesystem/V1.0/directoryinfo. Each operation builds a DirectoryInfo from the
 * caller's path and filters entries with the search pattern. It then projects each entry and
 * serializes the array into a StringBuilder through an invariant-culture StringWriter. No state is
 * shared between calls.
 */
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using Newtonsoft.Json;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.FileSystem
{
    [AgentPlugin("filesystem/V1.0/directoryinfo")]
    public class DirectoryInfoPlugIn : IAgentPlugin
    {
        [PluginMethod("GET")]
        public string GetFiles(string path, string searchPattern)
        {
            var dirInfo = new DirectoryInfo(path);

            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
            {
                // Only bare names are returned, without folders, as a JSON string array such as
                // ["a.txt","b.csv"]. A directory that does not exist makes the call throw rather
                // than return an empty array.
                JsonSerializer.Create().Serialize(sw, dirInfo.GetFiles(searchPattern)
                                                             .Select((d) => { return d.Name; })
                                                             .ToArray());
            }

            return sb.ToString();
        }
        [PluginMethod("GET")]
        public string GetDirectories(string path, string searchPattern)
        {
            var dirInfo = new DirectoryInfo(path);

            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
            {
                // The overload without SearchOption searches only the top level, so names from
                // deeper subdirectories never appear.
                JsonSerializer.Create().Serialize(sw, dirInfo.GetDirectories(searchPattern)
                                                             .Select((d) => { return d.Name; })
                                                             .ToArray());
            }

            return sb.ToString();
        }

        [PluginMethod("GET")]
        public string GetDirectoryItems(string path, string searchPattern)
        {
            var dirInfo = new DirectoryInfo(path);

            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
            {
                // Files and directories come back together. IsDirectory is read from the Directory
                // attribute flag, and CreationTime is in local time, written in Json.NET's default
                // ISO date format.
                JsonSerializer.Create().Serialize(sw, dirInfo.GetFileSystemInfos(searchPattern)
                                                             .Select((d) => { return new { Name = d.Name, FullName = d.FullName, IsDirectory = d.Attributes.HasFlag(FileAttributes.Directory), CreationTime = d.CreationTime }; })
                                                             .ToArray());
            }

            return sb.ToString();
        }
    }
}
