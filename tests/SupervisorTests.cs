/*
 * Runs the built supervisor against signed agent releases that Publish writes into a folder, which
 * Python's http.server serves over HTTP, and reaches the agent through a local relay port. One
 * long test walks through install, an update that carries settings over, rollback of an agent that
 * never gets ready, refusal of a bad signature, restart after a kill, and stopping through a stop
 * file. Each step waits on current.json, the supervisor's output or the running processes. Publish
 * overwrites version.json and its signature, so each poll sees only the newest release.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;

namespace BusinessCentralAgent.Tests;

/// <summary>The supervisor with signed releases of the real agent, served by a static file server.</summary>
public class SupervisorTests
{
    /// <summary>
    /// Per test instance: the folder served over HTTP, and the working folder that holds settings,
    /// the key and the supervisor's Root.
    /// </summary>
    readonly string releases = Directory.CreateTempSubdirectory("releases").FullName;
    readonly string work = Directory.CreateTempSubdirectory("supervisor").FullName;
    readonly RSA key = RSA.Create(3072);
    /// <summary>An agent executable that exits before it gets ready.</summary>
    const string NeverReadyAgent = "#!/bin/sh\nexit 3\n";

    string Publish(string version, Action<ZipArchive> content, bool badSignature = false)
    {
        // The archive is named after its version, so each release keeps its own file. The
        // lower-case SHA-256 of its bytes goes into the manifest and is returned, because the
        // version folder and current.json are matched against it.
        var archive = $"agent-{version}.zip";
        using (var zip = ZipFile.Open(Path.Combine(releases, archive), ZipArchiveMode.Create)) content(zip);
        using var stream = File.OpenRead(Path.Combine(releases, archive));
        var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version = version, ProtocolVersion = 1, Published = DateTimeOffset.UtcNow,
            Packages = new Dictionary<string, object> { ["linux-x64"] = new { Archive = archive, Sha256 = hash, Executable = "BusinessCentralAgent" } },
        });
        // With badSignature a space byte (32) is appended before signing, so the signature covers
        // different bytes than the manifest written below.
        var signature = ReleaseProtocol.Sign(badSignature ? [.. manifest, 32] : manifest, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(releases, "version.json.sig"), signature);
        File.WriteAllBytes(Path.Combine(releases, "version.json"), manifest);
        return hash;
    }

    static void RealAgent(ZipArchive zip, string marker)
    {
        // Folders the agent creates while it runs; any file with one of them as a path segment
        // stays out of the archive.
        string[] runtime = ["logs", "WebDownload", "AzureBlobStorage", "localstorage", "temp"];
        foreach (var file in Directory.GetFiles(AgentProcess.AgentDirectory, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetRelativePath(AgentProcess.AgentDirectory, file);
            // The relative path is split on '/', the separator on the linux-x64 platform that the
            // manifest names.
            if (!name.Split('/').Any(runtime.Contains))
                zip.CreateEntryFromFile(file, name, CompressionLevel.Fastest);
        }
        // The marker entry makes each release's bytes, and so its hash and version folder, differ
        // even when the agent files are the same.
        using var writer = new StreamWriter(zip.CreateEntry("release.txt").Open());
        writer.Write(marker);
    }

    /// <summary>
    /// Polls every 200 ms. Once the given seconds have passed, 90 by default, it throws with the
    /// supervisor's output attached.
    /// </summary>
    static void Wait(Func<bool> condition, string what, AgentProcess supervisor, int seconds = 90)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException(what + "\n" + supervisor.Output);
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// The supervisor's pointer to the active version, read as an empty string until it is first
    /// written.
    /// </summary>
    string Current => File.Exists(Path.Combine(work, "root", "current.json")) ? File.ReadAllText(Path.Combine(work, "root", "current.json")) : "";

    static Process[] Agents(string root) => Process.GetProcessesByName("BusinessCentralAgent")
        .Where(process => { try { return process.MainModule?.FileName?.StartsWith(root) == true; } catch { return false; } }).ToArray();

    [Fact]
    public void SupervisorInstallsUpdatesRollsBackRestartsAndStops()
    {
        // Two free ports: one for the release server, and one that the agent's relay settings
        // point to and the relay client calls.
        var port = AgentProcess.FreePort();
        var relayPort = AgentProcess.FreePort();
        File.WriteAllText(Path.Combine(work, "release.pem"), key.ExportSubjectPublicKeyInfoPem());
        // The relay namespace is a local address, so the test reaches the agent over HTTP at
        // relayPort/hc/.
        File.WriteAllText(Path.Combine(work, "agent.json"), JsonSerializer.Serialize(new[] { $"/relaynamespace:127.0.0.1:{relayPort}", "/hybridconnectionname:hc", "/keyname:k", "/sharedaccesskey:s" }));
        var settings = Directory.CreateDirectory(Path.Combine(work, "settings-in")).FullName;
        File.WriteAllText(Path.Combine(settings, "SFTPServerSettings.json"), "{\"marker\":\"A\"}");
        var root = Path.Combine(work, "root");
        // PollSeconds 1 keeps each step short, and AllowInsecureDevelopmentHttp lets the
        // supervisor fetch releases from the plain-HTTP server.
        File.WriteAllText(Path.Combine(work, "supervisor.json"), JsonSerializer.Serialize(new
        {
            Root = root, UpdateBaseUrl = $"http://127.0.0.1:{port}/", PublicKeyFile = Path.Combine(work, "release.pem"),
            AgentConfiguration = Path.Combine(work, "agent.json"), ComponentDirectory = AgentProcess.EInvoiceHome,
            AllowInsecureDevelopmentHttp = true, PollSeconds = 1, PluginSettingsDirectory = settings,
        }));
        var first = Publish("1.0.0", zip => RealAgent(zip, "1.0.0"));
        using var server = new AgentProcess("python3", releases, ["-m", "http.server", port.ToString(), "--bind", "127.0.0.1"], signals: false);
        var supervisorDirectory = AgentProcess.AgentDirectory.Replace(Path.Combine("src", "BusinessCentralAgent"), Path.Combine("src", "BriroNia.Dynamics.BusinessCentral.Agent.Supervisor"));
        using var supervisor = new AgentProcess(Path.Combine(supervisorDirectory, "BusinessCentralAgentSupervisor"), supervisorDirectory, ["--settings", Path.Combine(work, "supervisor.json")], signals: false);
        using var relay = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{relayPort}/hc/") };

        // Installed and started: the pointer is written once the agent is ready, and it answers.
        Wait(() => Current.Contains(first), "first version", supervisor);
        Assert.Equal("Sync, x", relay.GetStringAsync("BcAdmin/V1.0/app/Sync?AppPath=x").Result);
        var version1 = Path.Combine(root, "versions", first);
        // Files from PluginSettingsDirectory are copied into the version's Plugins folder.
        Assert.Equal("{\"marker\":\"A\"}", File.ReadAllText(Path.Combine(version1, "Plugins", "SFTPServerSettings.json")));

        // A newer release takes over and receives the settings kept in Root/settings.
        File.WriteAllText(Path.Combine(root, "settings", "SFTPServerSettings.json"), "{\"marker\":\"S\"}");
        var second = Publish("1.1.0", zip => RealAgent(zip, "1.1.0"));
        Wait(() => Current.Contains(second), "second version", supervisor);
        var version2 = Path.Combine(root, "versions", second);
        // The settings under Root/settings replace the earlier ones and land both beside the
        // executable and in Plugins.
        Assert.Equal("{\"marker\":\"S\"}", File.ReadAllText(Path.Combine(version2, "SFTPServerSettings.json")));
        Assert.Equal("{\"marker\":\"S\"}", File.ReadAllText(Path.Combine(version2, "Plugins", "SFTPServerSettings.json")));
        Assert.Equal("Install, y", relay.GetStringAsync("BcAdmin/V1.0/app/Install?AppPath=y").Result);
        // Exactly one agent runs under root, so the first one was stopped when the second took
        // over.
        Assert.Single(Agents(root));

        // A release whose agent never gets ready is rolled back and not retried.
        Publish("1.2.0", zip =>
        {
            var entry = zip.CreateEntry("BusinessCentralAgent");
            // A ZIP entry's external attributes carry the Unix mode in their upper 16 bits. Octal
            // 100755 is a regular file with rwxr-xr-x, so the script is extracted as executable
            // and exits with code 3.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(NeverReadyAgent);
        });
        Wait(() => supervisor.Output.Contains("Bisherige Version wiederhergestellt"), "rollback", supervisor);
        // Three seconds are three poll intervals. Splitting the output on the message and skipping
        // the first piece counts its occurrences, which must be exactly one.
        Thread.Sleep(3000);
        Assert.Single(supervisor.Output.Split("Bisherige Version wiederhergestellt").Skip(1));
        // The pointer still names the second release, and its agent still answers.
        Assert.Contains(second, Current);
        Assert.Equal("Sync, z", relay.GetStringAsync("BcAdmin/V1.0/app/Sync?AppPath=z").Result);

        // A manifest with a bad signature changes nothing.
        Publish("2.0.0", zip => RealAgent(zip, "2.0.0"), badSignature: true);
        Wait(() => supervisor.Output.Contains("Update nicht aktiviert: InvalidDataException"), "bad signature", supervisor);
        // The refused manifest leaves current.json on the second release.
        Assert.Contains(second, Current);

        // A killed agent is started again; a restart that fails is tried again at the next poll.
        var executable = Path.Combine(version2, "BusinessCentralAgent");
        // The real executable is moved aside and replaced by the never-ready script with mode 755,
        // so the restart after the kill fails.
        File.Move(executable, executable + ".kept");
        File.WriteAllText(executable, NeverReadyAgent);
        File.SetUnixFileMode(executable, (UnixFileMode)Convert.ToInt32("755", 8));
        var killed = Agents(root).Single();
        killed.Kill();
        Wait(() => supervisor.Output.Contains("Agent-Neustart fehlgeschlagen"), "failed restart", supervisor);
        // With the real executable back, a later poll starts an agent with a new process id. The
        // relay is then polled until it answers, with errors caught while the agent starts.
        File.Move(executable + ".kept", executable, true);
        Wait(() => Agents(root).Any(agent => agent.Id != killed.Id), "restart", supervisor);
        Wait(() => { try { return relay.GetStringAsync("BcAdmin/V1.0/app/Sync?AppPath=r").Result == "Sync, r"; } catch { return false; } }, "restarted agent", supervisor);

        // supervisor.stop ends the agent and the supervisor.
        File.WriteAllText(Path.Combine(root, "supervisor.stop"), "");
        // The supervisor has 60 seconds to exit, and no agent process may remain under root.
        Assert.True(supervisor.WaitForExit(60), supervisor.Output);
        Assert.Empty(Agents(root));
    }
}
