/*
 * Validates or renders an electronic invoice that arrives as a raw stream, returning an
 * `InvoiceResult` serialized as JSON. `Process` acquires one of two worker slots and reads the
 * upload with a size cap. `ExtractInvoice` unwraps PDF or ZIP containers to a single UBL or CII
 * XML, and `Stylesheet` classifies its root element. The XML is written into a private temp
 * workspace, and Java is run on the KoSIT validator jar (`RunJava`) to produce either a
 * conformance report or an HTML view. Failures are turned into a small HTML diagnostic by
 * `Diagnostic`, and the workspace is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Tokens;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.EInvoice;

public sealed record InvoiceResult(string Status, string Scope, string Html, string Message);

[AgentPlugin("einvoice/V1.0")]
public sealed class EInvoice : IAgentPlugin
{
    /// <summary>
    /// Byte ceiling of 33,554,432, applied to the upload, to each PDF or ZIP member, to the XML
    /// character count and to the HTML result file.
    /// </summary>
    public const int MaximumBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Process-wide gate allowing at most two invoices in flight across all instances; callers
    /// beyond that are refused rather than queued.
    /// </summary>
    private static readonly SemaphoreSlim Workers = new(2);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string componentDirectory;

    /// <summary>
    /// Component root comes from BCAGENT_EINVOICE_HOME, or else from bcagent/einvoice under local
    /// application data.
    /// </summary>
    public EInvoice() : this(
        Environment.GetEnvironmentVariable("BCAGENT_EINVOICE_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "bcagent", "einvoice"))
    {
    }

    /// <summary>
    /// GetFullPath anchors a relative path to the current directory at construction time, so later
    /// directory changes do not move the components.
    /// </summary>
    public EInvoice(string componentDirectory) => this.componentDirectory = Path.GetFullPath(componentDirectory);

    [PluginMethod("PUT")]
    public string Validate(string filename, Stream content) => JsonSerializer.Serialize(Process(filename, content, false), JsonOptions);

    [PluginMethod("PUT")]
    public string Visualize(string filename, Stream content) => JsonSerializer.Serialize(Process(filename, content, true), JsonOptions);

    public InvoiceResult Process(string filename, Stream content, bool visualize)
    {
        // Wait(0) never blocks. Returning before the try block matters, because the finally block
        // releases a slot and must only run when one was taken.
        if (!Workers.Wait(0))
        {
            return Diagnostic("busy", "Der Agent verarbeitet bereits zwei Rechnungen. Bitte erneut versuchen.");
        }

        // A fresh GUID-named directory per request keeps concurrent workers from overwriting each
        // other's invoice.xml and reports.
        var workspace = Path.Combine(Path.GetTempPath(), "bcagent-einvoice", Guid.NewGuid().ToString("N"));
        try
        {
            // On Unix the workspace is created with owner-only permissions.
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(workspace);
            else Directory.CreateDirectory(workspace, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var bytes = ExtractInvoice(ReadBounded(content));
            // Parsing and classifying before any Java run means non-XML or non-invoice input fails
            // fast with XmlException or NotSupportedException.
            var script = Stylesheet(ReadXml(bytes));
            var xmlPath = Path.Combine(workspace, "invoice.xml");
            File.WriteAllBytes(xmlPath, bytes);
            var validator = Path.Combine(componentDirectory, "validator.jar");
            if (!File.Exists(validator)) throw new InvalidOperationException("KoSIT-Komponenten fehlen. Agent-Einrichtung ausfuehren.");

            // Visualization is two Saxon passes: the root-specific stylesheet maps the invoice to
            // an intermediate .xr document, then xrechnung-html.xsl renders that to German HTML.
            if (visualize)
            {
                var visualizationXml = Path.Combine(workspace, "invoice.xr");
                var htmlPath = Path.Combine(workspace, "invoice-visualization.html");
                RunJava(workspace, "-cp", validator, "net.sf.saxon.Transform", "-s:" + xmlPath,
                    "-xsl:" + Path.Combine(componentDirectory, "visualization", "xsl", script), "-o:" + visualizationXml);
                RunJava(workspace, "-cp", validator, "net.sf.saxon.Transform", "-s:" + visualizationXml,
                    "-xsl:" + Path.Combine(componentDirectory, "visualization", "xsl", "xrechnung-html.xsl"),
                    "-o:" + htmlPath, "lang=de");
                return new("visualized", "Rechnungsansicht, keine Konformitaetspruefung", ReadHtml(htmlPath), "Rechnungsansicht erzeugt.");
            }

            var configuration = Path.Combine(componentDirectory, "configuration");
            // The validator writes its report into the workspace. Exit code 0 means accepted, 1
            // means rejected, and any other code has already thrown inside RunJava.
            var exit = RunJava(workspace, "-jar", validator, "--scenarios", Path.Combine(configuration, "scenarios.xml"),
                "--repository", configuration, "--html", "--output-directory", workspace, xmlPath);
            if (exit != 0 && exit != 1) throw new InvalidOperationException("KoSIT konnte die Pruefung nicht ausfuehren.");
            // The report file is expected next to the input, named after invoice.xml.
            var html = ReadHtml(Path.Combine(workspace, "invoice-report.html"));
            return new(exit == 0 ? "accepted" : "rejected", "KoSIT XRechnung / EN16931; keine PDF/A- oder vollstaendige Factur-X-/Peppol-Pruefung",
                html, exit == 0 ? "Rechnung akzeptiert." : "Rechnung abgelehnt oder kein passendes Pruefszenario.");
        }
        catch (NotSupportedException exception)
        {
            return Diagnostic("notApplicable", exception.Message);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or XmlException or InvalidOperationException or ArgumentException or TimeoutException)
        {
            return Diagnostic("error", exception.Message);
        }
        finally
        {
            try
            {
                // Recursive delete removes the XML, the intermediate .xr file and any reports.
                if (Directory.Exists(workspace)) Directory.Delete(workspace, true);
            }
            catch (IOException)
            {
                // Cleanup of a request temp directory is best effort.
            }
            Workers.Release();
        }
    }

    /// <summary>
    /// Recognizes the container by its leading bytes. A PDF starts with %PDF- and a ZIP with a
    /// local file header; anything else is returned unchanged and left for the XML parser to accept
    /// or reject.
    /// </summary>
    public static byte[] ExtractInvoice(byte[] input)
    {
        if (input.Length > MaximumBytes) throw new InvalidDataException("Datei ueberschreitet 32 MiB.");
        if (input.AsSpan().StartsWith("%PDF-"u8))
        {
            var candidates = new List<byte[]>();
            // Holds SHA-256 hex digests so the same XML found both in the embedded-file list and
            // in the catalog /AF array counts once.
            var seen = new HashSet<string>();
            using var pdf = PdfDocument.Open(input);
            // Keeps a candidate only if it parses as UBL or CII and its content hash is new.
            void AddCandidate(byte[] candidate)
            {
                if (candidate.Length > MaximumBytes) throw new InvalidDataException("PDF-Anhang ueberschreitet 32 MiB.");
                if (IsInvoice(candidate) && seen.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(candidate))))
                    candidates.Add(candidate);
            }
            // Follows one level of indirect reference to the object it names; direct tokens pass
            // through.
            IToken Resolve(IToken token) => token is IndirectReferenceToken reference
                ? pdf.Structure.GetObject(reference.Data).Data : token;

            if (pdf.Advanced.TryGetEmbeddedFiles(out var embedded))
                foreach (var attachment in embedded)
                {
                    var bytes = attachment.Memory;
                    if (bytes.Length > MaximumBytes) throw new InvalidDataException("PDF-Anhang ueberschreitet 32 MiB.");
                    AddCandidate(bytes.ToArray());
                }

            // Second source: the catalog's /AF array of file specifications. Each entry's /EF
            // dictionary supplies the stream under /UF, or under /F when /UF is absent.
            if (pdf.Structure.Catalog.CatalogDictionary.Data.TryGetValue(NameToken.Create("AF"), out var attached)
                && Resolve(attached) is ArrayToken associatedFiles)
                foreach (var item in associatedFiles.Data)
                    if (Resolve(item) is DictionaryToken fileSpec
                        && fileSpec.Data.TryGetValue(NameToken.Ef, out var entryValue)
                        && Resolve(entryValue) is DictionaryToken embeddedFile
                        && (embeddedFile.Data.TryGetValue(NameToken.Create("UF"), out var fileValue)
                            || embeddedFile.Data.TryGetValue(NameToken.F, out fileValue))
                        && Resolve(fileValue) is StreamToken stream)
                    {
                        // The stream is decoded through its filters before being tested as XML.
                        var encoded = stream.Decode(pdf.Structure.FilterProvider, pdf.Structure.TokenScanner);
                        AddCandidate(encoded.ToArray());
                    }
            // Zero or several distinct invoices are both refused; the message reports the count
            // found.
            if (candidates.Count != 1)
                throw new NotSupportedException($"PDF enthaelt {candidates.Count} erkennbare Rechnungs-XML-Anhaenge. Genau eine UBL-/CII-Rechnungs-XML ist erforderlich. Kein Nachweis der PDF/A- oder ZUGFeRD-Konformitaet.");
            return candidates[0];
        }

        if (input.AsSpan().StartsWith("PK\x03\x04"u8))
        {
            using var archive = new ZipArchive(new MemoryStream(input), ZipArchiveMode.Read);
            var candidates = new List<byte[]>();
            // Only entries whose path ends in .xml, compared case-insensitively, are inspected;
            // other members are ignored.
            foreach (var entry in archive.Entries.Where(entry => entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                // The declared entry length is checked first, and ReadBounded enforces the cap
                // again on the actual decompressed bytes.
                if (entry.Length > MaximumBytes) throw new InvalidDataException("ZIP-Eintrag ueberschreitet 32 MiB.");
                using var entryStream = entry.Open();
                var bytes = ReadBounded(entryStream);
                if (IsInvoice(bytes)) candidates.Add(bytes);
            }
            if (candidates.Count != 1) throw new NotSupportedException("ZIP muss genau eine erkennbare Rechnungs-XML enthalten.");
            return candidates[0];
        }
        return input;
    }

    /// <summary>
    /// Used as a filter: parse failures and unknown root elements yield false rather than aborting
    /// the scan of the remaining candidates.
    /// </summary>
    private static bool IsInvoice(byte[] input)
    {
        try { Stylesheet(ReadXml(input)); return true; }
        catch (Exception exception) when (exception is XmlException or NotSupportedException) { return false; }
    }

    private static XDocument ReadXml(byte[] input)
    {
        using var stream = new MemoryStream(input);
        // DTDs are prohibited and no resolver is set, so no external entities are fetched.
        // MaxCharactersInDocument bounds the parsed size.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Matches the root's expanded name in the form {namespace}local. UBL Invoice, UBL CreditNote
    /// and CII each choose their own stylesheet, and any other root throws.
    /// </summary>
    private static string Stylesheet(XDocument document) => document.Root?.Name.ToString() switch
    {
        "{urn:oasis:names:specification:ubl:schema:xsd:Invoice-2}Invoice" => "ubl-invoice-xr.xsl",
        "{urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2}CreditNote" => "ubl-creditnote-xr.xsl",
        "{urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100}CrossIndustryInvoice" => "cii-xr.xsl",
        _ => throw new NotSupportedException("Datei ist keine UBL- oder CII-Rechnungs-XML.")
    };

    private static byte[] ReadBounded(Stream content)
    {
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int count;
        while ((count = content.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The check runs before each write. After 409 full 81,920-byte reads the output holds
            // 33,505,280 bytes, and one more full read would reach 33,587,200, so it throws.
            if (output.Length + count > MaximumBytes) throw new InvalidDataException("Datei ueberschreitet 32 MiB.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    private static string ReadHtml(string path)
    {
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("HTML-Ergebnis ueberschreitet 32 MiB.");
        return File.ReadAllText(path);
    }

    private static int RunJava(string workspace, params string[] arguments)
    {
        // The Java executable can be overridden with BCAGENT_JAVA; otherwise it is resolved as
        // java from the PATH.
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("BCAGENT_JAVA") ?? "java")
        {
            WorkingDirectory = workspace,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // A 512 MB heap cap is placed ahead of the caller's arguments, so it is read as a JVM
        // option.
        startInfo.ArgumentList.Add("-Xmx512m");
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("Java konnte nicht gestartet werden.");
        // Both pipes are drained asynchronously while waiting, so a child that writes a lot of
        // output cannot block on a full pipe and stall until the timeout.
        var output = process.StandardOutput.ReadToEndAsync();
        var diagnostics = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000))
        {
            // Kill(true) stops the entire process tree, and the second WaitForExit lets the
            // termination finish before the workspace is deleted.
            process.Kill(true);
            process.WaitForExit();
            throw new TimeoutException("KoSIT-Verarbeitung hat das Zeitlimit von 120 Sekunden ueberschritten.");
        }
        // Ensures the stream readers have completed after exit. Their text is discarded.
        Task.WaitAll(output, diagnostics);
        // Exit codes 0 and 1 are returned to the caller; every other code is treated as a failed
        // run.
        if (process.ExitCode is not 0 and not 1) throw new InvalidOperationException("Java-Verarbeitung fehlgeschlagen (Exitcode " + process.ExitCode + ").");
        return process.ExitCode;
    }

    /// <summary>
    /// The message is HTML-encoded before it is placed into the fixed diagnostic page, and it is
    /// also returned unencoded as the plain Message.
    /// </summary>
    private static InvoiceResult Diagnostic(string status, string message) => new(status, "Lokale Eingangspruefung, kein KoSIT-Konformitaetsbericht",
        "<!doctype html><html lang=de><meta charset=utf-8><title>E-Rechnungspruefung</title><h1>E-Rechnungspruefung</h1><p>" + WebUtility.HtmlEncode(message) + "</p><p>Es wurde keine erfolgreiche Konformitaetspruefung durchgefuehrt.</p></html>", message);
}
