using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CourseDocuments;
internal static class ReaderDeltaPackage
{
 private static void NoLinks(string file){for(var p=Path.GetFullPath(file);p!=null;p=Path.GetDirectoryName(p)){if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("增量更新位置包含链接。");}}
 private static bool Hex(string value)=>Regex.IsMatch(value??"","^[a-f0-9]{64}$");
 public static string Install(string patch,string source,string destination,ReaderRelease release,ReaderDeltaOffer offer,string publicKey,CancellationToken token)
 {
  token.ThrowIfCancellationRequested();NoLinks(source);NoLinks(destination);NoLinks(patch);
  using(var pf=File.OpenRead(patch)){if(pf.Length!=offer.size||!Convert.ToHexString(SHA256.HashData(pf)).Equals(offer.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("增量更新包摘要错误。");}
  using var before=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);if(before.Length>268435456L||!Convert.ToHexString(SHA256.HashData(before)).Equals(offer.baseSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("本机基础程序已变化。");
  using var zip=ZipFile.OpenRead(patch);
  byte[] Small(string name,int limit){var e=zip.GetEntry(name)??throw new InvalidDataException("增量文件缺失。");if(e.Length>limit)throw new InvalidDataException("增量文件过大。");using var s=e.Open();using var m=new MemoryStream();var b=new byte[8192];int n;while((n=s.Read(b))>0){if(m.Length+n>limit)throw new InvalidDataException("增量文件过大。");m.Write(b,0,n);}if(m.Length!=e.Length)throw new InvalidDataException();return m.ToArray();}
  var entryNames=new HashSet<string>(StringComparer.Ordinal);if(zip.Entries.Count<3||zip.Entries.Count>4100)throw new InvalidDataException("增量文件数量错误。");foreach(var entry in zip.Entries){if(!entryNames.Add(entry.FullName)||entry.Length<0||entry.Length>268435456L||(entry.ExternalAttributes>>16&0xF000)==0xA000)throw new InvalidDataException("增量文件无效。");}
  var recipe=JsonSerializer.Deserialize<ReaderDeltaRecipe>(Small("delta.json",1048576))??throw new InvalidDataException();
  if(recipe.schema!=1||recipe.baseSha256!=offer.baseSha256||recipe.targetSha256!=release.mainSha256||recipe.targetSize<=0||recipe.targetSize>268435456L||recipe.operations==null||recipe.operations.Length>4096||recipe.operations.Length==0)throw new InvalidDataException("增量目标不匹配。");
  var required=new HashSet<string>(new[]{"delta.json","reader.integrity.json","使用说明.txt"},StringComparer.Ordinal);long total=0;
  foreach(var op in recipe.operations){if(op==null||op.size<=0||op.size>recipe.targetSize-total||!Hex(op.sha256)||op.sourceOffset.HasValue!=(op.entry==null))throw new InvalidDataException("增量操作无效。");total+=op.size;
   if(op.sourceOffset is long off){if(off<0||off>before.Length-op.size)throw new InvalidDataException("增量复制越界。");}else if(!Regex.IsMatch(op.entry!,"^data/[0-9]{4}$")||!required.Add(op.entry!)||zip.GetEntry(op.entry!)?.Length!=op.size)throw new InvalidDataException("增量数据无效。");}
  if(total!=recipe.targetSize||!required.SetEquals(entryNames))throw new InvalidDataException("增量清单不完整。");
  var integrity=Small("reader.integrity.json",1048576);var usage=Small("使用说明.txt",65536);
  if(Directory.Exists(destination)||File.Exists(destination))throw new IOException("更新目录已存在。");
  var temporary=destination+"-"+Guid.NewGuid().ToString("N")+".partial";Directory.CreateDirectory(temporary);
  try
  {
   using(var output=new FileStream(Path.Combine(temporary,release.executable),FileMode.CreateNew,FileAccess.Write,FileShare.None))
   {
    var buffer=new byte[65536];
    foreach(var op in recipe.operations)
    {
     token.ThrowIfCancellationRequested();Stream? entryStream=null;
     Stream input;if(op.sourceOffset is long offset){before.Position=offset;input=before;}else input=entryStream=zip.GetEntry(op.entry!)!.Open();
     try
     {
      using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var left=op.size;
      while(left>0){token.ThrowIfCancellationRequested();var n=input.Read(buffer,0,(int)Math.Min(buffer.Length,left));if(n==0)throw new InvalidDataException("增量数据中断。");hash.AppendData(buffer,0,n);output.Write(buffer,0,n);left-=n;}
      if(!Convert.ToHexString(hash.GetHashAndReset()).Equals(op.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("增量组件校验失败。");
     }
     finally{entryStream?.Dispose();}
    }
    output.Flush(true);
   }
   File.WriteAllBytes(Path.Combine(temporary,"reader.integrity.json"),integrity);File.WriteAllBytes(Path.Combine(temporary,"使用说明.txt"),usage);token.ThrowIfCancellationRequested();
   ReaderUpdatePackage.ValidateInstalled(temporary,release,publicKey);
   Directory.Move(temporary,destination);return Path.Combine(destination,release.executable);
  }
  finally{if(Directory.Exists(temporary))Directory.Delete(temporary,true);}
 }
}
