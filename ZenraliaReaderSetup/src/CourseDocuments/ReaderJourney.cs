using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseDocuments;

internal static class ReaderJourney {
  internal const string EnvironmentName = "ZENRALIA_RECOVERY_JOURNEY";
  internal static string? Id { get; private set; }
  internal static string? TestDirectory { get; set; }
  private static string Root => TestDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader", "support");
  private static string FileName => Path.Combine(Root, "recovery-journey.dat");
  private static readonly SemaphoreSlim flush = new(1, 1);
  private static bool Valid(string? id) => id is not null && Regex.IsMatch(id, "^[a-f0-9]{32}$");
  private static void NoLinks(string path) {
    for (var d = Path.GetFullPath(path); d is not null; d = Path.GetDirectoryName(d))
      if ((Directory.Exists(d) || File.Exists(d)) && File.GetAttributes(d).HasFlag(FileAttributes.ReparsePoint)) throw new IOException();
  }
  internal sealed record Receipt(string id, string stage, string code, string version, string release, string journeyId);
  private sealed class QueueState { public string? PendingJourney { get; set; } public DateTimeOffset PendingAt { get; set; } public List<Receipt> Events { get; set; } = []; }
  private static readonly object gate = new();
  private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
  private static readonly ConcurrentDictionary<string, DateTimeOffset> defer = [];
  private static System.Threading.Timer? timer;
  private static string? origin, version, release;
  private static Func<object, Task<byte[]>>? signed;

  private static T Store<T>(Func<QueueState, T> work, bool write = true) {
    lock (gate) {
      NoLinks(Root); Directory.CreateDirectory(Root);
      var lockFile = Path.Combine(Root, "recovery-journey.lock"); NoLinks(lockFile);
      using var _ = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
      NoLinks(FileName);
      var state = new QueueState();
      if (File.Exists(FileName)) {
        if (new FileInfo(FileName).Length > 262_144) throw new IOException();
        state = JsonSerializer.Deserialize<QueueState>(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)) ?? throw new IOException();
      }
      var result = work(state);
      if (write) {
        state.Events = state.Events.TakeLast(128).ToList();
        var data = System.Security.Cryptography.ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        var temp = FileName + "." + Guid.NewGuid().ToString("N") + ".partial";
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(true); } NoLinks(FileName); File.Move(temp, FileName, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
      }
      return result;
    }
  }
  internal static void Begin(string kind, string service, string v = "", string r = "", string? executable = null) {
    try {
      var uri = new Uri(service);
      if (uri.Scheme is not "https" || uri.AbsolutePath is not "/" || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0) return;
      origin = uri.GetLeftPart(UriPartial.Authority); version = v; release = r; signed = null;
      var inherited = Environment.GetEnvironmentVariable(EnvironmentName);
      Environment.SetEnvironmentVariable(EnvironmentName, null);
      var suffix = Regex.Match(Path.GetFileName(executable ?? Environment.ProcessPath ?? ""), @"-j([a-f0-9]{32})(?: \(\d+\))?\.exe$", RegexOptions.CultureInvariant);
      Id = Valid(inherited) ? inherited : suffix.Success ? suffix.Groups[1].Value : "";
      if (!Valid(Id)) {
        try {
          Id = Store(state => {
            if (kind != "installer" && Valid(state.PendingJourney) && DateTimeOffset.UtcNow - state.PendingAt < TimeSpan.FromDays(7)) { var pending = state.PendingJourney!; state.PendingJourney = null; return pending; }
            return Guid.NewGuid().ToString("N");
          });
        }
        catch { Id = Guid.NewGuid().ToString("N"); }
      }
      if (kind != "installer") try { Store(state => { if (state.PendingJourney == Id) state.PendingJourney = null; return true; }); } catch { }
      timer ??= new System.Threading.Timer(_ => _ = Flush(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10));
    } catch { }
  }
  internal static void Build(string v, string r) { version = v; release = r; }
  internal static void Record(string stage, string code = "") {
    try {
      if (!Valid(Id)) return;
      if (!Regex.IsMatch(code, "^[a-zA-Z0-9_.-]{0,64}$")) code = "unknown";
      Store(state => { state.Events.Add(new(Guid.NewGuid().ToString("N"), stage, code, version!, release!, Id!)); if (stage is "install_ready") { state.PendingJourney = Id; state.PendingAt = DateTimeOffset.UtcNow; } return true; });
    } catch { }
  }
  internal static object[] Pending() {
    if (!Valid(Id)) return [];
    try { return Store(state => state.Events.Where(e => e.journeyId == Id).Take(12).Select(e => (object)new { e.id, e.stage, e.code, e.version, e.release }).ToArray(), false); }
    catch { return []; }
  }
  internal static void Adopt(string id) {
    if (!Valid(id) || id == Id) return;
    var old = Id;
    try { Store(state => { state.Events = state.Events.Select(e => e.journeyId == old ? e with { journeyId = id } : e).ToList(); return true; }); }
    catch { }
    Id = id;
  }
  internal static void Authenticated(Func<object, Task<byte[]>> sender) {
    if (!Valid(Id)) return;
    signed = sender;
    _ = defer.TryRemove(Id!, out _);
    _ = Flush();
  }
  internal static void Handoff(ProcessStartInfo start) { if (Valid(Id)) start.Environment[EnvironmentName] = Id!; }
  internal static string DownloadQuery => Valid(Id) ? "?journey=" + Id : "";
  internal static async Task Flush() {
    if (!await flush.WaitAsync(0)) return;
    try {
      if (string.IsNullOrEmpty(origin)) return;
      Receipt[] all = Store(state => state.Events.ToArray(), false);
      foreach (var group in all.GroupBy(e => e.journeyId).OrderByDescending(g => g.Key == Id).Where(g => !defer.TryGetValue(g.Key, out var at) || at <= DateTimeOffset.UtcNow).Take(8)) {
        if (defer.TryGetValue(group.Key, out var at) && at > DateTimeOffset.UtcNow) continue;
        var batch = group.Take(12).ToArray();
        object payload = new { journeyId = group.Key, receipts = batch.Select(e => new { e.id, e.stage, e.code, e.version, e.release }).ToArray() };
        byte[]? result = null;
        try {
          if (group.Key == Id && signed is not null) {
            result = await signed(payload);
          } else {
            using var request = new HttpRequestMessage(HttpMethod.Post, origin + "/api/reader/recovery-public") { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(payload)) };
            request.Content.Headers.ContentType = new("application/json");
            using var response = await http.SendAsync(request);
            if (response.IsSuccessStatusCode) result = await response.Content.ReadAsByteArrayAsync();
          }
          if (result is null) { defer[group.Key] = DateTimeOffset.UtcNow.AddSeconds(30); continue; }
          using var document = JsonDocument.Parse(result);
          var ids = document.RootElement.GetProperty("accepted").EnumerateArray().Select(e => e.GetString()).ToHashSet();
          var sent = batch.Select(e => e.id).ToHashSet();
          ids.IntersectWith(sent);
          if (ids.Count == 0) { defer[group.Key] = DateTimeOffset.UtcNow.AddSeconds(30); continue; }
          _ = defer.TryRemove(group.Key, out _);
          Store(state => { state.Events.RemoveAll(e => e.journeyId == group.Key && ids.Contains(e.id)); return true; });
        } catch { defer[group.Key] = DateTimeOffset.UtcNow.AddSeconds(30); } finally { result = null; }
      }
    } catch { } finally { flush.Release(); }
  }
}
