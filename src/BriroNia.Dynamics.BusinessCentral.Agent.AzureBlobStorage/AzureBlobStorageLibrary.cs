/*
 * Moves files between the local disk and an Azure Blob Storage container named in a JSON settings
 * file. Upload and the two download entry points block on private async helpers, and each helper
 * rebuilds the configuration and blob clients on every call. The blob name is always the bare file
 * name, so any directory in a given path only decides where the local file lives. A download
 * deletes the blob from the container once it is written locally, so each blob can be fetched
 * once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using System.IO;
using Azure.Storage.Blobs.Models;
using Azure.Core;

using Microsoft.Extensions.Configuration;

using Azure.Storage;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;

using Azure.Storage.Blobs.Specialized;
using System.Runtime.CompilerServices;
using Azure.Storage.Sas;


namespace BriroNia.Dynamics.BusinessCentral.Agent.AzureBlobStorage
{
    public class AzureBlobStorageLibrary
 {


        public void Upload(string fileName)
        {
            // Wait() blocks the calling thread, and any storage or configuration failure reaches
            // the caller wrapped in an AggregateException.
            UploadToBlobStorage(fileName).Wait();
        }


        private static async Task UploadToBlobStorage(string filePath)
        {
            var fileName = Path.GetFileName(filePath);

            // Settings come from the parent of the assembly's folder. An assembly in /app/bin
            // reads /app/AzureBlobStorageSettings.json, and the call throws if that file is
            // missing.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetParent(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)).ToString())
                .AddJsonFile("AzureBlobStorageSettings.json")
                .Build();

            var connectionString = configuration.GetSection("BlobStorage:ConnectionString").Value;
            var containerName = configuration.GetSection("BlobStorage:ContainerName").Value;

            var blobServiceClient = new BlobServiceClient(connectionString);
            var blobContainerClient = blobServiceClient.GetBlobContainerClient(containerName);
            

            // The blob is keyed by file name only, so uploading C:\a\x.csv and C:\b\x.csv both
            // target blob "x.csv".
            var blobClient = blobContainerClient.GetBlobClient(fileName);
            // This path overload does not overwrite, so an existing blob with the same name makes
            // the upload fail.
            await blobClient.UploadAsync(filePath);
        }

        /// <summary>
        /// Builds a read-only SAS link to a blob, signed with a shared account key and valid for
        /// five minutes from creation.
        /// </summary>
        private static string CreateSASUrl()
        {
            var containerClient = new BlobContainerClient("--connectionstring--", "--blob container--");
            containerClient.CreateIfNotExistsAsync();

            var blobClient = containerClient.GetBlobClient("--blob name--");

            BlobSasBuilder blobSasBuilder = new BlobSasBuilder()
            {
                BlobContainerName = "--blob container--",
                BlobName = "filename.xlsx",
                ExpiresOn = DateTime.UtcNow.AddMinutes(5)
            };

            blobSasBuilder.SetPermissions(BlobSasPermissions.Read);
            string sasToken = blobSasBuilder.ToSasQueryParameters(new StorageSharedKeyCredential("--accountname--", "--accountkey--")).ToString();
            // The SAS token is appended as the query string of the blob's absolute URI.
            string sasUrl = blobClient.Uri.AbsoluteUri + "?" + sasToken;

            return sasUrl;
        }


        public string Download(string fileName)
        {
            Console.WriteLine("Download: " + fileName);

            var workDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // For fileName "reports/a.xlsx" with the assembly in /app/bin, the file lands at
            // /app/bin/AzureBlobStorage/bridge/a.xlsx.
            var relativeBlobDir = Path.Combine("AzureBlobStorage", "bridge");

            Console.WriteLine("workDir: " + workDir);
            Console.WriteLine("relativeBlobDir: " + relativeBlobDir);

            var workDirInfo = new DirectoryInfo(workDir);
            // CreateSubdirectory makes the nested folders if they are absent and does nothing if
            // they already exist, so repeated calls are harmless.
            workDirInfo.CreateSubdirectory(relativeBlobDir);

            var blobDir = Path.Combine(workDir, relativeBlobDir);

            var fileNameOnly = Path.GetFileName(fileName);
            var localFilePath = Path.Combine(blobDir, fileNameOnly);

            DownloadFromBlobStorage(localFilePath).Wait();
            // This check runs only when the download raised no exception, because a failure inside
            // Wait() throws before reaching it.
            if (File.Exists(localFilePath))
            {
                Console.WriteLine("Downloaded: " + localFilePath);
            }
            else { 
                Console.WriteLine("ERROR downloading '" + fileName + "' to '" + blobDir + "'");
            }

            // The local path is returned even when the file was not written, so callers must check
            // that it exists.
            return localFilePath;
        }

        /// <summary>
        /// Unlike Download, this writes to exactly the given path and creates no folders, so the
        /// target directory must already exist.
        /// </summary>
        public void DownloadTo(string localFilePath)
        {
            Console.WriteLine("DownloadTo: " + localFilePath);

            var fileNameOnly = Path.GetFileName(localFilePath);
            
            DownloadFromBlobStorage(localFilePath).Wait();
            if (File.Exists(localFilePath))
            {
                Console.WriteLine("Downloaded: " + localFilePath);
            }
            else
            {
                Console.WriteLine("ERROR downloading '" + fileNameOnly + "' to '" + Path.GetFullPath(localFilePath) + "'");
            }

        }

        private static async Task DownloadFromBlobStorage(string filePath)
        {
            Console.WriteLine("Try download of: " + filePath);

            var fileName = Path.GetFileName(filePath);

            var configuration = new ConfigurationBuilder()
             .SetBasePath(Directory.GetParent(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)).ToString())
             .AddJsonFile("AzureBlobStorageSettings.json")
             .Build();

            var connectionString = configuration.GetSection("BlobStorage:ConnectionString").Value;
            var containerName = configuration.GetSection("BlobStorage:ContainerName").Value;
            // Only whether a connection string is set is logged, never its value.
            Console.WriteLine("Using connection: " + (string.IsNullOrEmpty(connectionString) ? "(none)" : "(configured)"));
            Console.WriteLine("Download '" + fileName + "' from container: " + containerName);


            var blobServiceClient = new BlobServiceClient(connectionString);
            var blobContainerClient = blobServiceClient.GetBlobContainerClient(containerName);

            var blobClient = blobContainerClient.GetBlobClient(fileName);


            await DownloadBlobToFileAsync(blobClient, filePath);
            // Deletion runs after a successful download. If the download throws, this step is
            // skipped and the blob stays in the container.
            await DeleteIfExistsAsync(blobClient);
        }
        


        static async Task DownloadBlobToFileAsync(BlobClient blobClient, string localFilePath)
        {
            await blobClient.DownloadToAsync(localFilePath);
        }


        static async Task DeleteIfExistsAsync(BlobClient blobClient)
        {
            await blobClient.DeleteIfExistsAsync();
        }
        

    }
}
