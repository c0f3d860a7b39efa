/*
 * Checks, copies and deletes single files, logging each request to the console and answering with
 * the JSON text "true" or "false". Exists passes on the result of File.Exists. Copy and Delete
 * turn any exception into false, so callers learn whether the call succeeded but not why it
 * failed.
 */
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using Newtonsoft.Json;
using System.Globalization;
using System.IO;
using System.Text;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.FileSystem
{
    [AgentPlugin("filesystem/V1.0/filehandling")]
    public class FileHandlingPlugin : IAgentPlugin
    {
        [PluginMethod("GET")]
        public string Exists(string path)
        {
            System.Console.WriteLine("Exists: " + path);
            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
            {
                // File.Exists returns false, rather than throwing, for directories, empty paths
                // and locations the process cannot read.
                var exists = File.Exists(path);
                System.Console.WriteLine("Exists: " + exists);
                JsonSerializer.Create().Serialize(sw, exists);
            }

            return sb.ToString();
        }

        [PluginMethod("GET")]
        public string Copy(string pathFrom, string pathTo)
        {
            System.Console.WriteLine("Copy: " + pathFrom + ", " + pathTo);
            var sb = new StringBuilder();

            try
            {
                // This overload does not overwrite, so an existing target file makes the copy
                // throw and the method return false.
                File.Copy(pathFrom, pathTo);
                using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
                {
                    JsonSerializer.Create().Serialize(sw, true);
                }
            }
            catch
            {
                using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
                {
                    JsonSerializer.Create().Serialize(sw, false);
                }
            }

            return sb.ToString();
        }        

        [PluginMethod("GET")]
        public string Delete(string path)
        {
            System.Console.WriteLine("Delete: " + path);
            var sb = new StringBuilder();
            try
            {
                // Deleting a file that does not exist throws nothing, so a missing file still
                // yields true. Errors such as a missing directory or denied access give false.
                File.Delete(path);
                using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
                {
                    JsonSerializer.Create().Serialize(sw, true);
                }
            }
            catch
            {
                using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
                {
                    JsonSerializer.Create().Serialize(sw, false);
                }
            }


            return sb.ToString();
        }
    }
}
