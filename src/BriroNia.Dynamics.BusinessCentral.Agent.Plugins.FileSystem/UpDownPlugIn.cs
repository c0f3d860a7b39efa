/*
 * Moves files between the local machine and one Azure Blob Storage container. The connection
 * string and container name are read from a JSON settings file in the process's current directory.
 * Upload stores a local file under its bare file name. Download and DownloadTo fetch the blob
 * named after the target's file name, write it to disk and then delete the blob, so each blob is
 * fetched once. The public methods block with Wait, so failures surface as AggregateException, and
 * they report results only on the console.
 */
using Azure.Storage.Blobs.Specialized;
using Azure.Storage.Blobs;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using BriroNia.Dynamics.BusinessCentral.Agent.Plugins.FileSystem;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using Azure.Storage.Blobs.Models;
using Azure.Storage;
using Azure.Storage.Sas;
using System.IO;
using System.Reflection;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.FileSystem
{
    [AgentPlugin("filesystem/V1.0/bridge")]
    public class UpDownPlugIn : IAgentPlugin
    {
        [PluginMethod("GET")]
        public void Upload(string fileName)
        {
            UploadToBlobStorage(fileName).Wait();
        }

        static async Task UploadToBlobStorage(string filePath)
        {
            // The blob name drops the folder, so C:\out\a.pdf is stored as a.pdf. This overload
            // does not overwrite, so it throws if a blob with that name already exists.
            string fileName = Path.GetFileName(filePath);
            // This is the parent of the assembly's folder. It is only printed; the configuration
            // below is resolved against the current directory instead.
            var directory = Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).ToString();
            System.Console.WriteLine($"{directory}");
            var builder = new ConfigurationBuilder()
       .SetBasePath(Directory.GetCurrentDirectory())
       .AddJsonFile("PrinterPluginSettings.json");
            var config = builder.Build();
            string connectionString = config.GetSection("BlobStorage:ConnectionString").Value;
            string containerName = config.GetSection("BlobStorage:ContainerName").Value;
            BlobServiceClient blobServiceClient = new BlobServiceClient(connectionString);
            BlobContainerClient containerClient = blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(fileName);


            await blobClient.UploadAsync(filePath);
        }

        private static string CreateSASUrl()
        {
            BlobContainerClient blobContainerClient = new BlobContainerClient("--connectionstring--", "--blob container--");
            blobContainerClient.CreateIfNotExistsAsync();



            BlobClient blobClient = blobContainerClient.GetBlobClient("--blob name--");

            // The token grants read access only and expires five minutes after it is built, in
            // UTC. The URL is the blob's address with the token appended as the query string.
            BlobSasBuilder sasBuilder = new BlobSasBuilder()
            {
                BlobContainerName = "--blob container--",
                BlobName = "filename.xlsx",
                ExpiresOn = System.DateTime.UtcNow.AddMinutes(5)
            };
            sasBuilder.SetPermissions(BlobSasPermissions.Read);

            string sasToken = sasBuilder.ToSasQueryParameters(new StorageSharedKeyCredential("--accountname--", "--accountkey--")).ToString();
            return blobClient.Uri.AbsoluteUri + "?" + sasToken;

        }

        [PluginMethod("GET")]
        public void Download(string fileName)
        {
            System.Console.WriteLine("Download: " + fileName);

            // Downloads land in AzureBlobStorage/bridge beneath the assembly's folder.
            // CreateSubdirectory creates both levels and leaves existing ones untouched.
            var curDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var saveDir = Path.Combine("AzureBlobStorage", "bridge");

            DirectoryInfo di = new DirectoryInfo(curDir);
            di.CreateSubdirectory(saveDir);

            var saveDirFull = Path.Combine(curDir, saveDir);
            // Only the file name of the argument is kept, so any folder part the caller passes has
            // no effect.
            var localSavePath = Path.Combine(saveDirFull, Path.GetFileName(fileName));

            DownloadFromBlobStorage(localSavePath).Wait();

            if (File.Exists(localSavePath))
            {
                System.Console.WriteLine("Downloaded: " + localSavePath);
            }
            else
            {
                System.Console.WriteLine("ERROR downloading '" + fileName + "' to '" + saveDirFull + "'");
            }
        }

        [PluginMethod("GET")]
        public void DownloadTo(string localFilePath)
        {
            System.Console.WriteLine("DownloadTo: " + localFilePath);

            // The full path is used for the write, but the blob is still looked up by the file
            // name alone.
            var saveFileName = Path.GetFileName(localFilePath);

            DownloadFromBlobStorage(localFilePath).Wait();

            if (File.Exists(localFilePath))
            {
                System.Console.WriteLine("Downloaded: " + localFilePath);
            }
            else
            {
                System.Console.WriteLine("ERROR downloading '" + saveFileName + "' to '" + Path.GetFullPath(localFilePath) + "'");
            }
        }

        private static async Task DownloadFromBlobStorage(string filePath)
        {
            string fileName = Path.GetFileName(filePath);


            var builder = new ConfigurationBuilder()
                  .SetBasePath(Directory.GetCurrentDirectory())
                  .AddJsonFile("PrinterPluginSettings.json");
            var config = builder.Build();
            string connectionString = config.GetSection("BlobStorage:ConnectionString").Value;
            string containerName = config.GetSection("BlobStorage:ContainerName").Value;

            BlobServiceClient blobServiceClient = new BlobServiceClient(connectionString);
            BlobContainerClient containerClient = blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(fileName);

            // The download is awaited first, so a failed download throws before the delete runs
            // and the blob stays in the container.
            await DownloadBlobToFileAsync(blobClient, filePath);
            await DeleteIfExistsAsync(blobClient);
        }

        private static async Task DownloadBlobToFileAsync(BlobClient blobClient, string localFilePath)
        {
            await blobClient.DownloadToAsync(localFilePath);
        }

        private static async Task DeleteIfExistsAsync(BlobClient blobClient)
        {
            // With DeleteSnapshotsOption.None, a blob that has snapshots cannot be deleted this
            // way. A blob that is already gone is not an error.
            await blobClient.DeleteIfExistsAsync(DeleteSnapshotsOption.None);
        }
    }
}
