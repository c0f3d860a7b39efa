/*
 * Prints PDFs by posting them to the print service on localhost port 7000. A PUT body is copied
 * into memory, size-capped and checked for the PDF signature. A GET downloads the blob of the
 * given file name into a bridge folder beside the assembly. Both paths end in the stream-based
 * PrintPdf, which returns a fixed success string or throws. After a successful print from storage,
 * the blob is removed, then the local copy.
 */
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using System;
using Azure;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Net.Http;


namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.Printer;

/// <summary>
/// A plugin to print a PDF file
/// </summary>
[AgentPlugin("printer/V1.0/print")]
public class PrintPlugin : IAgentPlugin
{
    private class BlobStorageSettings
    {
        public string ConnectionString { get; set; }
        public string ContainerName { get; set; }
    }

    /// <summary>
    /// Prints a PDF sent in the request body
    /// </summary>
    [PluginMethod("PUT")]
    public string PrintDocument(string PrinterName, Stream content)
    {
        if (string.IsNullOrWhiteSpace(PrinterName))
        {
            throw new ArgumentException("Druckername ist erforderlich.");
        }

        using var copiedPdf = new MemoryStream();
        var buffer = new byte[81920];
        int readBytes;
        while ((readBytes = content.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The limit is checked before each write, so exactly 32 MiB (33,554,432 bytes) is
            // accepted and one byte more throws; the stream's own Length is never consulted.
            if (copiedPdf.Length + readBytes > 32L * 1024 * 1024)
            {
                throw new ArgumentException("Druck-PDF darf maximal 32 MiB gross sein.");
            }
            copiedPdf.Write(buffer, 0, readBytes);
        }
        // GetBuffer exposes the backing array, which can be longer than the data, so the length
        // test must come first; only bytes 0 to 4 are compared.
        if (copiedPdf.Length < 5 || Encoding.ASCII.GetString(copiedPdf.GetBuffer(), 0, 5) != "%PDF-")
        {
            throw new PluginOperationException("invalid_pdf", "Der Druckauftrag enthaelt kein gueltiges PDF. Es wurde nichts an PrintIt uebergeben.", 400);
        }
        // Rewinding is needed because StreamContent sends from the current position, which is the
        // end after copying.
        copiedPdf.Position = 0;
        return PrintPdf(copiedPdf, PrinterName, null);
    }

    /// <summary>
    /// Prints a PDF stored in Azure Blob Storage
    /// </summary>
    [PluginMethod("GET")]
    public string PrintPdf(string FilePath, string PrinterName)
    {
        if (string.IsNullOrWhiteSpace(FilePath) || string.IsNullOrWhiteSpace(PrinterName))
        {
            throw new ArgumentException("PDF und Druckername sind erforderlich.");
        }
        // The download folder is AzureBlobStorage/bridge under the assembly's directory, and
        // CreateSubdirectory leaves an existing folder in place.
        var location = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var relativeDirPath = Path.Combine("AzureBlobStorage", "bridge");

        var dirInfo = new DirectoryInfo(location);
        dirInfo.CreateSubdirectory(relativeDirPath);

        var downloadDirectory = Path.Combine(location, relativeDirPath);
        // Only the file-name part of FilePath is kept, so "in/inv-7.pdf" becomes bridge/inv-7.pdf,
        // and DownloadPdf reuses that name as the blob name.
        var downloadedFile = Path.Combine(downloadDirectory, Path.GetFileName(FilePath));
        try
        {
            // GetResult rethrows the original exception rather than an AggregateException, which
            // lets the catch below recognise a storage failure.
            DownloadPdf(downloadedFile).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            if (exception is RequestFailedException storageFailure)
            {
                throw new PluginOperationException("print_storage_failed", "Der PDF-Druckspeicher meldet einen Fehler (HTTP " + storageFailure.Status + "). Dokument und Blob-Einrichtung pruefen.", 502, exception);
            }
            // Other failures, such as a missing settings file, propagate unchanged.
            throw;
        }

        if (File.Exists(downloadedFile))
        {
            string result = "unknown";
            using (FileStream downloadedPdf = File.OpenRead(downloadedFile))
            {
                result = PrintPdf(downloadedPdf, PrinterName, null);
            }
            // The stream overload returns exactly this text or throws, so cleanup follows every
            // print that gets here, and a failed print keeps both the blob and the local file.
            if (result == "Print job submitted successfully.")
            {
                try
                {
                    // A failed blob deletion is only logged by exception type, so the print still
                    // reports success.
                    DeletePrintedPdf(downloadedFile).GetAwaiter().GetResult();
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("Printed PDF cleanup failed: " + exception.GetType().Name);
                }
                // The local file is deleted only after the using block has closed its read handle.
                File.Delete(downloadedFile);
            }
            return result;
        }
        throw new FileNotFoundException("Das heruntergeladene Druck-PDF fehlt.", downloadedFile);
    }

    /// <summary>
    /// Download the file from Azure Blob Storage to a local file
    /// </summary>
    public static async Task DownloadPdf(string filePath)
    {
        var location = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Retrieve the fileName from the path
        string fileName = System.IO.Path.GetFileName(filePath);
        IConfigurationRoot config;

        // The settings file is read from one folder above the assembly directory.
        var basePath = System.IO.Directory.GetParent(location).FullName;
        var settingsFile = System.IO.Path.Combine(basePath, "PrinterPluginSettings.json");
        if (!File.Exists(settingsFile))
        {
            throw new FileNotFoundException("PrinterPlugin-Konfiguration fehlt: " + settingsFile, settingsFile);
        }
        config = new ConfigurationBuilder().SetBasePath(basePath).AddJsonFile("PrinterPluginSettings.json").Build();

        var connectionString = config.GetSection("BlobStorage:ConnectionString").Value;
        var containerName = config.GetSection("BlobStorage:ContainerName").Value;
        var blobServiceClient = new BlobServiceClient(connectionString);
        var containerClient = blobServiceClient.GetBlobContainerClient(containerName);
        // The blob is named by the local file name, so any folder part given by the caller never
        // reaches storage.
        var blobClient = containerClient.GetBlobClient(fileName);
        await DownloadBlobToFileAsync(blobClient, filePath);
    }

    private static async Task DeletePrintedPdf(string filePath)
    {
        // This builds its own configuration and client, so the settings file is read again for
        // each deletion, and the blob is chosen by the same file-name rule.
        var basePath = System.IO.Directory.GetParent(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName;
        var config = new ConfigurationBuilder().SetBasePath(basePath).AddJsonFile("PrinterPluginSettings.json").Build();
        var serviceClient = new BlobServiceClient(config["BlobStorage:ConnectionString"]);
        var containerClient = serviceClient.GetBlobContainerClient(config["BlobStorage:ContainerName"]);
        await containerClient.GetBlobClient(System.IO.Path.GetFileName(filePath)).DeleteIfExistsAsync();
    }

    /// <summary>
    /// Download the file from Azure Blob Storage to a local file
    /// </summary>
    public static async Task DownloadBlobToFileAsync(BlobClient blobClient, string localFilePath)
    {
        // Download the blob to the local file
        await blobClient.DownloadToAsync(localFilePath);
    }

    /// <summary>
    /// Deletes a blob from Azure Blob Storage
    /// </summary>
    public static async Task DeleteIfExistsAsync(BlobClient blobClient)
    {
        // Delete the blob
        await blobClient.DeleteIfExistsAsync();
    }

    /// <summary>
    /// Send a PDF file to PrintIt for printing.
    /// </summary>
    public string PrintPdf(Stream pdfStream, string printerPath, string pageRange)
    {
        using var client = new HttpClient();
        using var multipartContent = new MultipartFormDataContent();

        // The service receives the printer name in the printerPath field and the PDF as pdfFile
        // under a fixed file name.
        var printerPathContent = new StringContent(printerPath);
        var pdfFileContent = new StreamContent(pdfStream);

        multipartContent.Add(printerPathContent, "printerPath");
        multipartContent.Add(pdfFileContent, "pdfFile", "file.pdf");

        // Both callers in this class pass null, so they never send this field.
        if (!string.IsNullOrWhiteSpace(pageRange))
        {
            var pageRangeContent = new StringContent(pageRange);
            multipartContent.Add(pageRangeContent, "pageRange");
        }

        var printUrl = new Uri($"http://localhost:7000/print/from-pdf");
        var response = client.PostAsync(printUrl, multipartContent).Result;

        if (!response.IsSuccessStatusCode)
        {
            // The service's response body becomes the inner exception's message, while the outer
            // message carries only the numeric status.
            var details = response.Content.ReadAsStringAsync().Result;
            throw new PluginOperationException("print_service_rejected",
                "PrintIt hat den Druckauftrag abgewiesen (HTTP " + (int)response.StatusCode + "). Drucker, PrintIt und Agent-Fehlerlog pruefen.",
                502, new InvalidOperationException("PrintIt response: " + details));

        }

        // Handle success response
        return "Print job submitted successfully.";
    }
}
