/*
 * Moves files between configured SFTP servers and local storage, with SSH.NET doing the transfers.
 * Each public entry point blocks on a private async worker. Every worker reads host, port,
 * credentials and default path for a named target from SFTPServerSettings.json in the parent of
 * the assembly's folder, opens a password-authenticated SftpClient, does its work, and returns a
 * semicolon-joined string. Downloads list remote trees recursively, stage each file under a "temp"
 * folder and then copy it to the destination, checking that both local paths stay inside their
 * base folders.
 */
using BriroNia.Dynamics.BusinessCentral;
using BriroNia.Dynamics.BusinessCentral.Agent;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using BriroNia.Dynamics.BusinessCentral.Agent.Plugins;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BriroNia.Dynamics.BusinessCentral.Agent.AzureBlobStorage;
using Microsoft.Extensions.Configuration;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.SFTP
{
    /// <summary>
    /// The route string in this attribute is what the agent exposes for this plugin.
    /// </summary>
    [AgentPlugin("ftp/V1.0/sftp")]
    public class SFTPPlugin : IAgentPlugin
    {
        /// <summary>
        /// Blocks on the async upload with Wait, so failures surface as an AggregateException. The
        /// returned file name is discarded.
        /// </summary>
        [PluginMethod("GET")]
        public void Upload(string targetName, string fileName)
        {
            UploadFileToSFTP(targetName, fileName).Wait();
        }

        private static async Task<string> UploadFileToSFTP(string targetName, string fileName)
        {
            // The settings base path is the parent of the directory holding the executing
            // assembly, not that directory itself.
            var configuration = new ConfigurationBuilder().SetBasePath(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!)!.ToString()).AddJsonFile(@"SFTPServerSettings.json").Build();
            // Every setting is looked up as "<targetName>:<Key>", so each target is its own
            // section of the JSON file. Missing keys fall back to the literals given here.
            string host = configuration.GetSection(targetName + ":Address").Value ?? "localhost";
            string port = configuration.GetSection(targetName + ":Port").Value ?? "21";
            string username = configuration.GetSection(targetName + ":Username").Value ?? "";
            string password = configuration.GetSection(targetName + ":Password").Value ?? "";
            string remotePath = configuration.GetSection(targetName + ":DefaultPath").Value ?? "/";
            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] UploadFileToSFTP({targetName}, {fileName})");
            // The local source is the path returned by the blob library after fetching
            // "bridge/<fileName>", so the file is uploaded from that fetched copy.
            using (var fileStream = new FileStream(new AzureBlobStorageLibrary().Download(Path.Combine("bridge", fileName)), FileMode.Open))
            using (var client = new SftpClient(new Renci.SshNet.ConnectionInfo(host, int.Parse(port), username, new AuthenticationMethod[] { new PasswordAuthenticationMethod(username, password) })))
            {
                client.Connect();
                // The remote target is built as "/" + DefaultPath + "/" + fileName. For example,
                // DefaultPath "out" and fileName "a.csv" give "/out/a.csv".
                client.UploadFile(fileStream, "/" + remotePath + "/" + fileName);
                client.Disconnect();
                return fileName;
            }
        }

        /// <summary>
        /// Returns the full remote paths of all files under remotePath, including subfolders,
        /// joined with ';'. An empty tree yields "".
        /// </summary>
        [PluginMethod("GET")]
        public string GetFileList(string targetName, string remotePath)
        {
            Task<string> task = GetFileListFromSFTP(targetName, remotePath);
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// With an empty fileName every file under remotePath is downloaded. Otherwise only
        /// remotePath/fileName is downloaded. Returns the local paths, joined with ';'.
        /// </summary>
        [PluginMethod("GET")]
        public string Download(string targetName, string remotePath, string fileName, string downloadToPath)
        {
            Task<string> task = DownloadFileFromSFTP(targetName, remotePath, fileName, downloadToPath);
            task.Wait();
            return task.Result;
        }

        private static async Task<string> DownloadFileFromSFTP(string targetName, string remotePath, string fileName, string downloadToPath)
        {
            // The destination arrives HTML-encoded from the caller and is decoded here, so "&amp;"
            // becomes "&" before any path handling.
            downloadToPath = System.Net.WebUtility.HtmlDecode(downloadToPath);
            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] DownloadFileFromSFTP({targetName},{remotePath},{fileName},{downloadToPath})");

            List<string> downloadedFiles = new List<string>();

            // workDir is the base for the staging and default storage folders and for locating the
            // settings file. It falls back to the system temp path when the assembly location
            // yields no directory.
            string workDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? System.IO.Path.GetTempPath();

            var configuration = new ConfigurationBuilder().SetBasePath(Directory.GetParent(workDir)!.ToString()).AddJsonFile(@"SFTPServerSettings.json").Build();
            string host = configuration.GetSection(targetName + ":Address").Value ?? "localhost";
            string port = configuration.GetSection(targetName + ":Port").Value ?? "21";
            string username = configuration.GetSection(targetName + ":Username").Value ?? "";
            string password = configuration.GetSection(targetName + ":Password").Value ?? "";
            string defaultPath = configuration.GetSection(targetName + ":DefaultPath").Value ?? "/";

            // An empty or null remotePath is replaced by the target's DefaultPath.
            if (string.IsNullOrEmpty(remotePath)) remotePath = defaultPath;

            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] remotePath: " + remotePath);
            using (var client = new SftpClient(new Renci.SshNet.ConnectionInfo(host, int.Parse(port), username, new AuthenticationMethod[] { new PasswordAuthenticationMethod(username, password) })))
            {
                client.Connect();

                if (string.IsNullOrEmpty(fileName))
                {
                    List<string> files = new List<string>();
                    // The list is filled in place by the recursive walk. Each entry is a full
                    // remote path, so it can be passed straight to DownloadFile.
                    ListDirectory(client, remotePath ?? "", ref files);

                    foreach (var file in files)
                        if (!string.IsNullOrEmpty(file))
                            downloadedFiles.Add(DownloadAndCopyToDestination(client, workDir, downloadToPath, file ?? ""));
                }
                else
                {
                    // Trailing slashes are trimmed so "/in/" and "a.csv" join to "/in/a.csv"
                    // rather than "/in//a.csv".
                    downloadedFiles.Add(DownloadAndCopyToDestination(client, workDir, downloadToPath, remotePath.TrimEnd('/') + "/" + fileName));
                }
                client.Disconnect();
                client.Dispose();

                string fileList = string.Join(';', downloadedFiles);
                // Removes a single trailing ';', which appears only when the last joined entry is
                // empty.
                if (fileList.EndsWith(';')) fileList = fileList[..^1];
                return fileList;
            }
        }

        private static async Task<string> GetFileListFromSFTP(string targetName, string remotePath)
        {
            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] GetFileListFromSFTP({targetName},{remotePath})");

            List<string> listedFiles = new List<string>();

            string workDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? System.IO.Path.GetTempPath();

            var configuration = new ConfigurationBuilder().SetBasePath(Directory.GetParent(workDir)!.ToString()).AddJsonFile(@"SFTPServerSettings.json").Build();
            string host = configuration.GetSection(targetName + ":Address").Value ?? "localhost";
            string port = configuration.GetSection(targetName + ":Port").Value ?? "21";
            string username = configuration.GetSection(targetName + ":Username").Value ?? "";
            string password = configuration.GetSection(targetName + ":Password").Value ?? "";
            string defaultPath = configuration.GetSection(targetName + ":DefaultPath").Value ?? "/";

            if (string.IsNullOrEmpty(remotePath)) remotePath = defaultPath;

            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] remotePath: " + remotePath);
            using (var client = new SftpClient(new Renci.SshNet.ConnectionInfo(host, int.Parse(port), username, new AuthenticationMethod[] { new PasswordAuthenticationMethod(username, password) })))
            {
                List<string> files = new List<string>();
                client.Connect();

                // Unlike the download path, this only collects names and transfers no files.
                ListDirectory(client, remotePath ?? "", ref files);
                foreach (var file in files)
                    if (!string.IsNullOrEmpty(file))
                        listedFiles.Add(file ?? "");

                client.Disconnect();
                client.Dispose();

                string fileList = string.Join(';', listedFiles);
                if (fileList.EndsWith(';')) fileList = fileList[..^1];
                return fileList;
            }
        }

        /// <summary>
        /// Walks the directory depth-first, appending the FullName of each non-directory entry to
        /// files.
        /// </summary>
        private static void ListDirectory(SftpClient client, string dirName, ref List<string> files)
        {
            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] Query directory {dirName} for files ...");

            var content = client.ListDirectory(dirName);
            foreach (ISftpFile item in content)
            {
                if (item.IsDirectory)
                {
                    // The "." and ".." entries are skipped. Following them would revisit the same
                    // or parent directory endlessly.
                    if (!item.FullName.EndsWith("/.") && !item.FullName.EndsWith("/.."))
                        ListDirectory(client, item.FullName, ref files);
                }
                else
                {
                    Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] Query found {item.FullName}!");
                    files.Add(item.FullName);
                }
            }
        }

        private static string DownloadAndCopyToDestination(SftpClient client, string workDir, string downloadToPath, string remoteFile)
        {
            // A destination counts as absolute only if it is non-empty and unchanged by
            // GetFullPath. For example, "C:\out" stays as given, while "out" or "" is placed under
            // workDir/localstorage.
            bool isFullPath = downloadToPath != "" && downloadToPath == Path.GetFullPath(downloadToPath);

            string tempDir = System.IO.Path.Combine(workDir, "temp");
            string localStorageDir = System.IO.Path.Combine(workDir, "localstorage");

            if (!isFullPath)
                downloadToPath = System.IO.Path.Combine(localStorageDir, downloadToPath);

            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] Processing  " + remoteFile);
            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] tempDir  " + tempDir);
            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] downloadToPath  " + downloadToPath);

            string currFileName = System.IO.Path.GetFileName(remoteFile);
            string currFilePath = System.IO.Path.GetDirectoryName(remoteFile) ?? "/";
            // When the remote path ends in a separator, GetFileName returns empty, so the whole
            // remote path is used as the name instead.
            if (string.IsNullOrEmpty(currFileName) && !string.IsNullOrEmpty(remoteFile)) currFileName = remoteFile;

            // Strips the root from the remote directory so it can be nested under local folders.
            // For example, "/in/a.csv" gives directory "/in", root "/", remainder "in", so the
            // temp file becomes workDir/temp/in/a.csv.
            string currFilePathRoot = currFilePath[Path.GetPathRoot(currFilePath)!.Length..];
            string tempFileName = System.IO.Path.Combine(tempDir, currFilePathRoot, currFileName);
            string saveFileName = System.IO.Path.Combine(downloadToPath, currFilePathRoot, currFileName);
            // Both checks run before anything is written, so a remote name whose ".." segments
            // resolve outside temp or the destination throws before a download starts.
            EnsureWithinDirectory(tempDir, tempFileName);
            EnsureWithinDirectory(downloadToPath, saveFileName);

            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] currFileName  " + currFileName);
            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] currFilePath  " + currFilePath);
            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] tempFileName  " + tempFileName);
            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] saveFileName  " + saveFileName);

            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] Create tempfile " + tempFileName);

            Directory.CreateDirectory(Path.GetDirectoryName(tempFileName)!);
            // OpenWrite does not truncate, so a longer leftover temp file with the same name would
            // keep its extra bytes past the downloaded content.
            using var fileStream = System.IO.File.OpenWrite(tempFileName);

            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] Try download of {currFileName} from {currFilePath}");
            client.DownloadFile(remoteFile ?? "", fileStream);
            // The stream is closed explicitly here. The using declaration alone would close it
            // only at method exit, after the copy and delete below need the file released.
            fileStream.Close();

            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] Copy file {tempFileName} to destination {saveFileName}");
            // The staged file overwrites any existing file at the destination.
            CopyFile(tempFileName, saveFileName, true);

            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] Remove tempfile " + tempFileName);
            // The temp copy is removed once the destination holds the file, so only the
            // destination copy remains.
            System.IO.File.Delete(tempFileName);

            return saveFileName;
        }

        /// <summary>
        /// Throws if the fully resolved path does not start with the resolved base folder.
        /// </summary>
        private static void EnsureWithinDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir);
            // A trailing separator is added before the prefix test so that "…/temp2/x" is not
            // accepted as inside "…/temp".
            string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            // The comparison is ordinal, so paths that differ only in letter case count as
            // outside.
            if (!Path.GetFullPath(path).StartsWith(prefix, StringComparison.Ordinal))
                throw new InvalidOperationException("Remote file " + path + " resolves outside of " + baseDir);
        }

        /// <summary>
        /// Creates any missing target directories first, because File.Copy does not create them.
        /// </summary>
        private static void CopyFile(string source, string target, bool overwrite)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            System.IO.File.Copy(source, target, overwrite);
        }

        /// <summary>
        /// Returns true only for a rooted path with a usable root, with no invalid characters and
        /// not whitespace-only.
        /// </summary>
        public static bool IsFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)
                || path.IndexOfAny(Path.GetInvalidPathChars()) != -1
                || !Path.IsPathRooted(path))
                return false;

            var pathRoot = Path.GetPathRoot(path)!;

            if (pathRoot.Length <= 2 && pathRoot != "/") // Accounts for this "/" (Linux) or "C:", "D:", etc. (Windows)
                return false;

            // If the root does not begin with two backslashes, it is a drive or "/" root and is
            // accepted.
            if (pathRoot[0] != '\\' || pathRoot[1] != '\\')
                return true; // Rooted and not a UNC path

            // For a UNC root such as "\\server\share", trimming the backslashes leaves
            // "server\share". The path is accepted only if that inner backslash exists.
            return pathRoot.Trim('\\').IndexOf('\\') != -1; // A UNC server name without a share name (e.g "\\NAME" or "\\NAME\") is invalid
        }
    }
}
