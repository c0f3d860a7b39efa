/*
 * Runs the agent in one of two modes. With "--local", a loopback-only Kestrel host buffers each
 * GET, PUT or POST body and passes it to a local plugin handler, then returns the handler's JSON.
 * Without it, arguments come from a JSON config file or the command line, and the relay dispatcher
 * runs until it is cancelled. Both modes share one stop token, which is cancelled when the
 * stop-signal file appears. Both call Ready to write the readiness file once they are serving.
 * Unhandled failures are logged and set exit code 1, while cancellation exits quietly.
 */
using Microsoft.AspNetCore.Builder;
using BriroNia.Dynamics.BusinessCentral.Agent.RequestDispatcher;
using System.Text.Json;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Agent;

internal class Program
{
    static async Task Main(string[] args)
    {
        try
        {
            await Run(args);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            new ConsoleLogger().LogException(exception);
            Environment.ExitCode = 1;
        }
    }

    static async Task Run(string[] args)
    {
        using var stop = new CancellationTokenSource();
        var stopPath = Environment.GetEnvironmentVariable("BCAGENT_STOP_FILE");
        if (!string.IsNullOrEmpty(stopPath))
        {
            // The watcher runs in the background and cancels stop once AgentStopSignal.WaitAsync
            // returns; its own cancellation is swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await AgentStopSignal.WaitAsync(stopPath, stop.Token);
                    stop.Cancel();
                }
                catch (OperationCanceledException) { }
            });
        }

        if (args.Contains("--local"))
        {
            // The flag is removed, and the remaining arguments (for example --listen or --plugins)
            // are read as host configuration keys.
            var localBuilder = WebApplication.CreateBuilder(args.Where(argument => argument != "--local").ToArray());
            var url = localBuilder.Configuration["listen"] ?? "http://127.0.0.1:5187";
            if (!new Uri(url).IsLoopback)
            {
                throw new ArgumentException("Der lokale Testhost darf nur an Loopback gebunden werden.");
            }
            localBuilder.WebHost.UseUrls(url);
            // 32 MiB is 33,554,432 bytes; larger bodies are rejected by Kestrel before they reach
            // the handler.
            localBuilder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 32L * 1024L * 1024L);
            var local = localBuilder.Build();
            local.Lifetime.ApplicationStarted.Register(Ready);
            var pluginFolder = localBuilder.Configuration["plugins"] ?? Path.Combine(AppContext.BaseDirectory, "Plugins");
            var localLogger = new ConsoleLogger();
            var handler = BusinessCentralRequestDispatcher.CreateLocalHandler(pluginFolder, localLogger);
            local.MapGet("/health", () => TypedResults.Ok(new { status = "ready" }));
            // The literal /health route takes precedence over this catch-all, and path arrives
            // without its leading slash.
            local.MapMethods("/{**path}", new[] { "GET", "PUT", "POST" }, async (HttpContext context, string path) =>
            {
                try
                {
                    // The body is fully buffered and rewound, so the synchronous handler reads it
                    // from the start.
                    using var upload = new MemoryStream();
                    await context.Request.Body.CopyToAsync(upload, context.RequestAborted);
                    upload.Position = 0;
                    // A KeyNotFoundException from the handler becomes a 404.
                    return Results.Text(handler(path, context.Request.Method, context.Request.QueryString.Value ?? "", upload), "application/json");
                }
                catch (KeyNotFoundException) { return Results.NotFound(); }
                catch (Exception exception)
                {
                    // The logged exception carries the same errorId as the JSON response, so a
                    // client-reported failure can be matched to its log entry.
                    var failure = PluginFailure.Create(exception);
                    localLogger.LogException(new Exception("Plugin errorId=" + failure.ErrorId, exception));
                    return Results.Content(failure.ToJson(), "application/json", statusCode: failure.Status);
                }
            });
            await local.RunAsync(stop.Token);
            return;
        }
        Console.WriteLine("Business Central Agent");
        Console.WriteLine("Base Directory: " + AppContext.BaseDirectory);

        var configIndex = Array.IndexOf(args, "--config");
        // When "--config" is absent, the path falls back to defaultArgs.json beside the
        // executable.
        var configFile = configIndex >= 0 ? args[configIndex + 1] : Path.Combine(AppContext.BaseDirectory, "defaultArgs.json");
        // An existing config file replaces all command-line arguments, except a --plugins value.
        // For example, ["/a:1"] with --plugins D:\P becomes ["/a:1", "/pluginfolder:D:\P"].
        if (File.Exists(configFile))
        {
            var configured = JsonSerializer.Deserialize<string[]>(File.ReadAllText(configFile))
                ?? throw new ArgumentException("Agent-Konfiguration ist leer.");
            var pluginIndex = Array.IndexOf(args, "--plugins");
            args = pluginIndex >= 0 ? configured.Concat(new[] { "/pluginfolder:" + args[pluginIndex + 1] }).ToArray() : configured;
        }

        var parsed = CommandLineParser.Parse(args, AppContext.BaseDirectory);
        PreservePluginSettings(parsed.PluginFolder);
        // The linked source lets either Ctrl+C or the stop file cancel the dispatcher.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            Console.WriteLine("Shutdown requested (Ctrl+C)...");
            cts.Cancel();
            // Setting Cancel stops the process from terminating at once, so StartAsync can unwind
            // through the token.
            eventArgs.Cancel = true;
        };

        try
        {
            // Only cancellation caused by cts is swallowed here; any other
            // OperationCanceledException reaches Main, which also ends quietly.
            await BusinessCentralRequestDispatcher.StartAsync(
                parsed.RelayNamespace,
                parsed.HybridConnectionName,
                parsed.KeyName,
                parsed.SharedAccessKey,
                parsed.PluginFolder,
                new ConsoleLogger(),
                cts.Token,
                Ready);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
    }

    static void PreservePluginSettings(string pluginFolder)
    {
        var stopPath = Environment.GetEnvironmentVariable("BCAGENT_STOP_FILE");
        if (string.IsNullOrEmpty(stopPath)) return;
        // For X:\v1\signals\s1\stop, the session is s1, its parent must be named "signals", and
        // the version root becomes X:\v1.
        var session = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(stopPath))!);
        if (session.Parent?.Name != "signals") return;
        var versionRoot = session.Parent.Parent!.FullName;
        PluginSettings.Preserve(versionRoot, AppContext.BaseDirectory, Path.GetFullPath(pluginFolder));
    }

    internal static void Ready()
    {
        // The file is overwritten on each call, and nothing is written when the variable is unset
        // or empty.
        var path = Environment.GetEnvironmentVariable("BCAGENT_READY_FILE");
        if (!string.IsNullOrEmpty(path)) File.WriteAllText(path, "ready");
    }
}
