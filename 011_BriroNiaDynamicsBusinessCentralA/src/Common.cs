using System.Composition;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Common;

[AttributeUsage(AttributeTargets.Class), MetadataAttribute]
public sealed class AgentPluginAttribute(string rootPath) : ExportAttribute(typeof(IAgentPlugin))
{
    public string RootPath {
      get;
    } = rootPath;
}

public static class AgentStopSignal
{
  public static async Task WaitAsync(string path, CancellationToken cancellationToken)
  {
    // Polls every 200 ms and returns at once if the file already exists. Cancellation ends the
    // wait with an exception.
    while (!File.Exists(path))
      await Task.Delay(200, cancellationToken);
  }
}

[AttributeUsage(AttributeTargets.Method), MetadataAttribute]
public sealed class PluginMethodAttribute(string httpMethod) : Attribute
{
  public string HttpMethod {
    get;
  } = httpMethod;
}
public sealed record AgentPackage(string Archive,string Sha256,string Executable);
public sealed record AgentRelease(string Version,int ProtocolVersion,DateTimeOffset Published,Dictionary<string,AgentPackage> Packages);

public static class ReleaseProtocol
{
 public const long MaximumArchiveBytes=512L*1024L*1024L;public static string Sign(byte[] manifest,string privatePem){using var rsa=RSA.Create();rsa.ImportFromPem(privatePem);if(rsa.KeySize<3072)throw new InvalidDataException("Release-Schluessel muss mindestens 3072 Bit haben.");return Convert.ToBase64String(rsa.SignData(manifest,HashAlgorithmName.SHA256,RSASignaturePadding.Pss));}
 /// <summary>
 /// The size cap and signature are checked before any JSON is parsed, so unsigned bytes never reach
 /// the deserializer. Archive and executable must be bare file names, and the hash must be 64 hex
 /// characters.
 /// </summary>
 public static AgentRelease Verify(byte[] manifest,string signature,string publicPem){if(manifest.Length>64*1024)throw new InvalidDataException("Release-Manifest ist zu gross.");using var rsa=RSA.Create();rsa.ImportFromPem(publicPem);if(rsa.KeySize<3072||!rsa.VerifyData(manifest,Convert.FromBase64String(signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException("Release-Signatur ist ungueltig.");var release=JsonSerializer.Deserialize<AgentRelease>(manifest)??throw new InvalidDataException("Release-Manifest ist leer.");if(release.ProtocolVersion!=1||!Version.TryParse(release.Version,out _)||release.Packages==null)throw new InvalidDataException("Release-Vertrag oder Version ungueltig.");foreach(var package in release.Packages.Values)if(package==null||!Name(package.Archive)||!Name(package.Executable)||package.Sha256==null||package.Sha256.Length!=64||!package.Sha256.All(Uri.IsHexDigit))throw new InvalidDataException("Release-Paketangaben ungueltig.");return release;}
 /// <summary>
 /// Throws on an unparsable version. Compares numerically, so "1.10" is newer than "1.9", and
 /// "1.2.0" is newer than "1.2".
 /// </summary>
 public static bool IsNewer(string remote,string current)=>Version.Parse(remote)>Version.Parse(current);
 /// <summary>
 /// ToHexString yields upper case, so the comparison ignores case.
 /// </summary>
 public static void VerifyArchive(string path,string expected){using var f=File.OpenRead(path);if(f.Length>MaximumArchiveBytes)throw new InvalidDataException("Release-Archiv ist zu gross.");var actual=Convert.ToHexString(SHA256.HashData(f));if(!string.Equals(expected,actual,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Release-Paket-Hash stimmt nicht ueberein.");}
 /// <summary>
 /// Both limits are checked before anything is written. The root carries a trailing separator so a
 /// sibling such as "dest2" cannot pass the prefix check. Entries whose Unix mode marks a symlink
 /// are rejected, and extraction throws rather than overwrite an existing file or a duplicate
 /// entry.
 /// </summary>
 public static void Extract(string archivePath,string destination){string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination))+Path.DirectorySeparatorChar;Directory.CreateDirectory(destination);using var a=ZipFile.OpenRead(archivePath);if(a.Entries.Count>10000||a.Entries.Sum(entry=>entry.Length)>1024L*1024L*1024L)throw new InvalidDataException("Release-Archiv ueberschreitet die Entpackgrenzen.");foreach(var e in a.Entries){string name=e.FullName.Replace('\\','/');if(name.StartsWith('/')||name.Contains(':')||name.Split('/').Contains("..")||((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("Unsicherer Pfad oder Symlink im Release-Archiv.");var target=Path.GetFullPath(Path.Combine(destination,name));if(!target.StartsWith(root,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal))throw new InvalidDataException("Release-Pfad verlaesst das Zielverzeichnis.");if(name.EndsWith('/'))Directory.CreateDirectory(target);else{Directory.CreateDirectory(Path.GetDirectoryName(target)!);e.ExtractToFile(target,false);}}}
 static bool Name(string? value)=>!string.IsNullOrWhiteSpace(value)&&value!="."&&value!=".."&&value.IndexOfAny(['/','\\',':'])<0;
}
