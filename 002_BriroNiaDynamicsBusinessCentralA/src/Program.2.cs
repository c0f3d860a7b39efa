using System.Text.Json;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using BriroNia.Dynamics.BusinessCentral.Agent.RequestDispatcher;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Hosting;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Agent
{
    internal class Program
    {
        private static async Task Main(string[] args)
        {
            using var stop = new CancellationTokenSource();
            // Both modes share this source. If BCAGENT_STOP_FILE is set, the background task
            // cancels it once the stop signal completes.
            var stopPath = Environment.GetEnvironmentVariable("BCAGENT_STOP_FILE");
            if (!string.IsNullOrEmpty(stopPath))
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await AgentStopSignal.WaitAsync(stopPath, stop.Token);
                        stop.Cancel();
                    }
                    catch (OperationCanceledException) { }
                });

            if (args.Contains("--local"))
            {
                // Testmodus: Loopback-Host, Plugins direkt aus dem Plugins-Unterordner.
                var webApplicationBuilder = WebApplication.CreateBuilder(args.Where(argument => argument != "--local").ToArray());
                var listen = webApplicationBuilder.Configuration["listen"] ?? "http://127.0.0.1:5187";
                var bindAddress = new Uri(listen);
                // The host must be a loopback address such as 127.x, ::1 or localhost. Any other
                // host stops startup before the server is built.
                if (!bindAddress.IsLoopback)
                    throw new ArgumentException("Der lokale Testhost darf nur an Loopback gebunden werden.");
                webApplicationBuilder.WebHost.UseUrls(listen);
                // The limit is 32 MiB, which is 33,554,432 bytes. Kestrel rejects larger request
                // bodies before the handler runs.
                webApplicationBuilder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 32L * 1024 * 1024);
                var webApplication = webApplicationBuilder.Build();
                // Registered on ApplicationStarted, so the ready file appears only once Kestrel is
                // listening.
                webApplication.Lifetime.ApplicationStarted.Register(WriteReadyFile);
                var pluginFolder = webApplicationBuilder.Configuration["plugins"]
                    ?? Path.Combine(AppContext.BaseDirectory, "Plugins");
                var handler = BusinessCentralRequestDispatcher.CreateLocalHandler(pluginFolder, new ConsoleLogger());
                webApplication.MapGet("/health", () => TypedResults.Ok(new { status = "ready" }));
                webApplication.MapMethods("/{plugin}/{version}/{method}", ["GET", "PUT", "POST"],
                    async (HttpContext context, string plugin, string version, string method) =>
                    {
                        try
                        {
                            using var upload = new MemoryStream();
                            await context.Request.Body.CopyToAsync(upload, context.RequestAborted);
                            // The body is buffered in full and rewound, so the handler reads from
                            // position zero.
                            upload.Position = 0;
                            // For example, POST /Foo/1/Run?x=1 passes "Foo/1/Run", "POST" and
                            // "?x=1".
                            return Results.Text(handler(
                                $"{plugin}/{version}/{method}",
                                context.Request.Method,
                                context.Request.QueryString.Value ?? "",
                                upload), "application/json");
                        }
                        catch (KeyNotFoundException)
                        {
                            // A KeyNotFoundException becomes a 404. Any other failure returns a
                            // generic problem response without exception details.
                            return Results.NotFound();
                        }
                        catch (Exception)
                        {
                            return Results.Problem("Plugin-Verarbeitung fehlgeschlagen.");
                        }
                    });
                await webApplication.RunAsync(stop.Token);
                return;
            }

            Console.WriteLine("Business Central Agent");
            Console.WriteLine("Base Directory: " + AppContext.BaseDirectory);
            // Pfad per --config uebergeben, sonst liegt die Datei neben der EXE.
            var configIndex = Array.IndexOf(args, "--config");
            var configPath = configIndex >= 0 ? args[configIndex + 1] : Path.Combine(AppContext.BaseDirectory, "defaultArgs.json");
            if (File.Exists(configPath))
            {
                // If the file exists, its JSON string array replaces the command-line arguments.
                // Only --plugins carries over, appended as /pluginfolder:.
                var defaultArgs = JsonSerializer.Deserialize<string[]>(File.ReadAllText(configPath))
                    ?? throw new ArgumentException("Agent-Konfiguration ist leer.");
                var pluginsIndex = Array.IndexOf(args, "--plugins");
                args = pluginsIndex >= 0
                    ? [.. defaultArgs, "/pluginfolder:" + args[pluginsIndex + 1]]
                    : defaultArgs;
            }
            var commandLine = CommandLineParser.Parse(args, AppContext.BaseDirectory);
            // Linked, so that both Ctrl+C and the stop file end the relay run.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);

            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                Console.WriteLine("Shutdown requested (Ctrl+C)...");
                cts.Cancel();
                // Setting Cancel keeps the process alive, so StartAsync can wind down on the
                // token.
                eventArgs.Cancel = true;
            };

            try
            {
                await BusinessCentralRequestDispatcher.StartAsync(commandLine.RelayNamespace, commandLine.HybridConnectionName,
                commandLine.KeyName, commandLine.SharedAccessKey, commandLine.PluginFolder, new ConsoleLogger(), cts.Token, WriteReadyFile);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
        }

        // Bereitschaft per Ready-Datei signalisieren.
        internal static void WriteReadyFile()
        {
            // Without BCAGENT_READY_FILE nothing is written. An existing file is overwritten.
            var readyPath = Environment.GetEnvironmentVariable("BCAGENT_READY_FILE");
            if (!string.IsNullOrEmpty(readyPath))
                File.WriteAllText(readyPath, "ready");
        }
    }
}
