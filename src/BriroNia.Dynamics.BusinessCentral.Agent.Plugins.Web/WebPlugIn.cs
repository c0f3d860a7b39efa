/*
 * Saves the resource at a URL into a WebDownload folder beside the running assembly and returns
 * its full path, with the public method blocking on an async helper that streams the response to
 * disk.
 */
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.Web
{
    [AgentPlugin("web/V1.0/http")]
    public class WebPlugIn : IAgentPlugin
    {
        [PluginMethod("GET")]
        public string Download(string Uri)
        {
            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var directoryName = "WebDownload";
            var dirInfo = new DirectoryInfo(location);
            // The folder must exist before the FileStream opens, and one that already exists is
            // not an error.
            dirInfo.CreateSubdirectory(directoryName);
            // The name comes from the URL's path alone, so a query string is left out and a path
            // ending in a slash stores index.html.
            var fileName = Path.GetFileName(new System.Uri(Uri).AbsolutePath);
            string filePath = Path.Combine(Path.Combine(location, directoryName), fileName == "" ? "index.html" : fileName);

            var downloadResult = WebDownloadFileAsync(Uri, filePath);
            // Waiting means the path is returned only after the file is fully written.
            downloadResult.Wait();
            if (downloadResult.Exception is not null)
            {
                throw downloadResult.Exception;
            }

            return filePath;
        }
        private static async Task WebDownloadFileAsync(string url, string localFilePath)
        {
            using HttpClient client = new HttpClient();

            var stream = await client.GetStreamAsync(url);
            // The file is opened only after the response arrives, and FileMode.Create overwrites
            // any earlier download with the same name, such as two URLs both ending in
            // /report.pdf.
            using var streamToWriteTo = new FileStream(localFilePath, FileMode.Create);
            await stream.CopyToAsync(streamToWriteTo);
        }
    }
}
