/*
 * Reports the machine's drives as a JSON array of root names and gives the free space, in bytes,
 * that the current user can use on one drive.
 */
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using Newtonsoft.Json;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.FileSystem
{
    [AgentPlugin("filesystem/V1.0/driveinfo")]
    public class DriveInfoPlugIn : IAgentPlugin
    {
        [PluginMethod("GET")]
        public string GetDrives()
        {
            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
            {
                string[] driveNames = DriveInfo.GetDrives()
                                               .Select((d) => { return d.Name; })
                                               .ToArray();
                JsonSerializer.Create().Serialize(sw, driveNames);
            }

            return sb.ToString();
        }

        [PluginMethod("GET")]
        public long GetAvailableFreeSpace(string driveName)
        {
            // DriveInfo accepts a letter or a root such as "C" or "C:\". An invalid name throws
            // here, and a drive that is not ready throws when its free space is read.
            var driveInfo = new DriveInfo(driveName);
            return driveInfo.AvailableFreeSpace;
        }
    }
}
