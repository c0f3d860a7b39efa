/*
 * Exercises the storage plugins through the shared agent: the blob-storage bridge, the file-system
 * bridge, the blob library called directly in the test process, error answers for missing files,
 * and the SFTP plugin. Upload takes a file from a local temp path into the container. Download and
 * DownloadTo bring it back into the agent's bridge folder or to a chosen path, and the blob is
 * gone after each download. Container and Bridge are also used by PrinterTests.
 */
using System.Net;
using System.Text.Json;
using Azure.Storage.Blobs;
using BriroNia.Dynamics.BusinessCentral.Agent.AzureBlobStorage;

namespace BusinessCentralAgent.Tests;

/// <summary>Blob storage (Azurite) and SFTP (OpenSSH) plugins, through the agent.</summary>
[Collection("agent")]
public class StorageTests(LocalAgentFixture local)
{
    // scripts/start-services.sh creates the container; the tests only use it.
    internal static readonly BlobContainerClient Container = new("UseDevelopmentStorage=true", "bcagent");
    /// <summary>
    /// The folder in the agent's output where Download places files; PrinterTests checks it too.
    /// </summary>
    internal static readonly string Bridge = Path.Combine(AgentProcess.AgentDirectory, "Plugins", "AzureBlobStorage", "bridge");

    static string LocalFile(string name, string text)
    {
        // Each file gets a new temp folder of its own, so files with the same name never clash
        // across calls.
        var path = Path.Combine(Directory.CreateTempSubdirectory("blob").FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    void UploadDownloadAndDownloadTo(string root)
    {
        // The route's first path segment prefixes the name, as in azblobstorage-<32 hex>.txt, so
        // each route's blobs stay distinct.
        var name = root.Split('/')[0] + "-" + Guid.NewGuid().ToString("N") + ".txt";
        // Upload takes a local path and stores the file under its file name. The agent's output is
        // passed as the assertion message, to show why a failure happened.
        Assert.Equal("", local.Get($"{root}/Upload?fileName=" + Uri.EscapeDataString(LocalFile(name, "first"))));
        Assert.True(Container.GetBlobClient(name).Exists().Value, local.Agent.Output);

        // Download moves the blob into the bridge folder: the file appears there, and the blob is
        // deleted.
        local.Get($"{root}/Download?fileName={name}");
        Assert.Equal("first", File.ReadAllText(Path.Combine(Bridge, name)));
        Assert.False(Container.GetBlobClient(name).Exists().Value);

        local.Get($"{root}/Upload?fileName=" + Uri.EscapeDataString(LocalFile(name, "second")));
        var target = Path.Combine(Directory.CreateTempSubdirectory("to").FullName, name);
        // DownloadTo gets only a local path. The blob named like that path's file name is written
        // there and then removed.
        local.Get($"{root}/DownloadTo?localFilePath=" + Uri.EscapeDataString(target));
        Assert.Equal("second", File.ReadAllText(target));
        Assert.False(Container.GetBlobClient(name).Exists().Value);
    }

    [Fact]
    public void BlobStoragePluginUploadsAndDownloads() => UploadDownloadAndDownloadTo("azblobstorage/V1.0/bridge");

    [Fact]
    public void FileSystemBridgeUploadsAndDownloads()
    {
        UploadDownloadAndDownloadTo("filesystem/V1.0/bridge");
        // The bridge does not overwrite: a second upload of the same name answers the failure.
        var upload = "filesystem/V1.0/bridge/Upload?fileName=" + Uri.EscapeDataString(LocalFile("bridge-" + Guid.NewGuid().ToString("N") + ".txt", "once"));
        local.Get(upload);
        // The second request goes through Client so that its status code can be read; it answers
        // 500.
        Assert.Equal(HttpStatusCode.InternalServerError, local.Client.GetAsync(upload).Result.StatusCode);
    }

    [Fact]
    public void BlobLibraryUploadsAndDownloads()
    {
        // The library reads its settings from the parent of its assembly's folder, as beside the agent.
        File.Copy(Path.Combine(AgentProcess.AgentDirectory, "AzureBlobStorageSettings.json"), Path.Combine(AppContext.BaseDirectory, "..", "AzureBlobStorageSettings.json"), true);
        var library = new AzureBlobStorageLibrary();
        var name = "library-" + Guid.NewGuid().ToString("N") + ".txt";
        library.Upload(LocalFile(name, "library"));
        // The argument bridge/name yields a local file under AzureBlobStorage/bridge in the test's
        // base directory, and afterwards the blob is gone from the container.
        var downloaded = library.Download(Path.Combine("bridge", name));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "AzureBlobStorage", "bridge", name), downloaded);
        Assert.Equal("library", File.ReadAllText(downloaded));
        Assert.False(Container.GetBlobClient(name).Exists().Value);

        library.Upload(LocalFile(name, "again"));
        var target = Path.Combine(Directory.CreateTempSubdirectory("to").FullName, name);
        library.DownloadTo(target);
        Assert.Equal("again", File.ReadAllText(target));
        // A target whose file name has no blob behind it fails, and the library throws an
        // AggregateException.
        Assert.Throws<AggregateException>(() => library.DownloadTo(target + ".missing"));
    }

    [Fact]
    public void AMissingBlobGivesAFailureAndTheAgentLives()
    {
        var response = local.Client.GetAsync("azblobstorage/V1.0/bridge/Download?fileName=missing-" + Guid.NewGuid().ToString("N")).Result;
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // A missing blob answers 500 with the generic plugin_failed code in the JSON error.
        Assert.Equal("plugin_failed", JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("error").GetProperty("code").GetString());
        response = local.Client.GetAsync("ftp/V1.0/sftp/Upload?targetName=localsftp&fileName=missing-" + Guid.NewGuid().ToString("N")).Result;
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The health route still reports ready after both failures, so a plugin failure does not
        // end the agent.
        Assert.Contains("ready", local.Get("health"));
    }

    [Fact]
    public void SftpUploadListsAndDownloads()
    {
        // A short unique name that serves both as the uploaded file's base name and as a remote
        // folder.
        var folder = "t" + Guid.NewGuid().ToString("N")[..8];
        var name = folder + ".txt";
        Container.GetBlobClient(name).Upload(BinaryData.FromString("via sftp"));
        // The SFTP Upload takes the file from the blob container, writes it into the server's
        // upload folder and deletes the blob.
        local.Get($"ftp/V1.0/sftp/Upload?targetName=localsftp&fileName={name}");
        Assert.Equal("via sftp", File.ReadAllText("/home/bcagent/upload/" + name));
        Assert.False(Container.GetBlobClient(name).Exists().Value);

        var nested = Path.Combine("/home/bcagent/upload", folder, "deep");
        // The nested file is written through the local file system and then listed by the SFTP
        // server, so the test and the server share this disk.
        Directory.CreateDirectory(nested);
        File.WriteAllText(Path.Combine(nested, "inner.txt"), "inner");
        // An empty remotePath lists the whole upload tree recursively, as full remote paths joined
        // by semicolons.
        var listed = local.Get($"ftp/V1.0/sftp/GetFileList?targetName=localsftp&remotePath=").Split(';');
        Assert.Contains("/home/bcagent/upload/" + name, listed);
        Assert.Contains($"/home/bcagent/upload/{folder}/deep/inner.txt", listed);

        var target = Directory.CreateTempSubdirectory("sftp").FullName;
        // The remote folder path is kept below the target, as in
        // target/home/bcagent/upload/t1234abcd.txt, and the response is that local path.
        var one = local.Get($"ftp/V1.0/sftp/Download?targetName=localsftp&remotePath=/home/bcagent/upload&fileName={name}&downloadToPath=" + Uri.EscapeDataString(target));
        Assert.Equal(Path.Combine(target, "home/bcagent/upload", name), one);
        Assert.Equal("via sftp", File.ReadAllText(one));

        // An empty fileName downloads every file under the remote folder, and the relative
        // downloadToPath resolves under the agent's Plugins/localstorage. The only result is
        // deep/inner.txt, because the uploaded file lies beside the folder and not in it.
        var all = local.Get($"ftp/V1.0/sftp/Download?targetName=localsftp&remotePath=/home/bcagent/upload/{folder}&fileName=&downloadToPath={folder}").Split(';');
        var expected = Path.Combine(AgentProcess.AgentDirectory, "Plugins", "localstorage", folder, "home/bcagent/upload", folder, "deep", "inner.txt");
        Assert.Equal([expected], all);
        Assert.Equal("inner", File.ReadAllText(expected));
    }
}
