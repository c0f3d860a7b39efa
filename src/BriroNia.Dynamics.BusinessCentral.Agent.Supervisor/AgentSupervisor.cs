/*
 * Runs a background service that keeps one agent child process running and swaps it for newer
 * signed releases fetched from an update URL. The host loads settings from JSON, registers the
 * supervisor, and stops when a stop file appears under the root. On each poll the supervisor
 * verifies the manifest signature and picks the package for this platform. It downloads the
 * archive, checks its hash and extracts it into a directory named by that hash. It then starts the
 * new version, waits for its ready file, and records it in current.json. A candidate that fails to
 * start is remembered by hash and the previous version is started again.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole();
// The path comes from the "settings" configuration key, such as a command-line argument, and
// otherwise falls back to supervisor.json beside the executable.
var settingsPath = builder.Configuration["settings"] ?? Path.Combine(AppContext.BaseDirectory, "supervisor.json");
var settings = JsonSerializer.Deserialize<SupervisorSettings>(File.ReadAllText(settingsPath))
    ?? throw new InvalidDataException("Supervisor-Konfiguration fehlt.");
builder.Services.AddSingleton(settings);
builder.Services.AddHostedService<AgentSupervisor>();
// Six minutes leaves room for the five-minute wait in StopChild during host shutdown.
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromMinutes(6));
if (OperatingSystem.IsWindows())
    builder.Services.AddWindowsService(o => o.ServiceName = "BusinessCentralAgentSupervisor");
Directory.CreateDirectory(settings.Root);
using var host = builder.Build();
using var stopMonitor = new CancellationTokenSource();
// Watches supervisor.stop in the background. Its cancellation after RunAsync returns ends the
// wait, and the resulting OperationCanceledException is swallowed.
_ = Task.Run(async () =>
{
    try
    {
        await AgentStopSignal.WaitAsync(Path.Combine(settings.Root, "supervisor.stop"), stopMonitor.Token);
        host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
    }
    catch (OperationCanceledException) { }
});
await host.RunAsync();
stopMonitor.Cancel();

public sealed record SupervisorSettings(
    string Root,
    string UpdateBaseUrl,
    string PublicKeyFile,
    string AgentConfiguration,
    string ComponentDirectory,
    bool AllowInsecureDevelopmentHttp = false,
    int PollSeconds = 300,
    string[]? AgentArguments = null,
    string? PluginSettingsDirectory = null);
public sealed record InstalledAgent(string Version, string Sha256, string Executable);

public sealed class AgentSupervisor(SupervisorSettings settings, ILogger<AgentSupervisor> logger) : BackgroundService
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and throws.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
    private Process? child;
    /// <summary>
    /// Set by every StartChecked call, so it always names the stop file of the most recently
    /// started process.
    /// </summary>
    private string stopPath = "";
    /// <summary>
    /// Kept in memory only, so a supervisor restart clears it.
    /// </summary>
    private string? blockedHash;
    private string Pointer => Path.Combine(settings.Root, "current.json");
    private static string Platform => OperatingSystem.IsWindows() ? "win-x64" : "linux-x64";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Directory.CreateDirectory(settings.Root);
        // Limits the root to the owning user, because it holds the version pointer, the binaries
        // and the signal files.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(settings.Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var baseUri = new Uri(settings.UpdateBaseUrl.TrimEnd('/') + "/");
        if (baseUri.Scheme != Uri.UriSchemeHttps && !(settings.AllowInsecureDevelopmentHttp && baseUri.Scheme == Uri.UriSchemeHttp))
            throw new InvalidDataException("Update-URL muss HTTPS verwenden. HTTP ist nur fuer explizite Entwicklung erlaubt.");
        if (settings.PollSeconds < 1) throw new InvalidDataException("PollSeconds muss positiv sein.");
        // With no pointer file, nothing is started until the first verified release has been
        // installed.
        InstalledAgent? current = File.Exists(Pointer)
            ? JsonSerializer.Deserialize<InstalledAgent>(await File.ReadAllTextAsync(Pointer, stoppingToken))
            : null;
        try
        {
            if (current is not null) child = await StartChecked(current, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var candidate = await DownloadCandidate(current, baseUri, stoppingToken);
                    if (candidate is not null)
                    {
                        logger.LogInformation("Geprueftes Agent-Update {Version} wird gestartet.", candidate.Version);
                        await StopChild();
                        try
                        {
                            // current.json is written only after the new process has signalled
                            // readiness. Writing a .tmp file and moving it over the old one
                            // replaces the pointer by rename instead of rewriting it in place.
                            child = await StartChecked(candidate, stoppingToken);
                            var temporary = Pointer + ".tmp";
                            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(candidate), stoppingToken);
                            File.Move(temporary, Pointer, true);
                            current = candidate;
                            logger.LogInformation("Agent-Version {Version} aktiviert.", current.Version);
                        }
                        catch
                        {
                            // DownloadCandidate skips a package with this hash, so a broken
                            // release is not retried on every poll.
                            blockedHash = candidate.Sha256;
                            await StopChild();
                            if (current is not null) child = await StartChecked(current, stoppingToken);
                            logger.LogError("Neue Agent-Version konnte nicht starten. Bisherige Version wiederhergestellt.");
                        }
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception error) { logger.LogWarning("Update nicht aktiviert: {Reason}.", error.GetType().Name); }
                // Without a child, a restart is attempted only if some version was activated. With
                // a child, a restart happens only after it has exited.
                if (child is null ? current is not null : child.HasExited)
                {
                    // A restart that fails leaves no child, and the next poll tries it again.
                    logger.LogWarning("Agent-Prozess beendet; die zuletzt aktivierte Version wird neu gestartet.");
                    child?.Dispose(); child = null;
                    try { if (current is not null) child = await StartChecked(current, stoppingToken); }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                    catch (Exception error) { logger.LogWarning("Agent-Neustart fehlgeschlagen: {Reason}.", error.GetType().Name); }
                }
                // Waiting on the child's exit as well means a crash wakes the loop before
                // PollSeconds have passed. That next pass still checks for updates before it
                // restarts the agent.
                var delay = Task.Delay(TimeSpan.FromSeconds(settings.PollSeconds), stoppingToken);
                if (child is null) await delay;
                else await Task.WhenAny(delay, child.WaitForExitAsync(stoppingToken));
            }
        }
        finally
        {
            // Runs on cancellation and on any escaping exception, so the child is asked to stop
            // whenever ExecuteAsync ends.
            await StopChild();
            http.Dispose();
        }
    }

    private async Task<InstalledAgent?> DownloadCandidate(InstalledAgent? current, Uri baseUri, CancellationToken token)
    {
        // The manifest is capped at 64 KiB and the signature at 4 KiB before either is parsed.
        var manifest = await DownloadBytes(new(baseUri, "version.json"), 65536, token);
        var signature = Encoding.UTF8.GetString(await DownloadBytes(new(baseUri, "version.json.sig"), 4096, token));
        // The public key file is read again on every poll.
        var release = ReleaseProtocol.Verify(manifest, signature, await File.ReadAllTextAsync(settings.PublicKeyFile, token));
        // With no current version, any verified release is accepted. Otherwise only a strictly
        // newer version continues.
        if (current is not null && !ReleaseProtocol.IsNewer(release.Version, current.Version)) return null;
        if (!release.Packages.TryGetValue(Platform, out var package))
            throw new InvalidDataException("Release hat kein passendes Plattformpaket.");
        if (package.Sha256 == blockedHash) return null;
        var versions = Path.Combine(settings.Root, "versions");
        Directory.CreateDirectory(versions);
        // A directory that already exists for this hash is reused without downloading.
        var destination = Path.Combine(versions, package.Sha256.ToLowerInvariant());
        if (!Directory.Exists(destination))
        {
            // A unique staging name keeps leftovers from an earlier attempt from colliding. The
            // final Directory.Move publishes only a fully extracted and checked release.
            var staging = destination + ".staging-" + Guid.NewGuid().ToString("N");
            var zip = staging + ".zip";
            try
            {
                using (var response = await http.GetAsync(new Uri(baseUri, package.Archive), HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    await using var output = File.Create(zip);
                    await using var input = await response.Content.ReadAsStreamAsync(token);
                    var buffer = new byte[81_920]; int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        // The limit is checked before each chunk is written, so the file never
                        // grows past the maximum.
                        if (output.Length + read > ReleaseProtocol.MaximumArchiveBytes) throw new InvalidDataException("Update-Paket zu gross.");
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                    }
                }
                // The archive hash is checked before anything is extracted.
                ReleaseProtocol.VerifyArchive(zip, package.Sha256);
                ReleaseProtocol.Extract(zip, staging);
                if (!File.Exists(Path.Combine(staging, package.Executable))) throw new InvalidDataException("Agent-Programm fehlt im Release.");
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(staging, package.Executable), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Directory.Move(staging, destination);
            }
            finally
            {
                // After a successful move the staging directory no longer exists, so only failed
                // attempts are cleaned up here.
                if (File.Exists(zip)) File.Delete(zip);
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }
        return new InstalledAgent(release.Version, package.Sha256.ToLowerInvariant(), package.Executable);
    }

    /// <summary>
    /// Reads the body into memory up to maximum bytes. With maximum 4096, a 4097-byte body throws
    /// on the chunk that crosses the limit.
    /// </summary>
    private async Task<byte[]> DownloadBytes(Uri uri, int maximum, CancellationToken token)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        byte[] buffer = new byte[8192]; int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            if (output.Length + read > maximum) throw new InvalidDataException("Update-Metadaten zu gross.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private async Task<Process> StartChecked(InstalledAgent installed, CancellationToken token)
    {
        // Values from current.json are used to build paths. The hash must therefore be exactly 64
        // hex characters and the executable must be the fixed platform name.
        if (installed.Sha256.Length != 64 || !installed.Sha256.All(Uri.IsHexDigit)
            || installed.Executable != (OperatingSystem.IsWindows() ? "BusinessCentralAgent.exe" : "BusinessCentralAgent"))
            throw new InvalidDataException("Installationszeiger ungueltig.");
        var directory = Path.Combine(settings.Root, "versions", installed.Sha256);
        // A fresh signal directory per start keeps a ready file from an earlier run from counting
        // for this one.
        var signals = Path.Combine(settings.Root, "signals", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(signals);
        stopPath = Path.Combine(signals, "stop");
        var ready = Path.Combine(signals, "ready");
        // Copies overwrite existing files. The second copy needs a Plugins folder in the release,
        // otherwise File.Copy throws and the start fails.
        if (settings.PluginSettingsDirectory is not null)
            foreach (var source in Directory.GetFiles(settings.PluginSettingsDirectory, "*Settings.json"))
            {
                File.Copy(source, Path.Combine(directory, Path.GetFileName(source)), true);
                File.Copy(source, Path.Combine(directory, "Plugins", Path.GetFileName(source)), true);
            }
        var startInfo = new ProcessStartInfo(Path.Combine(directory, installed.Executable))
        {
            WorkingDirectory = directory,
            UseShellExecute = false
        };
        startInfo.Environment["BCAGENT_STOP_FILE"] = stopPath;
        startInfo.Environment["BCAGENT_READY_FILE"] = ready;
        startInfo.Environment["BCAGENT_EINVOICE_HOME"] = settings.ComponentDirectory;
        // Configured arguments come first, followed by --config and --plugins.
        foreach (var argument in settings.AgentArguments ?? [])
            startInfo.ArgumentList.Add(argument);
        startInfo.ArgumentList.Add("--config"); startInfo.ArgumentList.Add(settings.AgentConfiguration);
        startInfo.ArgumentList.Add("--plugins"); startInfo.ArgumentList.Add(Path.Combine(directory, "Plugins"));
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Agent konnte nicht gestartet werden.");
        try
        {
            // The delay throws OperationCanceledException after 45 seconds or on shutdown. The
            // catch below then kills the whole process tree.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            while (!File.Exists(ready))
            {
                if (process.HasExited) throw new InvalidOperationException("Agent wurde vor dem Bereitsignal beendet.");
                await Task.Delay(100, timeout.Token);
            }
            // Catches a process that wrote the ready file and then exited straight away.
            if (process.HasExited) throw new InvalidOperationException("Agent wurde nach dem Bereitsignal beendet.");
            return process;
        }
        catch
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Asks the child to stop through its stop file and waits up to five minutes. WaitAsync throws
    /// TimeoutException if that runs out. The field is cleared only once the process has exited, so
    /// a child that is still running stays visible to the caller.
    /// </summary>
    private async Task StopChild()
    {
        if (child is null) return;
        try { if (!child.HasExited) { await File.WriteAllTextAsync(stopPath, "stop"); await child.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(5)); } }
        finally { if (child.HasExited) { child.Dispose(); child = null; } }
    }
}
