/*
 * Removes superseded reader version folders and stale partial leftovers once the UI has started,
 * and may rewrite active.json so it names the running delta-updated version. AfterStartup first
 * checks the running executable against its signed manifest. When that executable sits in a
 * versions or updates folder whose grandparent holds active.json, AfterStartup keeps the active
 * release's folder and calls PromoteLauncher. Each kept pool is then held under the exclusive lock
 * file from Lock, and its older signed version folders are emptied one file at a time. Every path
 * goes through NoLinks or Child first, and the expected I/O, parse and signature failures are
 * counted as deferred rather than thrown.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseDocuments;
internal static class ReaderVersionCleanup
{
 /// <summary>
 /// PromoteLauncher uses this to hard-link staged files on Windows; when it returns false, the file
 /// is copied instead.
 /// </summary>
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool CreateHardLink(string file,string existing,nint attributes);
 /// <summary>
 /// Matches the names built by Id, such as "1.2.3-0123456789ab"; group 1 holds the version that
 /// AfterStartup compares with the running one.
 /// </summary>
 static readonly Regex VersionDirectory = new(@"^(\d{1,5}\.\d{1,5}\.\d{1,5})-[a-f0-9]{12}$");
 /// <summary>
 /// Matches the staging folders PromoteLauncher creates: an Id, then "-", a 32-hex Guid in "N"
 /// format, and ".partial".
 /// </summary>
 static readonly Regex PartialDirectory = new(@"^(\d{1,5}\.\d{1,5}\.\d{1,5})-[a-f0-9]{12}-[a-f0-9]{32}\.partial$");
 /// <summary>
 /// Top-level temporary files: either a bare 32-hex name or an "active-update.json-" prefix, in
 /// both cases ending in ".partial".
 /// </summary>
 static readonly Regex PartialFile = new(@"^(?:[a-f0-9]{32}|active-update\.json-[a-f0-9]{32})\.partial$");
 /// <summary>
 /// A partial file or folder must be older than this before AfterStartup deletes it; Stale checks
 /// both of its timestamps.
 /// </summary>
 static readonly TimeSpan ResidueGrace = TimeSpan.FromHours(24);
 /// <summary>
 /// Throws unless the path is absolute, is not a UNC share, is not a bare root and, on Windows,
 /// sits under a three-character drive root such as "C:\". It then walks from the path up to its
 /// root and throws if any existing part is a reparse point, so links and junctions cannot redirect
 /// the deletes.
 /// </summary>
 public static void NoLinks(string path){var full=Path.GetFullPath(path);if(!Path.IsPathFullyQualified(path)||full.StartsWith(@"\\",StringComparison.Ordinal)||full.Length<=Path.GetPathRoot(full)!.Length||(OperatingSystem.IsWindows()&&Path.GetPathRoot(full)!.Length!=3))throw new IOException("Unsafe cleanup location.");for(var p=full;p!=null;p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked cleanup location.");}
 /// <summary>
 /// FileShare.None makes a second opener fail with IOException while the returned stream is held,
 /// and DeleteOnClose removes the lock file on dispose. Callers hold the stream in a using block
 /// for the whole operation.
 /// </summary>
 public static FileStream Lock(string pool){NoLinks(pool);Directory.CreateDirectory(pool);var file=Path.Combine(pool,".update-maintenance.lock");NoLinks(file);return new FileStream(file,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,4096,FileOptions.DeleteOnClose);}
 /// <summary>
 /// The size is checked before reading, so an oversized file throws InvalidDataException without
 /// being loaded.
 /// </summary>
 static JsonDocument ReadJson(string file,long limit){NoLinks(file);if(new FileInfo(file).Length>limit)throw new InvalidDataException();return JsonDocument.Parse(File.ReadAllBytes(file));}
 /// <summary>
 /// Returns true only when reader.integrity.json's base64 payload has a valid SHA-256 ECDSA
 /// signature, in fixed-field format, under the given SubjectPublicKeyInfo key. The payload must
 /// also declare schema 1 with testing false and give a 64-hex mainSha256. If an executable is
 /// passed and exists, it must be at most 256 MiB and hash to that value, compared
 /// case-insensitively. Malformed JSON or base64 throws instead of returning false.
 /// </summary>
 static bool Manifest(string directory,string key,string? executable=null){using var doc=ReadJson(Path.Combine(directory,"reader.integrity.json"),1048576);var outer=doc.RootElement;var payloadBytes=Convert.FromBase64String(outer.GetProperty("payload").GetString()!);using var dsa=System.Security.Cryptography.ECDsa.Create();dsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key),out _);if(!dsa.VerifyData(payloadBytes,Convert.FromBase64String(outer.GetProperty("signature").GetString()!),System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))return false;using var payload=JsonDocument.Parse(payloadBytes);var p=payload.RootElement;if(p.GetProperty("schema").GetInt32()!=1||p.GetProperty("testing").GetBoolean())return false;var hash=p.GetProperty("mainSha256").GetString();if(!Regex.IsMatch(hash??"",@"^[a-fA-F0-9]{64}$"))return false;if(executable!=null&&File.Exists(executable)){NoLinks(executable);if(new FileInfo(executable).Length>268435456)return false;using var stream=File.OpenRead(executable);if(!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(hash,StringComparison.OrdinalIgnoreCase))return false;}return true;}
 /// <summary>
 /// Builds the folder name from the version, a hyphen and the first 12 characters of sha256:
 /// version "2.0.1" with hash "0123456789abcdef…" gives "2.0.1-0123456789ab".
 /// </summary>
 static string Id(ReaderRelease r)=>r.version+"-"+r.sha256[..12];
 /// <summary>
 /// Accepts only a name that resolves directly inside pool, so "..\x" or "a\b" throws. The
 /// comparison ignores case and any trailing separator on pool.
 /// </summary>
 static string Child(string pool,string name){var path=Path.GetFullPath(Path.Combine(pool,name));if(!string.Equals(Path.GetDirectoryName(path),Path.TrimEndingDirectorySeparator(Path.GetFullPath(pool)),StringComparison.OrdinalIgnoreCase))throw new IOException("Cleanup escaped pool.");NoLinks(path);return path;}
 /// <summary>
 /// Opening with FileShare.None first fails if another process still has the file open, and that
 /// case is counted as deferred. The byte count is the length read before deletion.
 /// </summary>
 static void DeleteOwnedFile(string directory,string name,ReaderCleanupResult result){var file=Child(directory,name);if(!File.Exists(file))return;try{var length=new FileInfo(file).Length;using(new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}NoLinks(file);File.Delete(file);result.DeletedFiles++;result.DeletedBytes+=length;}catch(IOException){result.DeferredFiles++;}catch(UnauthorizedAccessException){result.DeferredFiles++;}}
 /// <summary>
 /// Both the last-write time and the creation time must be more than 24 hours before now.
 /// </summary>
 static bool Stale(string path,DateTime now)=>File.GetLastWriteTimeUtc(path)<now-ResidueGrace&&File.GetCreationTimeUtc(path)<now-ResidueGrace;
 /// <summary>
 /// Returns the versions folder holding the running release after active.json has been rewritten to
 /// name it, or null if any precondition fails. own is the running folder and root is the folder
 /// holding active.json.
 /// </summary>
 static string? PromoteLauncher(string own,string root,ReaderRelease baseline,string key,string version){
  string Hash(string file){NoLinks(file);using var s=File.OpenRead(file);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s));}
  var pool=Path.Combine(root,"versions");var update=Path.Combine(root,"updates","active-update.json");var activeFile=Path.Combine(root,"active.json");
  if(!File.Exists(update))return null;
  // The update pointer is capped at 32 KiB, and its envelope must verify with the key.
  using var final=ReadJson(update,32_768);var release=ReaderUpdatePackage.VerifyEnvelope(final.RootElement,key);
  // The pending update must carry deltas, equal the running version and be newer than the baseline
  // from active.json, for example baseline 1.2.0 with running 1.3.0.
  if(!(release.deltas?.Length>0)||release.version!=version||Version.Parse(release.version)<=Version.Parse(baseline.version))return null;ReaderUpdatePackage.ValidateInstalled(own,release,key);
  // The baseline's DorvoRa.exe must match the root-level executable by SHA-256 before anything is
  // staged. The pool lock is held until the method returns.
  var previous=Child(Child(pool,Id(baseline)),"DorvoRa.exe");var currentUninstaller=Child(root,"卸载越造阅读器.exe");if(!File.Exists(previous)||!File.Exists(currentUninstaller))return null;if(Hash(previous)!=Hash(currentUninstaller))return null;using var installer=Lock(pool);
  // The old active.json is kept as raw bytes so the later rewrite can detect a concurrent change;
  // its update must still describe the baseline.
  var oldBytes=File.ReadAllBytes(activeFile);using(var old=JsonDocument.Parse(oldBytes)){var oldRelease=ReaderUpdatePackage.VerifyEnvelope(old.RootElement.GetProperty("update"),key);if(oldRelease.release!=baseline.release||oldRelease.mainSha256!=baseline.mainSha256||oldRelease.version!=baseline.version)return null;}
  var destination=Child(pool,Id(release));
  // Files are assembled in a Guid-named .partial folder and moved into place only after
  // ValidateInstalled passes, so the destination never appears half-filled. The finally block
  // removes the staging folder if it still exists, whether or not the move happened.
  if(!Directory.Exists(destination)){var staging=destination+"-"+Guid.NewGuid().ToString("N")+".partial";Directory.CreateDirectory(staging);try{foreach(var name in new[]{release.executable,"reader.integrity.json","使用说明.txt","DorvoRa.exe"}){var source=name=="DorvoRa.exe"?previous:Child(own,name);NoLinks(source);var target=Child(staging,name);if(!(OperatingSystem.IsWindows()&&CreateHardLink(target,source,IntPtr.Zero)))File.Copy(source,target);}ReaderUpdatePackage.ValidateInstalled(staging,release,key);Directory.Move(staging,destination);}finally{if(Directory.Exists(staging)){foreach(var file in Directory.EnumerateFiles(staging)){NoLinks(file);File.Delete(file);}Directory.Delete(staging,false);}}}
  // This check also runs when the destination already existed before this call, so its contents
  // are validated either way.
  ReaderUpdatePackage.ValidateInstalled(destination,release,key);if(Hash(Child(destination,"DorvoRa.exe"))!=Hash(currentUninstaller))return null;
  // Starts from the old active.json so its other properties survive, then swaps in the new update
  // envelope and the release fields.
  var updated=System.Text.Json.Nodes.JsonNode.Parse(oldBytes)!.AsObject();updated["update"]=System.Text.Json.Nodes.JsonNode.Parse(final.RootElement.GetRawText());updated["launcherPromoted"]=true;updated["version"]=release.version;updated["release"]=release.release;updated["filename"]=release.filename;updated["size"]=release.size;updated["sha256"]=release.sha256;
  // The byte comparison just before the move makes any change to active.json since it was read
  // abort with IOException instead of being overwritten.
  var partial=activeFile+"-"+Guid.NewGuid().ToString("N")+".partial";try{NoLinks(partial);File.WriteAllText(partial,updated.ToJsonString());NoLinks(activeFile);if(!File.ReadAllBytes(activeFile).SequenceEqual(oldBytes))throw new IOException("安装启动位置已变化。");File.Move(partial,activeFile,true);}finally{if(File.Exists(partial))File.Delete(partial);}
  return destination;
 }
 /// <summary>
 /// Returns an empty report, with Started false, until the UI is ready or when the running
 /// executable fails its manifest check.
 /// </summary>
 public static ReaderCleanupResult AfterStartup(bool uiReady,string executable,string fallbackPool,string key,string version,DateTime? utcNow=null){var report=new ReaderCleanupResult();if(!uiReady)return report;try{NoLinks(executable);var current=Path.GetDirectoryName(Path.GetFullPath(executable))!;if(!File.Exists(executable)||!Version.TryParse(version,out var versionNumber)||!Manifest(current,key,executable))return report;
 var owners=new HashSet<string>(StringComparer.OrdinalIgnoreCase){current};var protectedDirectories=new HashSet<string>(StringComparer.OrdinalIgnoreCase){Path.GetFullPath(fallbackPool)};var parent=Path.GetDirectoryName(current);var grandparent=parent==null?null:Path.GetDirectoryName(parent);
 if(parent!=null&&grandparent!=null&&(Path.GetFileName(parent)is"versions"or"updates")&&VersionDirectory.IsMatch(Path.GetFileName(current))&&File.Exists(Path.Combine(grandparent,"active.json"))){using var active=ReadJson(Path.Combine(grandparent,"active.json"),65_536);var release=ReaderUpdatePackage.VerifyEnvelope(active.RootElement.GetProperty("update"),key);var pool=Child(Path.Combine(grandparent,"versions"),Id(release));ReaderUpdatePackage.ValidateInstalled(pool,release,key);owners.Add(pool);
  // A failed promotion is counted as deferred, and cleanup continues.
  try{var promoted=PromoteLauncher(current,grandparent,release,key,version);if(promoted!=null){owners.Add(promoted);report.LauncherPromoted=true;}}catch(Exception e)when(SafeFailure(e)){report.DeferredFiles++;}
  protectedDirectories.Add(Path.Combine(grandparent,"versions"));protectedDirectories.Add(Path.Combine(grandparent,"updates"));}report.Started=true;var now=utcNow??DateTime.UtcNow;
  // The lock stops two cleanups running in one pool at once. A release named by the pool's
  // active-update.json is also kept.
  foreach(var directory in protectedDirectories){try{NoLinks(directory);if(!Directory.Exists(directory))continue;using var gate=Lock(directory);var protectedChildren=new HashSet<string>(owners,StringComparer.OrdinalIgnoreCase);var pointer=Path.Combine(directory,"active-update.json");if(File.Exists(pointer)){using var doc=ReadJson(pointer,32_768);var release=ReaderUpdatePackage.VerifyEnvelope(doc.RootElement,key);protectedChildren.Add(Child(directory,Id(release)));}
   // Skips kept folders and any version newer than the running one: running 1.4.0 keeps 1.5.0 but
   // may remove 1.3.2. Partial folders must be stale, and complete ones need a valid manifest for
   // 越造阅读器-<version>.exe. The executable is deleted first; if it remains, the manifest and notes
   // stay, so the folder is still recognised on a later pass.
   foreach(var child in Directory.EnumerateDirectories(directory)){try{NoLinks(child);if(protectedChildren.Contains(child))continue;var name=Path.GetFileName(child);var match=VersionDirectory.Match(name);var partialDirectory=false;if(!match.Success){match=PartialDirectory.Match(name);partialDirectory=true;}if(!match.Success||!Version.TryParse(match.Groups[1].Value,out var residueVersion)||residueVersion>versionNumber)continue;if(partialDirectory&&!Stale(child,now))continue;var exe="越造阅读器-"+match.Groups[1].Value+".exe";if(!partialDirectory&&!File.Exists(Path.Combine(child,"reader.integrity.json")))continue;if(!partialDirectory&&!Manifest(child,key,Path.Combine(child,exe)))continue;DeleteOwnedFile(child,exe,report);if(File.Exists(Path.Combine(child,exe)))continue;DeleteOwnedFile(child,"reader.integrity.json",report);DeleteOwnedFile(child,"使用说明.txt",report);
    // The folder itself is removed only once it is empty.
    NoLinks(child);if(!Directory.EnumerateFileSystemEntries(child).Any())Directory.Delete(child,false);}catch(Exception e)when(SafeFailure(e)){report.DeferredFiles++;}}
   // At the pool's top level, only stale files matching PartialFile are deleted.
   foreach(var file in Directory.EnumerateFiles(directory)){try{var name=Path.GetFileName(file);if(PartialFile.IsMatch(name)&&Stale(file,now))DeleteOwnedFile(directory,name,report);}catch(Exception e)when(SafeFailure(e)){report.DeferredFiles++;}}}catch(Exception e)when(SafeFailure(e)){report.DeferredFiles++;}}
 }catch(Exception e)when(SafeFailure(e)){report.DeferredFiles++;}return report;
 }
 /// <summary>
 /// Exceptions of these types become a deferred count; any other type propagates to the caller.
 /// </summary>
 static bool SafeFailure(Exception e){return e is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException or FormatException or ArgumentException or InvalidOperationException or KeyNotFoundException;}
 /// <summary>
 /// Writes to a Guid-named temporary file and then moves it over the report, so the old report is
 /// replaced in one step. The temporary file is removed if the write or the move fails.
 /// </summary>
 public static void SaveReport(string file,ReaderCleanupResult report,string version){NoLinks(file);Directory.CreateDirectory(Path.GetDirectoryName(file)!);var partial=file+"-"+Guid.NewGuid().ToString("N")+".partial";try{File.WriteAllText(partial,JsonSerializer.Serialize(new{version,savedAt=DateTimeOffset.UtcNow,report}));File.Move(partial,file,true);}finally{if(File.Exists(partial))File.Delete(partial);}}
}
/// <summary>
/// What one AfterStartup pass removed or deferred; properties so SaveReport serialises them.
/// </summary>
internal sealed class ReaderCleanupResult{public int DeletedFiles{get;set;}public long DeletedBytes{get;set;}public int DeferredFiles{get;set;}public bool LauncherPromoted{get;set;}public bool Started{get;set;}}
