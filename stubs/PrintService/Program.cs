/*
 * STAND-IN for the PrintIt print service (a printer is a device): listens on localhost:7000 and
 * keeps each printed PDF as a job file of its printer in a spool folder.
 *   PrintServiceStandIn --printers "Printer A;Printer B" [--spool DIR] [--urls http://localhost:7000]
 * GET /printers/list answers the printer names; POST /print/from-pdf takes the multipart form
 * (printerPath, pdfFile, optional pageRange) and spools the PDF, or answers 4xx with a message.
 */
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:7000");
var printers = (builder.Configuration["printers"] ?? "Stand-in Printer").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var spool = Path.GetFullPath(builder.Configuration["spool"] ?? Path.Combine(Path.GetTempPath(), "printservice-spool"));
var app = builder.Build();

app.MapGet("/printers/list", () => Results.Json(printers));
app.MapPost("/print/from-pdf", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Results.BadRequest("Expected a multipart form.");
    var form = await request.ReadFormAsync();
    var printer = form["printerPath"].ToString();
    if (!printers.Contains(printer)) return Results.NotFound("Unknown printer: " + printer);
    if (form.Files.GetFile("pdfFile") is not { } file) return Results.BadRequest("The form holds no pdfFile.");
    using var pdf = new MemoryStream();
    await file.CopyToAsync(pdf);
    if (pdf.Length < 5 || !pdf.GetBuffer().AsSpan(0, 5).SequenceEqual("%PDF-"u8)) return Results.BadRequest("pdfFile is no PDF.");
    var job = Path.Combine(spool, string.Concat(printer.Split(Path.GetInvalidFileNameChars())), DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
    Directory.CreateDirectory(Path.GetDirectoryName(job)!);
    await File.WriteAllBytesAsync(job, pdf.ToArray());
    var pageRange = form["pageRange"].ToString();
    if (pageRange.Length > 0) await File.WriteAllTextAsync(Path.ChangeExtension(job, ".pageRange"), pageRange);
    Console.WriteLine("Spooled " + job);
    return Results.Ok();
});
app.Run();
