/*
 * Recognizes a capture tool only when it is named "ShareX" and both its executable and the
 * ShareX.dll beside it hash to one recorded row of the release table. Match checks the sizes
 * first, hashes the executable to pick a row, then compares the library's hash with that row's
 * third item. Any exception yields false.
 */
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms.VisualStyles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace CourseDocuments;

/// <summary>
/// 只用记录过的不可变摘要匹配 ShareX 20.2.0/21.0.0。
/// </summary>
internal static class ReaderCaptureReleases
{
  internal static bool Match(string tool, string path)
  {
    if (tool != "ShareX") return false;
    try
    {
      var target = new FileInfo(path);
      var library = Path.Combine(target.DirectoryName!, "ShareX.dll");
      var companion = new FileInfo(library);
      // The caps are 16 MiB (16 << 20 = 16,777,216 bytes) and 64 MiB, which bound the hashing
      // work.
      if (target.Length > 16 << 20 || !companion.Exists ||
        companion.Length > 64 << 20) return false;
      using var stream = File.OpenRead(path);
      var hash = Convert.ToHexString(SHA256.HashData(stream));
      var known = ShareX.FirstOrDefault(release => release.Item2 == hash);
      // A default tuple has a null Item2, so a null here means no row matched the executable hash.
      if (known.Item2 == null) return false;
      using var companionStream = File.OpenRead(library);
      return Convert.ToHexString(SHA256.HashData(companionStream)) == known.Item3;
    }
    catch { return false; }
  }
  /// <summary>
  /// Each row holds a version label, the executable hash and the library hash, in uppercase hex to
  /// match Convert.ToHexString.
  /// </summary>
  internal static readonly (string, string, string)[] ShareX = [
    ("20.2.0", "3EBC2819993EE7D61FAA8D6FECA14FDF2E4CD9124480043454EF0DD1FD294537",
      "BBEE95CB326ED891302B76A9BB659497717A3AD83812D01AA098C542C2DD5634"),
    ("21.0.0", "725F7A09F65BBD538C5AB038E41E19B300F00710BCB84EDCA19E64A8038B2EE3",
      "EAE64FC357B3548B561B3C02820A552AC7264450971BA1E4C892C8455C9A7190")];
}
