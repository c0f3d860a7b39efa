/*
 * Drives the agent's printer plugin against a separate print service process on port 7000. A class
 * fixture starts that process with two printers and a temporary spool folder, where each accepted
 * job appears as a PDF under a folder named after its printer. The tests list printers and their
 * properties, print a request body, and print a PDF taken from blob storage, counting spool files
 * before and after each call.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace BusinessCentralAgent.Tests;

/// <summary>The print-service stand-in on localhost:7000, as the printer plugins name it.</summary>
public sealed class PrintServiceFixture : IDisposable
{
    public string Spool { get; } = Directory.CreateTempSubdirectory("spool").FullName;
    readonly AgentProcess service;

    public PrintServiceFixture()
    {
        // The service executable is found by swapping the path segment src/BusinessCentralAgent in
        // the agent's output directory for stubs/PrintService.
        var directory = AgentProcess.AgentDirectory.Replace(Path.Combine("src", "BusinessCentralAgent"), Path.Combine("stubs", "PrintService"));
        service = new(Path.Combine(directory, "PrintServiceStandIn"), directory, ["--printers", "Office Printer;Label Printer", "--spool", Spool], signals: false);
        using var client = new HttpClient();
        // The printer list is polled up to 100 times, 100 ms apart. The exception filter stops
        // catching once tries reaches 100, so the 101st failure leaves the constructor and fails
        // the fixture.
        for (var tries = 0; ; tries++)
            try { client.GetStringAsync("http://localhost:7000/printers/list").Wait(); return; }
            catch when (tries < 100) { Thread.Sleep(100); }
    }

    public void Dispose() => service.Dispose();
}

[Collection("agent")]
public class PrinterTests(LocalAgentFixture local, PrintServiceFixture printService) : IClassFixture<PrintServiceFixture>
{
    /// <summary>
    /// A minimal byte sequence that starts with the PDF header and ends with %%EOF, which the
    /// plugin accepts as a PDF in these tests.
    /// </summary>
    static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n");

    /// <summary>
    /// A missing folder counts as zero jobs, so the before counts work even before anything was
    /// spooled for that printer.
    /// </summary>
    string[] Jobs(string printer) => Directory.Exists(Path.Combine(printService.Spool, printer)) ? Directory.GetFiles(Path.Combine(printService.Spool, printer), "*.pdf") : [];

    [Fact]
    public void PrinterNamesAndPropertiesAreListed()
    {
        Assert.Equal(["Office Printer", "Label Printer"], JsonSerializer.Deserialize<string[]>(local.Get("printer/V1.0/list/GetPrinterNames")));
        var properties = JsonDocument.Parse(local.Get("printer/V1.0/list/GetPrinterProperties?PrinterName=Label%20Printer")).RootElement.EnumerateArray()
            .ToDictionary(property => property.GetProperty("Name").GetString()!, property => property.GetProperty("Value").ToString());
        Assert.Equal("Label Printer", properties["Caption"]);
        Assert.Equal("Label Printer", properties["Name"]);
        // The property lookup matches the name case-sensitively: the lower-case name answers with
        // an empty body.
        Assert.Equal("", local.Get("printer/V1.0/list/GetPrinterProperties?PrinterName=label%20printer"));
    }

    [Fact]
    public void PrintDocumentSpoolsThePdfBody()
    {
        var before = Jobs("Office Printer").Length;
        var response = local.Client.PutAsync("printer/V1.0/print/PrintDocument?PrinterName=Office%20Printer", new ByteArrayContent(Pdf)).Result;
        Assert.Equal("Print job submitted successfully.", response.Content.ReadAsStringAsync().Result);
        Assert.Equal(before + 1, Jobs("Office Printer").Length);

        response = local.Client.PutAsync("printer/V1.0/print/PrintDocument?PrinterName=Office%20Printer", new StringContent("plain text")).Result;
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // A body with no PDF content is refused with 400 and invalid_pdf. An unknown printer's
        // refusal comes back as 502 with print_service_rejected.
        Assert.Contains("invalid_pdf", response.Content.ReadAsStringAsync().Result);

        response = local.Client.PutAsync("printer/V1.0/print/PrintDocument?PrinterName=Nowhere", new ByteArrayContent(Pdf)).Result;
        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        Assert.Contains("print_service_rejected", response.Content.ReadAsStringAsync().Result);
        // Neither refused request adds a job, so the count stays one above its starting value.
        Assert.Equal(before + 1, Jobs("Office Printer").Length);
    }

    [Fact]
    public void PrintPdfPrintsFromBlobStorageAndCleansUp()
    {
        var name = "print-" + Guid.NewGuid().ToString("N") + ".pdf";
        StorageTests.Container.GetBlobClient(name).Upload(new BinaryData(Pdf));
        var before = Jobs("Label Printer").Length;
        // PrintPdf is a GET with the file path in the query string, and it answers with the same
        // text as PrintDocument.
        Assert.Equal("Print job submitted successfully.", local.Get($"printer/V1.0/print/PrintPdf?FilePath=in/{name}&PrinterName=Label%20Printer"));
        Assert.Equal(before + 1, Jobs("Label Printer").Length);
        // The newest spool file by write time holds exactly the bytes of the uploaded PDF.
        Assert.Equal(Pdf, File.ReadAllBytes(Jobs("Label Printer").OrderBy(File.GetLastWriteTimeUtc).Last()));
        // After printing, both the blob and any copy in the bridge folder are gone.
        Assert.False(StorageTests.Container.GetBlobClient(name).Exists().Value);
        Assert.False(File.Exists(Path.Combine(StorageTests.Bridge, name)));

        // A path with no blob behind it answers 502 with print_storage_failed.
        var missing = local.Client.GetAsync("printer/V1.0/print/PrintPdf?FilePath=absent.pdf&PrinterName=Label%20Printer").Result;
        Assert.Equal(HttpStatusCode.BadGateway, missing.StatusCode);
        Assert.Contains("print_storage_failed", missing.Content.ReadAsStringAsync().Result);
    }
}
