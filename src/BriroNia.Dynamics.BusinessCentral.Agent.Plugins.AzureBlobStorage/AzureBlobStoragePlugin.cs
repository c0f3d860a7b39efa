/*
 * Moves files between the local machine and an Azure Blob Storage container, exposing upload and
 * two download variants as GET plugin methods that block until the async work finishes. Every call
 * rebuilds its configuration and blob clients from AzureBlobStorageSettings.json, so settings
 * changes take effect on the next request. Blob names are always just the file-name part of a
 * path, and a downloaded blob is deleted from the container afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using Microsoft.Extensions.Configuration;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.FileSystem
{
   [AgentPlugin("azblobstorage/V1.0/bridge")]
   public class AzureBlobStoragePlugin : IAgentPlugin
   {
      [PluginMethod("GET")]
      public void Upload(string fileName)
      {
         Console.WriteLine($"Upload('{fileName}')");
         // Wait blocks the calling thread, and any failure from the upload surfaces wrapped in an
         // AggregateException.
         UploadToBlobStorage(fileName).Wait();
      }

      /// <summary>
      /// Returns without doing anything on a null or empty path or a missing file. The blob name
      /// drops the folder, so uploading C:\a\x.txt and then D:\b\x.txt leaves one blob x.txt
      /// holding the second file.
      /// </summary>
      private async static Task UploadToBlobStorage(string filePath)
      {
         // check if file path is null or empty
         if (string.IsNullOrEmpty(filePath))
         {
            // do nothing
            return;
         }

         // check if file exists
         if (!File.Exists(filePath))
         {
            // do nothing
            return;
         }

         // get filename of file path
         string fileName = Path.GetFileName(filePath);

         // The settings file is looked up one folder above the assembly's own folder. For an
         // assembly in C:\Agent\Plugins\Blob, it reads
         // C:\Agent\Plugins\AzureBlobStorageSettings.json, and AddJsonFile throws if that file is
         // absent.
         var config = new ConfigurationBuilder()
             .SetBasePath(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).ToString())
             .AddJsonFile($"AzureBlobStorageSettings.json").Build();

         // read connection string from JSON
         string connectionString = config.GetSection("BlobStorage:ConnectionString").Value;

         // read container name from JSON
         string containerName = config.GetSection("BlobStorage:ContainerName").Value;

         // create blob service client
         BlobServiceClient blobServiceClient = new BlobServiceClient(connectionString);

         // Create a client that we can use to manage blob containers
         BlobContainerClient containerClient = blobServiceClient.GetBlobContainerClient(containerName);

         // Create a client that represents our destination blob  
         BlobClient destinationBlobClient = containerClient.GetBlobClient(fileName);

         // Upload the local file, overwriting an existing blob
         await destinationBlobClient.UploadAsync(filePath, true);
      }

      [PluginMethod("GET")]
      public void Download(string fileName)
      {
         Console.WriteLine($"Download: {fileName}");

         string assemblyPath = Path.GetDirectoryName(
                   Assembly.GetExecutingAssembly().Location);
         string relativePath = Path.Combine("AzureBlobStorage", "bridge");

         DirectoryInfo di = new DirectoryInfo(assemblyPath);
         // Creates the AzureBlobStorage\bridge folders under the assembly folder when they are
         // missing and leaves them as they are when they already exist.
         di.CreateSubdirectory(relativePath);

         string saveToPath = Path.Combine(assemblyPath, relativePath);

         // Any folder in the requested name is dropped, so "in/report.pdf" is saved as
         // bridge\report.pdf and fetched as blob report.pdf.
         string localFilePath = Path.Combine(saveToPath, Path.GetFileName(fileName));

         DownloadFromBlobStorage(localFilePath).Wait();

         // Checks whether the local file exists after the download and logs success or an error
         // accordingly.
         if (File.Exists(localFilePath))
         {
            Console.WriteLine($"Downloaded: {localFilePath}");
         }
         else
         {
            Console.WriteLine($"ERROR downloading '{fileName}' to '{saveToPath}'");
         }
      }

      [PluginMethod("GET")]
      public void DownloadTo(string localFilePath)
      {
         Console.WriteLine($"DownloadTo: {localFilePath}");

         // Used only in the error message. DownloadFromBlobStorage derives the same name itself to
         // choose the blob.
         string fileName = Path.GetFileName(localFilePath);

         DownloadFromBlobStorage(localFilePath).Wait();

         if (File.Exists(localFilePath))
         {
            Console.WriteLine($"Downloaded: {localFilePath}");
         }
         else
         {
            Console.WriteLine($"ERROR downloading '{fileName}' to '{Path.GetFullPath(localFilePath)}'");
         }
      }

      /// <summary>
      /// The blob is chosen by the local path's file name, so DownloadTo("C:\\out\\data.csv")
      /// fetches blob data.csv into that exact path.
      /// </summary>
      private async static Task DownloadFromBlobStorage(string filePath)
      {
         string fileName = Path.GetFileName(filePath);

         var config = new ConfigurationBuilder()
             .SetBasePath(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).ToString())
             .AddJsonFile($"AzureBlobStorageSettings.json").Build();

         // read connection string from JSON
         string connectionString = config.GetSection("BlobStorage:ConnectionString").Value;

         // read container name from JSON
         string containerName = config.GetSection("BlobStorage:ContainerName").Value;

         // create blob service client
         BlobServiceClient blobServiceClient = new BlobServiceClient(connectionString);

         // create container client
         BlobContainerClient containerClient = blobServiceClient.GetBlobContainerClient(containerName);

         // create blob client
         BlobClient destinationBlobClient = containerClient.GetBlobClient(fileName);

         await DownloadBlobToFileAsync(destinationBlobClient, filePath);

         // Runs only after the download completed without throwing, so the blob is removed from
         // the container once a local copy has been written.
         await DeleteIfExistsAsync(destinationBlobClient);
      }

      private async static Task DownloadBlobToFileAsync(BlobClient blobClient, string localFilePath)
      {
         await blobClient.DownloadToAsync(localFilePath);
      }
      private async static Task DeleteIfExistsAsync(BlobClient blobClient)
      {
         await blobClient.DeleteIfExistsAsync();
      }
   }
}
