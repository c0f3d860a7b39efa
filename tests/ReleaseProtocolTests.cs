/*
 * Tests the release checks of ReleaseProtocol: signing and verifying a JSON manifest with RSA keys
 * in PEM form, numeric version comparison, SHA-256 checks of archives, and extraction of a ZIP
 * into a folder. Manifest builds the manifest bytes with one linux-x64 package whose archive name
 * can be varied.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;

namespace BusinessCentralAgent.Tests;

public class ReleaseProtocolTests
{
    /// <summary>
    /// One 3072-bit key serves all tests; the key size matters, because Sign refuses a 2048-bit
    /// key.
    /// </summary>
    static readonly RSA Key = RSA.Create(3072);
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest, but not the digest of any test archive,
    /// so every check against it fails.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    static byte[] Manifest(string archive = "agent.zip") => Encoding.UTF8.GetBytes(
        "{\"Version\":\"1.2.0\",\"ProtocolVersion\":1,\"Published\":\"2026-12-01T00:00:00Z\",\"Packages\":{\"linux-x64\":{\"Archive\":\"" + archive
        + "\",\"Sha256\":\"" + Hash + "\",\"Executable\":\"BusinessCentralAgent\"}}}");

    [Fact]
    public void SignAndVerifyRoundTripAndATamperedManifestFails()
    {
        var manifest = Manifest();
        var signature = ReleaseProtocol.Sign(manifest, Key.ExportPkcs8PrivateKeyPem());
        var release = ReleaseProtocol.Verify(manifest, signature, Key.ExportSubjectPublicKeyInfoPem());
        Assert.Equal("1.2.0", release.Version);
        Assert.Equal(Hash, release.Packages["linux-x64"].Sha256);

        // The manifest ends in three closing braces, and XOR 1 turns the first of them, 0x7D, into
        // 0x7C. The bytes then differ from the signed ones, and Verify throws
        // InvalidDataException.
        manifest[^3] ^= 1;
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.Verify(manifest, signature, Key.ExportSubjectPublicKeyInfoPem()));
        using var small = RSA.Create(2048);
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.Sign(Manifest(), small.ExportPkcs8PrivateKeyPem()));
        // An archive name that climbs out with ../ is refused even under a valid signature.
        var unsafeName = Manifest("../agent.zip");
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.Verify(unsafeName, ReleaseProtocol.Sign(unsafeName, Key.ExportPkcs8PrivateKeyPem()), Key.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public void IsNewerComparesNumerically()
    {
        // Components compare as numbers, so 10 beats 9, and a version with an extra component
        // beats its shorter prefix. Equal versions are not newer, and a part that is not a number
        // throws ArgumentException.
        Assert.True(ReleaseProtocol.IsNewer("1.10", "1.9"));
        Assert.True(ReleaseProtocol.IsNewer("1.2.0", "1.2"));
        Assert.False(ReleaseProtocol.IsNewer("1.2.0", "1.2.0"));
        Assert.Throws<ArgumentException>(() => ReleaseProtocol.IsNewer("one", "1.0"));
    }

    [Fact]
    public void VerifyArchiveAndVerifyPackagesRefuseAWrongHash()
    {
        var directory = Directory.CreateTempSubdirectory("verify").FullName;
        var archive = Path.Combine(directory, "agent.zip");
        File.WriteAllText(archive, "package");
        // Convert.ToHexString gives upper case, so the digest is lowered before it is passed to
        // VerifyArchive.
        var actual = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("package")));
        ReleaseProtocol.VerifyArchive(archive, actual.ToLowerInvariant());
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.VerifyArchive(archive, Hash));
        // VerifyPackages checks each package's archive inside the given folder; here agent.zip is
        // checked against the wrong hash.
        var release = new AgentRelease("1.0", 1, DateTimeOffset.UtcNow, new() { ["linux-x64"] = new("agent.zip", Hash, "BusinessCentralAgent") });
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.VerifyPackages(release, directory));
    }

    [Fact]
    public void ExtractRefusesAPathThatLeavesTheFolder()
    {
        var directory = Directory.CreateTempSubdirectory("extract").FullName;
        var archive = Path.Combine(directory, "a.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            zip.CreateEntry("Plugins/ok.txt").Open().Dispose();
            // This entry resolves outside the target folder, so Extract throws and nothing lands
            // in the parent folder.
            zip.CreateEntry("../escape.txt").Open().Dispose();
        }
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.Extract(archive, Path.Combine(directory, "out")));
        Assert.False(File.Exists(Path.Combine(directory, "escape.txt")));

        // ZipFile.Open in Create mode does not overwrite an existing file, so the old archive has
        // to be deleted first.
        File.Delete(archive);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) zip.CreateEntry("Plugins/ok.txt").Open().Dispose();
        // Folders named in the entries are created as needed, so Plugins/ok.txt ends up under
        // good/Plugins.
        ReleaseProtocol.Extract(archive, Path.Combine(directory, "good"));
        Assert.True(File.Exists(Path.Combine(directory, "good", "Plugins", "ok.txt")));
    }
}
