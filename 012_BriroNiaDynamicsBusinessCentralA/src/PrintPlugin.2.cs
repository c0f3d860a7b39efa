using System.Reflection;
using Azure.Storage.Blobs;
using Microsoft.Extensions.Configuration;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.Printer;
using Common;

/// <summary>
/// A plugin for sending a PDF document from blob storage to a printer through the local print service.
/// </summary>
[AgentPlugin("printer/V1.0/print")]
public class PrintPlugin : IAgentPlugin
{
    [PluginMethod("GET")]
       public string PrintPdf(string FilePath, string PrinterName)
    {
        
        // Downloads go under the folder holding this assembly, not the working directory.
        var CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        var blobFolder = Path.Combine("AzureBlobStorage","bridge");

        DirectoryInfo dir = new DirectoryInfo(CurrentDirectory);

        dir.CreateSubdirectory(blobFolder);

        



        // Only the file name of FilePath is kept; "a/b/doc.pdf" is saved as
        // AzureBlobStorage/bridge/doc.pdf.
        var downloadFilePath = Path.Combine(Path.Combine(CurrentDirectory,blobFolder),Path.GetFileName(FilePath));
        
        try
        {

            // Any download or settings failure is returned as the exception message.
            DownloadPdf(downloadFilePath).Wait();

        }catch (Exception ex)
        {
            return ex.Message;
        }

        
        if (File.Exists(downloadFilePath))
        {
            var result = "unknown";
            using (var pdfStream = File.OpenRead(downloadFilePath))
            {


                result = PrintPdf(pdfStream, PrinterName, null);

            }

            // This must match the text returned by the stream overload exactly. The blob was
            // already deleted, so a failed job leaves this file as the only copy.
            if (result == "Print job submitted successfully.")
            {
                File.Delete(downloadFilePath);
            }
            
            return result;
        }
        else
        {
            return "File not found: " + Directory.GetCurrentDirectory() + FilePath;
        }
    }

     private class BlobStorageSettings
    {
        public string ConnectionString { get; set; }
        public string ContainerName { get; set; }
    }

    /// <summary>
    /// The blob is deleted only after the download finishes, so a failed download keeps it in the
    /// container.
    /// </summary>
    public static async Task DownloadPdf(string FilePath)
    {
       string CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
       // Settings are read from PrinterPluginSettings.json in the parent of the assembly folder;
       // the file is required.
       string TopPath  = System.IO.Directory.GetParent(CurrentDirectory).ToString();

       var filename = Path.GetFileName(FilePath);


        // Fetch Azure storage account connection string and container name from a configuration setting
        
        var builder = new ConfigurationBuilder().SetBasePath(TopPath).AddJsonFile("PrinterPluginSettings.json");

        IConfigurationRoot configuration = builder.Build();

        string ConnectionString  = configuration.GetSection("BlobStorage:ConnectionString").Value;
        string ContainerName     = configuration.GetSection("BlobStorage:ContainerName").Value;

        
        // Create a BlobServiceClient
        var blobServiceClient = new BlobServiceClient(ConnectionString);

        // Select a container
        var containerClient = blobServiceClient.GetBlobContainerClient(ContainerName);

        // Select the blob
        var blobClient = containerClient.GetBlobClient(filename);

        // Download the blob to a local file
        await DownloadBlobToFileAsync(blobClient, FilePath);

        // Additioanlly Delete the blob
        await DeleteIfExistsAsync(blobClient);
        

    }
    public static async Task DownloadBlobToFileAsync(BlobClient blobClient, string localFilePath)
    {
        await blobClient.DownloadToAsync(localFilePath);
    }

        
        public static async Task DeleteIfExistsAsync(BlobClient blobClient)
        {
            await blobClient.DeleteIfExistsAsync();
        }






    public string PrintPdf(Stream pdfStream, string printerPath, string? pageRange)
    {
        using (var client = new HttpClient())
        {
            using (var form = new MultipartFormDataContent())
            {
                using (var printerContent = new StringContent(printerPath))
                using (var rangeContent = new StringContent(pageRange ?? string.Empty))
                using (var fileContent = new StreamContent(pdfStream))
                {
                    form.Add(printerContent, "printerPath");
                    form.Add(fileContent, "pdfFile", "file.pdf");
                    // A blank range is left out of the form entirely.
                    if (!string.IsNullOrWhiteSpace(pageRange))
                    {
                        form.Add(rangeContent, "pageRange");
                    }

                    var restUri = new Uri("http://localhost:7000/print/from-pdf");
                    var response = client.PostAsync(restUri, form).Result;
                    // On failure the service's response body is included in the returned text.
                    if (!response.IsSuccessStatusCode)
                    {
                        var responseFailure = response.Content.ReadAsStringAsync().Result;
                        return
                            $"Failed to send PDF for PrintService. StatusCode = {response.StatusCode}, Response = {responseFailure}";
                    }

                    return "Print job submitted successfully.";
                }
            }
        }
    }
}
