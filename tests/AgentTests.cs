/*
 * End-to-end tests against the built agent, calling plugins over HTTP and checking replies, status
 * codes and error.log. LocalModeTests share the collection's single local agent, so they run one
 * after another and also share its log folder. AgentStartTests start their own processes to cover
 * stopping, refused startup, relay mode, missing switches and a plugin assembly that fails to
 * load.
 */
using System.Net;
using System.Text.Json;

namespace BusinessCentralAgent.Tests;

[Collection("agent")]
public class LocalModeTests(LocalAgentFixture local)
{
    [Fact]
    public void HealthAndPluginCallsAreAnswered()
    {
        Assert.Contains("ready", local.Get("health"));
        // The query values are decoded before they reach the plugin, so
        // AppPath=%2Fapps%2Fa%20b.app arrives as "/apps/a b.app".
        Assert.Equal("Publish, /apps/a b.app, SkipVerification", local.Get("BcAdmin/V1.0/app/Publish?AppPath=%2Fapps%2Fa%20b.app&SkipVerification=1"));
        Assert.Equal("Publish, x", local.Get("BcAdmin/V1.0/app/Publish?AppPath=x&SkipVerification=0"));
        Assert.Equal("Sync, x", local.Get("BcAdmin/V1.0/app/Sync?AppPath=x"));
        Assert.Equal("Install, x", local.Get("BcAdmin/V1.0/app/Install?AppPath=x"));
    }

    [Fact]
    public void FileSystemPluginsAnswer()
    {
        var directory = Directory.CreateTempSubdirectory("fs").FullName;
        Directory.CreateDirectory(Path.Combine(directory, "sub"));
        File.WriteAllText(Path.Combine(directory, "a.txt"), "a");
        // The directory is escaped so its separators survive inside the query string.
        var path = Uri.EscapeDataString(directory);
        Assert.Equal(["a.txt"], JsonSerializer.Deserialize<string[]>(local.Get($"filesystem/V1.0/directoryinfo/GetFiles?path={path}&searchPattern=*")));
        Assert.Equal(["sub"], JsonSerializer.Deserialize<string[]>(local.Get($"filesystem/V1.0/directoryinfo/GetDirectories?path={path}&searchPattern=*")));
        var items = JsonDocument.Parse(local.Get($"filesystem/V1.0/directoryinfo/GetDirectoryItems?path={path}&searchPattern=*")).RootElement;
        Assert.Equal(2, items.GetArrayLength());
        Assert.Contains(items.EnumerateArray(), item => item.GetProperty("Name").GetString() == "sub" && item.GetProperty("IsDirectory").GetBoolean());

        // The drive "/" and the escaped driveName %2F assume a Unix host.
        Assert.Contains("/", JsonSerializer.Deserialize<string[]>(local.Get("filesystem/V1.0/driveinfo/GetDrives"))!);
        Assert.True(long.Parse(local.Get("filesystem/V1.0/driveinfo/GetAvailableFreeSpace?driveName=%2F")) > 0);

        var from = Uri.EscapeDataString(Path.Combine(directory, "a.txt"));
        var to = Uri.EscapeDataString(Path.Combine(directory, "b.txt"));
        Assert.Equal("true", local.Get($"filesystem/V1.0/filehandling/Exists?path={from}"));
        Assert.Equal("true", local.Get($"filesystem/V1.0/filehandling/Copy?pathFrom={from}&pathTo={to}"));
        // The second copy onto the now existing b.txt answers false; the delete then removes it,
        // and Exists reports false.
        Assert.Equal("false", local.Get($"filesystem/V1.0/filehandling/Copy?pathFrom={from}&pathTo={to}"));
        Assert.Equal("true", local.Get($"filesystem/V1.0/filehandling/Delete?path={to}"));
        Assert.Equal("false", local.Get($"filesystem/V1.0/filehandling/Exists?path={to}"));
    }

    [Fact]
    public void WebDownloadStoresTheFileBesideThePlugin()
    {
        // The download fetches the agent's own health endpoint, so no outside network is needed.
        var stored = local.Get("web/V1.0/http/Download?Uri=" + Uri.EscapeDataString(local.Client.BaseAddress + "health"));
        Assert.Equal(Path.Combine(AgentProcess.AgentDirectory, "Plugins", "WebDownload", "health"), stored);
        Assert.Contains("ready", File.ReadAllText(stored));
        // The query string stays out of the file name, and a path ending in a slash stores index.html.
        Assert.Equal(stored, local.Get("web/V1.0/http/Download?Uri=" + Uri.EscapeDataString(local.Client.BaseAddress + "health?probe=1")));
        var index = local.Get("web/V1.0/http/Download?Uri=" + Uri.EscapeDataString(local.Client.BaseAddress + "health/"));
        Assert.Equal(Path.Combine(AgentProcess.AgentDirectory, "Plugins", "WebDownload", "index.html"), index);
    }

    [Fact]
    public void UnknownPathWrongMethodAndBadParametersAreRefused()
    {
        // An unknown root gives 404, and so does a known method called with PUT instead of its own
        // verb.
        Assert.Equal(HttpStatusCode.NotFound, local.Client.GetAsync("nothing/V1.0/here/Call").Result.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, local.Client.PutAsync("BcAdmin/V1.0/app/Sync?AppPath=x", new StringContent("")).Result.StatusCode);
        var bad = local.Client.GetAsync("BcAdmin/V1.0/app/Publish?AppPath=x&SkipVerification=yes").Result;
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        // Without AppPath, the dispatcher throws ArgumentException before the plugin runs; the
        // reply is 400 with code invalid_argument. Its errorId must also appear in the shared
        // error.log.
        var missing = local.Client.GetAsync("BcAdmin/V1.0/app/Sync").Result;
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        var error = JsonDocument.Parse(missing.Content.ReadAsStringAsync().Result).RootElement.GetProperty("error");
        Assert.Equal("invalid_argument", error.GetProperty("code").GetString());
        Assert.Contains("Plugin errorId=" + error.GetProperty("errorId").GetString(), File.ReadAllText(Path.Combine(local.Agent.LogDirectory, "error.log")));
    }

    [Fact]
    public void ErrorLogKeepsOneBackupPastFiveMebibytes()
    {
        // The test writes 5,242,881 bytes, one past the limit, so the next failed call moves this
        // file to ".1" unchanged and starts a new error.log holding only the new entry.
        var log = Path.Combine(Directory.CreateDirectory(local.Agent.LogDirectory).FullName, "error.log");
        File.WriteAllText(log, new string('x', 5 * 1024 * 1024 + 1));
        local.Client.GetAsync("BcAdmin/V1.0/app/Sync").Wait();
        Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(log + ".1").Length);
        Assert.Contains("Plugin errorId=", File.ReadAllText(log));
        Assert.True(new FileInfo(log).Length < 100_000);
    }
}

public class AgentStartTests
{
    [Fact]
    public void LocalModeWritesItsReadyFileAndEndsOnTheStopFile()
    {
        // This test needs its own agent because it stops it; writing the stop file must end the
        // process with exit code 0.
        using var agent = AgentProcess.Local(out _);
        File.WriteAllText(agent.StopFile, "stop");
        Assert.True(agent.WaitForExit());
        Assert.Equal(0, agent.ExitCode);
    }

    [Fact]
    public void LocalModeRefusesANonLoopbackAddress()
    {
        // A listen address that is not loopback makes the agent exit with 1 before it ever writes
        // its ready file.
        using var agent = AgentProcess.Agent(["--local", "--listen", "http://0.0.0.0:5999"]);
        Assert.True(agent.WaitForExit());
        Assert.Equal(1, agent.ExitCode);
        Assert.False(File.Exists(agent.ReadyFile));
    }

    [Fact]
    public void RelayModeAnswersRelayedCallsUntilTheStopFile()
    {
        var port = AgentProcess.FreePort();
        var config = Path.Combine(Directory.CreateTempSubdirectory("relay").FullName, "agent.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new[] { "/relaynamespace:127.0.0.1:" + port, "/hybridconnectionname:hc", "/keyname:RootManageSharedAccessKey", "/sharedaccesskey:secret" }));
        using var agent = AgentProcess.Agent(["--config", config]);
        agent.WaitForFile(agent.ReadyFile);
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/hc/") };
        // The encoded query carries backslashes, which arrive decoded as C:\apps\a.app.
        Assert.Equal("Sync, C:\\apps\\a.app", client.GetStringAsync("BcAdmin/V1.0/app/Sync?AppPath=C%3A%5Capps%5Ca.app").Result);
        // The /etc/hosts lookup assumes a Unix host.
        Assert.Equal("[\"hosts\"]", client.GetStringAsync("filesystem/V1.0/directoryinfo/GetFiles?path=%2Fetc&searchPattern=hosts").Result);
        Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("BcAdmin/V1.0/app/Missing").Result.StatusCode);
        var missing = client.GetAsync("BcAdmin/V1.0/app/Install").Result;
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        var errorId = JsonDocument.Parse(missing.Content.ReadAsStringAsync().Result).RootElement.GetProperty("error").GetProperty("errorId").GetString();
        Assert.Contains("Plugin errorId=" + errorId, File.ReadAllText(Path.Combine(agent.LogDirectory, "error.log")));

        File.WriteAllText(agent.StopFile, "stop");
        Assert.True(agent.WaitForExit());
        Assert.Equal(0, agent.ExitCode);
    }

    [Fact]
    public void RelayModeWithoutItsSwitchesExitsWithOne()
    {
        // The config file does not exist and only /relaynamespace: is given, so the first missing
        // required switch is hybridconnectionname. The agent prints its name and exits with 1.
        using var agent = AgentProcess.Agent(["--config", "/nonexistent.json", "/relaynamespace:127.0.0.1:1"], signals: false);
        Assert.True(agent.WaitForExit());
        Assert.Equal(1, agent.ExitCode);
        Assert.Contains("hybridconnectionname", agent.Output);
    }

    [Fact]
    public void APluginAssemblyThatFailsToLoadLeavesTheOthers()
    {
        // Only the BcAdmin plugin and the Common assembly are copied, plus a text file named
        // Broken.dll. BcAdmin must still answer, filesystem calls must give 404, and the output
        // must show the PluginLoadError id in brackets.
        var folder = Directory.CreateTempSubdirectory("plugins").FullName;
        foreach (var name in new[] { "BriroNia.Dynamics.BusinessCentral.Agent.Plugins.BcAdmin.dll", "BriroNia.Dynamics.BusinessCentral.Agent.Common.dll" })
            File.Copy(Path.Combine(AgentProcess.AgentDirectory, "Plugins", name), Path.Combine(folder, name));
        File.WriteAllText(Path.Combine(folder, "Broken.dll"), "no assembly");
        using var agent = AgentProcess.Local(out var client, ["--plugins", folder]);
        Assert.Equal("Sync, x", client.GetStringAsync("BcAdmin/V1.0/app/Sync?AppPath=x").Result);
        Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("filesystem/V1.0/driveinfo/GetDrives").Result.StatusCode);
        Assert.Contains("[PluginLoadError] Plugin konnte nicht geladen werden: Broken.dll", agent.Output);
    }
}
