/*
 * Signs and checks release manifests with RSA-PSS over SHA-256 and validates the manifest fields.
 * It also checks downloaded archives against their SHA-256 values and extracts them under size and
 * path limits. Verify restricts archive names to bare file names, which VerifyPackages then joins
 * onto the download directory.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Common;

public sealed record AgentRelease(string Version, int ProtocolVersion, DateTimeOffset Published, Dictionary<string, AgentPackage> Packages, AgentSetupPackage? Setup = null);
public sealed record AgentPackage(string Archive, string Sha256, string Executable);
public sealed record AgentSetupPackage(string Archive, string Sha256);

public static class ReleaseProtocol
{
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes, checked against the file size before hashing.
    /// </summary>
    public const long MaximumArchiveBytes = 512L * 1024 * 1024;

    public static string Sign(byte[] manifest, string privatePem)
    {
        using var key = RSA.Create();
        key.ImportFromPem(privatePem);
        // Signing and verifying both reject keys shorter than 3072 bits.
        if (key.KeySize < 3072)
            throw new InvalidDataException("Release-Schluessel muss mindestens 3072 Bit haben.");
        return Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    public static AgentRelease Verify(byte[] manifest, string signature, string publicPem)
    {
        // The 64 KiB limit is checked before any key import or signature work.
        if (manifest.Length > 65_536)
            throw new InvalidDataException("Release-Manifest ist zu gross.");
        using var key = RSA.Create();
        key.ImportFromPem(publicPem);
        if (key.KeySize < 3072 || !key.VerifyData(manifest, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("Release-Signatur ist ungueltig.");
        var release = JsonSerializer.Deserialize<AgentRelease>(manifest) ?? throw new InvalidDataException("Release-Manifest ist leer.");
        // Packages is null when the JSON lacks that property. Version must parse, for example
        // 2.1.0.
        if (release.ProtocolVersion != 1 || !Version.TryParse(release.Version, out _) || release.Packages is null)
            throw new InvalidDataException("Release-Vertrag oder Version ungueltig.");
        foreach (var package in release.Packages.Values)
        {
            // Archive and Executable must be bare file names, and Sha256 must be exactly 64 hex
            // digits in either case.
            if (package is not { } || !SafeFileName(package.Archive) || !SafeFileName(package.Executable) || package.Sha256 is not { Length: 64 } || !package.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Release-Paketangaben ungueltig.");
        }
        if (release.Setup is not null && (!SafeFileName(release.Setup.Archive) || release.Setup.Sha256 is not { Length: 64 } || !release.Setup.Sha256.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Setup-Paketangaben ungueltig.");
        return release;
    }

    /// <summary>
    /// Compares each component as a number, so 1.10 is newer than 1.9. 1.2.0 counts as newer than
    /// 1.2 because an absent build part is lower, and malformed strings throw.
    /// </summary>
    public static bool IsNewer(string remote, string current) => Version.Parse(remote) > Version.Parse(current);

    public static void VerifyArchive(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length > MaximumArchiveBytes)
            throw new InvalidDataException("Release-Archiv ist zu gross.");
        // The hash covers the whole file. ToHexString gives upper case, so the comparison ignores
        // case.
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Release-Paket-Hash stimmt nicht ueberein fuer " + Path.GetFileName(path) + ": erwartet " + expected + ", erhalten " + actual.ToLowerInvariant() + ".");
    }

    public static void VerifyPackages(AgentRelease release, string directory)
    {
        foreach (var package in release.Packages.Values)
            VerifyArchive(Path.Combine(directory, package.Archive), package.Sha256);
        if (release.Setup is not null)
            VerifyArchive(Path.Combine(directory, release.Setup.Archive), release.Setup.Sha256);
    }

    public static void Extract(string archivePath, string destination)
    {
        var fullDestination = Path.GetFullPath(destination);
        // A trailing separator makes the prefix test exact. With destination /opt/app, the path
        // /opt/app2/x would pass a bare prefix check but fails against /opt/app/.
        var root = Path.EndsInDirectorySeparator(fullDestination) ? fullDestination : fullDestination + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(archivePath);
        // The limits use the sizes the entries declare: at most 10,000 entries and 1 GiB
        // uncompressed in total.
        if (archive.Entries.Count > 10_000 || archive.Entries.Sum(entry => entry.Length) > 1024L * 1024 * 1024)
            throw new InvalidDataException("Release-Archiv ueberschreitet die Entpackgrenzen.");
        foreach (var entry in archive.Entries)
        {
            var normalized = entry.FullName.Replace('\\', '/');
            // Rejects rooted names, names with a colon and any .. segment. It also rejects entries
            // whose Unix mode, held in the upper 16 attribute bits, marks a symbolic link.
            if (normalized.StartsWith('/') || normalized.Contains(':') || normalized.Split('/').Contains("..") || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                throw new InvalidDataException("Unsicherer Pfad oder Symlink im Release-Archiv.");
            var target = Path.GetFullPath(Path.Combine(destination, normalized));
            // On Windows paths compare without case, elsewhere exactly.
            if (!target.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new InvalidDataException("Release-Pfad verlaesst das Zielverzeichnis.");
            // Names that end in a slash are directory entries.
            if (normalized.EndsWith('/'))
                Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // An existing file is not overwritten, and the extraction fails with an exception.
                entry.ExtractToFile(target, false);
            }
        }
    }
    /// <summary>
    /// Rejects empty or whitespace names, . and .., and any slash, backslash or colon, so setup.zip
    /// passes but sub/setup.zip does not.
    /// </summary>
    static bool SafeFileName(string value) => !string.IsNullOrWhiteSpace(value) && value is not "." and not ".." && value.IndexOfAny(['/', '\\', ':']) < 0;
}
