/*
 * Finds, downloads, verifies and stages a newer reader build, and checks install layout and
 * hand-off targets. Prepare wraps PrepareCore and stores the last reached stage name under
 * "UpdateStage" in the exception's Data for any failure except cancellation. PrepareCore validates
 * the origin and reads a signed cached pointer. It fetches the signed latest-release feed with one
 * retry and rejects rollbacks. It then reuses a validated version directory, patches the running
 * executable with a delta, or downloads the full archive. Finally it replaces active-update.json
 * with the new envelope through a temporary file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms.VisualStyles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CourseDocuments;

internal static class ReaderClientUpdate
{
  /// <summary>
  /// Throws when the candidate is the running file (paths compared case-insensitively after
  /// normalization), or when its file name and file version disagree.
  /// </summary>
  public static void RequireHandoff(string running, string candidate,
    Func<string, string>? readVersion = null)
  {
    if (string.Equals(Path.GetFullPath(running), Path.GetFullPath(candidate),
      StringComparison.OrdinalIgnoreCase))
    {
      throw new InvalidDataException(
        "更新程序重复指向当前版本，已停止重复启动。请从官网下载最新版覆盖安装，原有记录保留。");
    }
    var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(candidate),
      @"^越造阅读器-(\d+\.\d+\.\d+)\.exe$");
    // readVersion can be injected in place of reading FileVersion from file metadata; a null or
    // unparsable version fails TryParse and throws.
    var parse = readVersion ?? (f => FileVersionInfo.GetVersionInfo(f).FileVersion);
    var v = parse(candidate);
    // Example: FileVersion "2.3" parses with Build -1, which Math.Max turns into 0, giving
    // "2.3.0". That matches a file named 越造阅读器-2.3.0.exe.
    if (!m.Success || !Version.TryParse(v, out var version) ||
      new Version(version.Major, version.Minor, Math.Max(0, version.Build)).ToString()
        != m.Groups[1].Value)
    {
      throw new InvalidDataException(
        "更新包的程序版本与发布信息不一致，已停止启动。请从官网下载最新版覆盖安装，原有记录保留。");
    }
  }
  /// <summary>
  /// Walks from the full path up to the root and throws on any existing element that is a reparse
  /// point; elements that do not exist are skipped.
  /// </summary>
  static void NoLinks(string path)
  {
    for (var p = Path.GetFullPath(path);
      p != null; p = Path.GetDirectoryName(p))
      if ((File.Exists(p) || Directory.Exists(p)) &&
          (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
        throw new IOException("更新位置包含链接，请从官网重新安装。");
  }
  public static string InstallationCache(string executableDirectory,
    string fallback, string publicKey)
  {
    var executableFull = Path.TrimEndingDirectorySeparator(
      Path.GetFullPath(executableDirectory));
    var parent = Path.GetDirectoryName(executableFull);
    var owner = parent == null ? null : Path.GetDirectoryName(parent);
    if (owner == null ||
      Path.GetFileName(parent) is not ("versions" or "updates") ||
      !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(executableFull),
        @"^\d+\.\d+\.\d+-[a-f0-9]{12}$") ||
      !File.Exists(Path.Combine(owner, "active.json")))
    {
      return fallback;
    }
    // Owner must be on a drive root such as "C:\" (root length 3) and must not be that root
    // itself; UNC paths are rejected.
    if (owner.StartsWith(@"\\", StringComparison.Ordinal) ||
      Path.GetPathRoot(owner)?.Length != 3 || owner.Length <= 3)
    {
      throw new IOException("安装位置无效，请重新安装阅读器。");
    }
    var updates = Path.Combine(owner, "updates");
    // Both the executable directory and the updates path are checked from the leaf up to the root.
    foreach (var p in new[] { executableFull, updates })
      for (var ancestor = p; ancestor != null; ancestor = Path.GetDirectoryName(ancestor))
        if ((File.Exists(ancestor) || Directory.Exists(ancestor)) &&
            (File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
          throw new IOException("安装位置包含链接。");
    var pointer = Path.Combine(owner, "active.json");
    // The pointer is capped at 64 KiB. Its signature failure propagates instead of falling back,
    // so a tampered pointer stops startup.
    if ((File.GetAttributes(pointer) & FileAttributes.ReparsePoint) != 0 ||
      new FileInfo(pointer).Length > 65536)
      throw new InvalidDataException();
    using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(pointer));
    ReaderUpdatePackage.VerifyEnvelope(
      document.RootElement.GetProperty("update"), publicKey);
    return updates;
  }
  /// <summary>先到站了解新版，只有发现真实新版时才请求下载确认。</summary>
  public static async Task<string?> Prepare(
    HttpClient client, Uri origin, string publicKey, Version current,
    string directory, Action<string> status, CancellationToken token,
    string? currentRelease = null, string? sourceExecutable = null)
  {
    // Starts as "update-cache" because reading the cache happens before PrepareCore reports any
    // stage; the lambda overwrites it as work advances.
    var stage = "update-cache";
    try
    {
      return await PrepareCore(client, origin, publicKey, current, directory,
        status, token, currentRelease, value => stage = value,
        sourceExecutable ?? Environment.ProcessPath);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      ex.Data["UpdateStage"] = stage;
      throw;
    }
  }
  static async Task<string?> PrepareCore(
    HttpClient client, Uri origin, string publicKey, Version current,
    string directory, Action<string> status, CancellationToken token,
    string? currentRelease, Action<string> stage, string? sourceExecutable)
  {
    // The origin must be a bare HTTPS site root with no credentials, path, query or fragment.
    if (origin.Scheme != "https" || !string.IsNullOrEmpty(origin.UserInfo) ||
      origin.AbsolutePath != "/" || origin.Query.Length > 0 ||
      origin.Fragment.Length > 0)
    {
      throw new InvalidDataException("更新源必须是 HTTPS 网站。");
    }
    // cachedVersion is set only when the cached envelope verifies and is newer than the running
    // version; it then becomes a floor for the rollback check.
    Version? cachedVersion = null;
    var cacheFile = Path.Combine(directory, "active-update.json");
    NoLinks(directory);
    NoLinks(cacheFile);
    if (File.Exists(cacheFile))
    {
      try
      {
        if (new FileInfo(cacheFile).Length > 32768)
          throw new InvalidDataException("更新缓存信息错误。");
        using var cached = System.Text.Json.JsonDocument.Parse(
          File.ReadAllText(cacheFile));
        var cachedRelease = ReaderUpdatePackage.VerifyEnvelope(cached.RootElement,
          publicKey);
        if (ReaderUpdatePackage.IsNewer(cachedRelease, current))
          cachedVersion = Version.Parse(cachedRelease.version);
      }
      catch (Exception ex) when (ex is IOException or InvalidDataException or
        System.Security.Cryptography.CryptographicException or
        System.Text.Json.JsonException or FormatException or
        KeyNotFoundException or InvalidOperationException)
      {
        status("本机更新缓存需要修复，正在重新核对官方版本…");
      }
    }
    status("正在检查阅读器新版本…");
    stage("update-metadata");
    System.Text.Json.JsonDocument feed;
    // Each attempt gets 6 seconds linked to the caller's token. On attempt 0, a timeout or a
    // transient error (no status, 5xx, 408) is followed by a status message and a 600 ms delay,
    // then a retry. On attempt 1 these throw IOException, and other HTTP errors throw it at once.
    for (var attempt = 0; ; attempt++)
    {
      using var limited = CancellationTokenSource.CreateLinkedTokenSource(token);
      limited.CancelAfter(TimeSpan.FromSeconds(6));
      try
      {
        using var response = await client.GetAsync(
          new Uri(origin, "/api/downloads/latest"), limited.Token);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(limited.Token);
        feed = System.Text.Json.JsonDocument.Parse(bytes);
        break;
      }
      catch (OperationCanceledException) when (!token.IsCancellationRequested)
      {
        if (attempt >= 1)
          throw new IOException("检查更新超时，请联网后重试。");
      }
      catch (HttpRequestException ex) when
        (attempt < 1 && (ex.StatusCode == null || (int?)ex.StatusCode >= 500 ||
          ex.StatusCode == HttpStatusCode.RequestTimeout))
      {
      }
      catch (HttpRequestException ex)
      {
        throw new IOException("无法核对最新版本，请检查网络后重试。", ex);
      }
      status("暂时无法连接更新服务，正在自动重试…");
      await Task.Delay(600, token);
    }
    using var document = feed;
    stage("update-feed-signature");
    // GetProperty throws KeyNotFoundException when "windows" is absent.
    var windows = document.RootElement.GetProperty("windows");
    if (!windows.TryGetProperty("update", out var envelope))
    {
      throw new InvalidDataException("更新信息缺少可信签名，请稍后重试。");
    }
    var release = ReaderUpdatePackage.VerifyEnvelope(envelope, publicKey);
    var target = new Version(release.version);
    // The running version is cut to three parts so it compares equal to a three-part release
    // version; 2.3 becomes 2.3.0.
    var local = new Version(current.Major, current.Minor,
      Math.Max(0, current.Build));
    if (target < local || cachedVersion != null && target < cachedVersion)
    {
      throw new InvalidDataException(
        "发布信息发生版本回退，请从官网下载最新版或联系管理员。");
    }
    // An equal version returns null unless currentRelease is given and differs, which lets a
    // re-issued build of the same version install.
    if (target == local && (currentRelease == null ||
      release.release == currentRelease))
    {
      ReaderJourney.Record("update_current");
      return null;
    }
    Directory.CreateDirectory(directory); //RP: 锁先于扫描，避免另一个进程边删边补。
    // The lock lasts until the method returns, covering the scan, the download and the pointer
    // write.
    using var cleanup = ReaderVersionCleanup.Lock(directory);
    stage("update-cache-verify");
    // Folder name is the version, a dash and the first 12 chars of sha256, e.g. "2.4.0-" followed
    // by those 12 chars.
    var versionDirectory = Path.Combine(directory,
      release.version + "-" + release.sha256[..12]);
    var executablePath = (string?)null;
    NoLinks(versionDirectory);
    var cachedTarget = false;
    if (Directory.Exists(versionDirectory))
    {
      try
      {
        ReaderUpdatePackage.ValidateInstalled(
          versionDirectory, release, publicKey);
        cachedTarget = true;
      }
      catch (Exception ex) when (ex is IOException or InvalidDataException or
        System.Security.Cryptography.CryptographicException or
        System.Text.Json.JsonException or FormatException or
        KeyNotFoundException or InvalidOperationException)
      {
        for (var ancestor = versionDirectory;
          ancestor != null; ancestor = Path.GetDirectoryName(ancestor))
          if ((File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("更新位置包含链接，请从官网重新安装。");
        // A folder that fails validation is renamed aside with a random suffix rather than
        // deleted, freeing the name for a fresh install.
        Directory.Move(versionDirectory,
          versionDirectory + "-" + Guid.NewGuid().ToString("N") +
          ".repair-backup");
        status("本机新版文件不完整，正在重新下载；原目录已保留。");
      }
    }
    if (cachedTarget)
    {
      executablePath = Path.Combine(versionDirectory, release.executable);
    }
    else if (release.deltas is { Length: > 0 } && sourceExecutable != null &&
      File.Exists(sourceExecutable))
    {
      var patch = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".partial");
      try
      {
        NoLinks(sourceExecutable);
        string baseHash;
        using (var input = File.OpenRead(sourceExecutable))
        {
          if (input.Length > 268435456)
            throw new InvalidDataException();
          baseHash = Convert.ToHexString(
            await System.Security.Cryptography.SHA256.HashDataAsync(input, token))
            .ToLowerInvariant();
        }
        var delta = release.deltas.FirstOrDefault(d =>
          d.baseSha256 == baseHash);
        // With no matching base, executablePath stays null and the full download below runs.
        if (delta != null)
        {
          stage("update-delta-download");
          status("正在下载变更的程序组件…");
          var deltaPath = "/downloads/" + delta.filename;
          ReaderJourney.Record("update_download_started");
          deltaPath += ReaderJourney.DownloadQuery;
          await ReaderDownloads.Download(client, new Uri(origin, deltaPath),
            patch, delta.size, bytes => status(
              $"正在下载程序更新… {bytes * 100 / delta.size}%"), token);
          ReaderJourney.Record("update_downloaded");
          stage("update-delta-verify");
          status("正在复用本机运行库并校验新版…");
          executablePath = await Task.Run(() => ReaderDeltaPackage.Install(
            patch, sourceExecutable, versionDirectory, release, delta,
            publicKey, token), token);
        }
      }
      catch (OperationCanceledException) when (!token.IsCancellationRequested)
      {
        status("增量下载超时，正在下载完整新版…");
      }
      catch (Exception ex) when (ex is IOException or InvalidDataException or
        System.Security.Cryptography.CryptographicException or
        System.Text.Json.JsonException or FormatException or
        HttpRequestException or KeyNotFoundException or
        InvalidOperationException)
      {
        status("增量更新未完成，正在下载完整新版…");
      }
      finally
      {
        try { File.Delete(patch); } catch { }
      }
    }
    // Failures on the full route propagate, and only the temporary archive is removed.
    if (executablePath == null)
    {
      var archive = Path.Combine(
        directory, Guid.NewGuid().ToString("N") + ".partial");
      try
      {
        stage("update-download");
        ReaderJourney.Record("update_download_started");
        var updatePath = "/downloads/" + release.filename;
        updatePath += ReaderJourney.DownloadQuery;
        await ReaderDownloads.Download(
          client, new Uri(origin, updatePath), archive,
          release.size, bytes => status(
            $"正在下载阅读器 {release.version}… {bytes * 100 / release.size}%"), token);
        ReaderJourney.Record("update_downloaded");
        stage("update-package-verify");
        status("正在校验并准备新版…");
        token.ThrowIfCancellationRequested();
        executablePath = await Task.Run(() => ReaderUpdatePackage.Extract(
          archive, versionDirectory, release, publicKey), token);
      }
      finally
      {
        try { File.Delete(archive); } catch { }
      }
    }
    ReaderJourney.Record("update_verified");
    token.ThrowIfCancellationRequested();
    stage("update-pointer");
    // The envelope is written to a unique partial file and then moved over the pointer, so the
    // pointer file is only ever replaced by a fully written copy. The finally block removes the
    // partial if the move did not happen.
    var pending = cacheFile + "-" + Guid.NewGuid().ToString("N") + ".partial";
    try
    {
      await File.WriteAllTextAsync(pending, envelope.GetRawText(), token);
      File.Move(pending, cacheFile, true);
    }
    finally
    {
      if (File.Exists(pending)) File.Delete(pending);
    }
    return executablePath;
  }
}
