/*
 * Exercises the agent's einvoice endpoints over HTTP. Call sends raw bytes with PUT to
 * einvoice/V1.0/{method} and parses the JSON reply, and each test reads its status and html
 * fields. Validate is tried on UBL and CII XML, on a ZIP, on PDFs with attached XML built by Pdf,
 * on input that is no invoice, and on an agent started without its validation components.
 * Visualize is tried on both XML syntaxes.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace BusinessCentralAgent.Tests;

[Collection("agent")]
public class EInvoiceTests(LocalAgentFixture local)
{
    /// <summary>
    /// Both sample invoices are read once per class from tests/data under the repository root, then
    /// reused as they are or edited with Replace inside a test.
    /// </summary>
    static readonly string Ubl = File.ReadAllText(Path.Combine(AgentProcess.Root, "tests", "data", "ubl-invoice.xml"));
    static readonly string Cii = File.ReadAllText(Path.Combine(AgentProcess.Root, "tests", "data", "cii-invoice.xml"));

    static JsonElement Call(HttpClient client, string method, byte[] body)
    {
        var response = client.PutAsync($"einvoice/V1.0/{method}?filename=invoice", new ByteArrayContent(body)).Result;
        // The HTTP status is not checked here; every test reads status and html from the JSON
        // body, so a reply that is not JSON fails in JsonDocument.Parse.
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
    }

    /// <summary>
    /// Validate always targets the collection's shared agent; only the test without components
    /// calls its own process through Call.
    /// </summary>
    JsonElement Validate(byte[] body) => Call(local.Client, "Validate", body);

    [Fact]
    public void ValidateAcceptsValidInvoicesAndRejectsABrokenRule()
    {
        var ubl = Validate(Encoding.UTF8.GetBytes(Ubl));
        Assert.Equal("accepted", ubl.GetProperty("status").GetString());
        // The html report lists the rules it checked, so an accepted invoice still names BR-02.
        Assert.Contains("BR-02", ubl.GetProperty("html").GetString());
        Assert.Equal("accepted", Validate(Encoding.UTF8.GetBytes(Cii)).GetProperty("status").GetString());

        // Removing the invoice's ID element makes the BR-02 row carry the failed class, and that
        // turns the overall status into rejected.
        var broken = Validate(Encoding.UTF8.GetBytes(Ubl.Replace("<cbc:ID>RE-2026-0815</cbc:ID>", "")));
        Assert.Equal("rejected", broken.GetProperty("status").GetString());
        Assert.Contains("<tr class=\"failed\"><td>BR-02</td>", broken.GetProperty("html").GetString());
    }

    [Fact]
    public void ValidateFindsTheInvoiceInAZipOrAPdf()
    {
        using var zip = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed. Disposing
        // the archive writes the ZIP's central directory, so ToArray must come after this block.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("invoice.xml").Open())) writer.Write(Cii);
            // The empty PDF entry sits beside the XML, and the test expects the XML to be chosen
            // and accepted.
            archive.CreateEntry("invoice.pdf").Open().Dispose();
        }
        var fromZip = Validate(zip.ToArray());
        Assert.Equal("accepted", fromZip.GetProperty("status").GetString());
        // The report names the detected syntax, here XRechnung CII for the XML taken from the ZIP.
        Assert.Contains("XRechnung CII", fromZip.GetProperty("html").GetString());

        // The first PDF attaches through the EmbeddedFiles name tree and the second through the
        // catalog's /AF array, so both lookup routes are covered. The second drops IssueDate so
        // that BR-03 fails, which shows that the attached XML was really validated.
        Assert.Equal("accepted", Validate(Pdf(Ubl, associatedFiles: false)).GetProperty("status").GetString());
        var fromAf = Validate(Pdf(Ubl.Replace("<cbc:IssueDate>2026-12-01</cbc:IssueDate>", ""), associatedFiles: true));
        Assert.Equal("rejected", fromAf.GetProperty("status").GetString());
        Assert.Contains("<tr class=\"failed\"><td>BR-03</td>", fromAf.GetProperty("html").GetString());
    }

    [Fact]
    public void ValidateAnswersNotApplicableForNoInvoiceAndErrorForACorruptZipOrWithoutComponents()
    {
        // An XML body in a foreign namespace and a PDF whose attachment is no invoice both answer
        // notApplicable, not error.
        Assert.Equal("notApplicable", Validate("<order xmlns=\"urn:example\"/>"u8.ToArray()).GetProperty("status").GetString());
        Assert.Equal("notApplicable", Validate(Pdf("<order/>", associatedFiles: false)).GetProperty("status").GetString());
        // The body starts with the ZIP local-file-header signature PK\x03\x04, but the rest is no
        // archive, and that answers error.
        Assert.Equal("error", Validate("PK\x03\x04 not a zip"u8.ToArray()).GetProperty("status").GetString());

        // A separate agent whose BCAGENT_EINVOICE_HOME names a fresh folder under the temp path
        // that is never created, so the validation components are absent and even a valid UBL
        // invoice gives error. The using disposes that process at the end of the test.
        using var agent = AgentProcess.Local(out var client, environment: new() { ["BCAGENT_EINVOICE_HOME"] = Path.Combine(Path.GetTempPath(), "no-einvoice-" + Guid.NewGuid().ToString("N")) });
        Assert.Equal("error", Call(client, "Validate", Encoding.UTF8.GetBytes(Ubl)).GetProperty("status").GetString());
    }

    [Fact]
    public void VisualizeRendersUblAndCiiAsHtml()
    {
        // Visualize answers with status visualized and puts the invoice number into the h1
        // heading; for CII a line item name such as Toner must appear as well.
        var ubl = Call(local.Client, "Visualize", Encoding.UTF8.GetBytes(Ubl));
        Assert.Equal("visualized", ubl.GetProperty("status").GetString());
        Assert.Contains("<h1>Rechnung RE-2026-0815</h1>", ubl.GetProperty("html").GetString());
        var cii = Call(local.Client, "Visualize", Encoding.UTF8.GetBytes(Cii));
        Assert.Contains("<h1>Rechnung CII-4711</h1>", cii.GetProperty("html").GetString());
        Assert.Contains("Toner", cii.GetProperty("html").GetString());
    }

    /// <summary>A one-page PDF with the XML attached, through the EmbeddedFiles name tree or the catalog's /AF.</summary>
    static byte[] Pdf(string xml, bool associatedFiles)
    {
        var attached = Encoding.UTF8.GetBytes(xml);
        // The five strings become objects 1 to 5 in order, so the references 2 0 R to 5 0 R point
        // by position. Object 4 is the file specification and object 5 the embedded stream, whose
        // /Length is the UTF-8 byte count of the XML.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R " + (associatedFiles ? "/AF [4 0 R]" : "/Names << /EmbeddedFiles << /Names [(invoice.xml) 4 0 R] >> >>") + " >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
            "<< /Type /Filespec /F (invoice.xml) /UF (invoice.xml) /EF << /F 5 0 R >> >>",
            $"<< /Type /EmbeddedFile /Length {attached.Length} >>\nstream\n",
        };
        using var pdf = new MemoryStream();
        // Latin1 writes one byte per char, so pdf.Position after each Write is an exact byte
        // offset for the xref table.
        void Write(string text) => pdf.Write(Encoding.Latin1.GetBytes(text));
        Write("%PDF-1.7\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each offset is recorded before that object's header; the first is 9, the length of
            // "%PDF-1.7\n".
            offsets.Add(pdf.Position);
            Write($"{i + 1} 0 obj\n{objects[i]}");
            // Only the last object is a stream: the XML bytes go right after "stream\n" and before
            // "\nendstream", matching the /Length declared above.
            if (i == 4) { pdf.Write(attached); Write("\nendstream"); }
            Write("\nendobj\n");
        }
        var xref = pdf.Position;
        // With five objects the table header reads 0 6. Entry 0 is the head of the free list with
        // generation 65535, and each object gets a 10-digit offset, so 9 becomes 0000000009 00000
        // n.
        Write($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(offset => $"{offset:D10} 00000 n \n")));
        // startxref holds the byte offset of the xref keyword, and /Root 1 0 R points to the
        // catalog.
        Write($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }
}
