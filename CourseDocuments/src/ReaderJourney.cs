/*
 * Tracks a recovery "journey" id for the reader or installer and queues stage receipts in a local
 * file encrypted per user, then uploads them in batches. Begin must run first: it sets the service
 * origin, chooses the id from the environment, the executable name or a stored pending journey,
 * and starts a timer that calls Flush. Record appends receipts through Store, which serializes
 * access with an in-process lock and an exclusive lock file. Flush sends each journey's receipts
 * to the service, deletes the ones the server accepts, and holds back failing journeys for 30
 * seconds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseDocuments;

internal static class ReaderJourney
{
    internal const string EnvironmentName = "ZENRALIA_RECOVERY_JOURNEY";
    /// <summary>
    /// Single-slot semaphore. Flush tries it with a zero timeout, so an overlapping timer tick
    /// returns immediately instead of queuing.
    /// </summary>
    private static readonly SemaphoreSlim flush = new(1, 1);
    private static readonly object gate = new();
    private static readonly HttpClient http = new();
    /// <summary>
    /// Maps a journey id to the earliest time Flush may retry it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> defer = new();
    private static System.Threading.Timer? timer;
    private static string origin = "", version = "", release = "";
    private static Func<object, Task<byte[]>>? signed;

    internal record Receipt(string id, string stage, string code, string version, string release, string journeyId);
    private sealed class QueueState
    {
        public string? PendingJourney { get; set; }
        public DateTimeOffset PendingAt { get; set; }
        public List<Receipt> Events { get; set; } = new();
    }

    internal static string? Id { get; private set; }
    internal static string? TestDirectory { get; set; }
    private static string Root => TestDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader", "support");
    private static string FileName => Path.Combine(Root, "recovery-journey.dat");
    /// <summary>
    /// Accepts exactly 32 lowercase hex characters, which is the format Guid.ToString("N")
    /// produces.
    /// </summary>
    private static bool Valid(string? id) => id is not null && Regex.IsMatch(id, "^[a-f0-9]{32}$");
    private static void NoLinks(string path)
    {
        // Walks from the full path up to the drive root and throws if any existing component is a
        // reparse point.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException();
    }
    /// <summary>
    /// Runs work on the decrypted queue while holding both the gate and the FileShare.None lock
    /// file, so a second process opening the lock gets an IOException. With write set to false,
    /// nothing is written back.
    /// </summary>
    private static T Store<T>(Func<QueueState, T> work, bool write = true)
    {
        lock (gate)
        {
            NoLinks(Root); Directory.CreateDirectory(Root); var lockPath = Path.Combine(Root, "recovery-journey.lock"); NoLinks(lockPath);
            using var lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // A file larger than 256 KiB, or one that decrypts to null, throws instead of being
            // loaded.
            QueueState state = new(); NoLinks(FileName); if (File.Exists(FileName)) { if (new FileInfo(FileName).Length > 262144) throw new IOException(); state = JsonSerializer.Deserialize<QueueState>(ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, DataProtectionScope.CurrentUser)) ?? throw new IOException(); }
            var output = work(state);
            // Keeps only the newest 128 events; with 130 queued, the two oldest are dropped. It
            // writes to a unique temp file, flushes it to disk, then moves it over the target, and
            // the finally block removes the temp file if the move did not happen.
            if (write) { state.Events = state.Events.TakeLast(128).ToList(); var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), null, DataProtectionScope.CurrentUser); var temporary = FileName + "." + Guid.NewGuid().ToString("N") + ".partial"; try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(encrypted); stream.Flush(true); } NoLinks(FileName); File.Move(temporary, FileName, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
            return output;
        }
    }
    internal static void Begin(string kind, string service, string v = "", string r = "", string? executable = null)
    {
        try
        {
            // Accepts only an https origin with a root path and no user info, query or fragment.
            // Anything else returns silently and leaves the state untouched.
            var uri = new Uri(service); if (uri.Scheme != "https" || uri.AbsolutePath != "/" || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0) return;
            origin = uri.GetLeftPart(UriPartial.Authority); version = v; release = r; signed = null;
            // Reads the inherited id and then clears the variable, so child processes only receive
            // it through Handoff.
            var inherited = Environment.GetEnvironmentVariable(EnvironmentName); Environment.SetEnvironmentVariable(EnvironmentName, null);
            // Matches names ending in "-j" plus 32 hex digits, optionally followed by " (n)",
            // before ".exe".
            var embedded = Regex.Match(Path.GetFileName(executable ?? Environment.ProcessPath ?? ""), @"-j([a-f0-9]{32})(?: \(\d+\))?\.exe$", RegexOptions.CultureInvariant);
            Id = Valid(inherited) ? inherited : embedded.Success ? embedded.Groups[1].Value : "";
            // A non-installer run reuses a pending journey under 7 days old and clears it.
            // Otherwise it creates a new id, and it also creates one if the store fails.
            if (!Valid(Id)) { try { Id = Store(s => { if (kind != "installer" && Valid(s.PendingJourney) && DateTimeOffset.UtcNow - s.PendingAt < TimeSpan.FromDays(7)) { var pending = s.PendingJourney!; s.PendingJourney = null; return pending; } return Guid.NewGuid().ToString("N"); }); } catch { Id = Guid.NewGuid().ToString("N"); } }
            if (kind != "installer") { try { Store(s => { if (s.PendingJourney == Id) s.PendingJourney = null; return true; }); } catch { } }
            // Created once, the timer first fires after 3 seconds and then every 10 seconds.
            timer ??= new System.Threading.Timer(_ => _ = Flush(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10));
        }
        catch { }
    }
    internal static void Build(string v, string r) { version = v; release = r; }
    internal static void Record(string stage, string code = "")
    {
        // A code that fails the pattern becomes "unknown". An "install_ready" stage marks the
        // journey as pending so a later non-installer Begin can resume it.
        try { if (!Valid(Id)) return; if (!Regex.IsMatch(code, "^[a-zA-Z0-9_.-]{0,64}$")) code = "unknown"; Store(s => { s.Events.Add(new Receipt(Guid.NewGuid().ToString("N"), stage, code, version, release, Id!)); if (stage == "install_ready") { s.PendingJourney = Id; s.PendingAt = DateTimeOffset.UtcNow; } return true; }); } catch { }
    }
    internal static object[] Pending()
    {
        if (!Valid(Id)) return Array.Empty<object>();
        // Read-only: returns at most 12 receipts for the current journey, without their journey
        // id.
        try { return Store(s => s.Events.Where(e => e.journeyId == Id).Take(12).Select(e => (object)new { e.id, e.stage, e.code, e.version, e.release }).ToArray(), false); } catch { return Array.Empty<object>(); }
    }
    /// <summary>
    /// Rewrites queued receipts from the old id to the new one. Id switches even if the store
    /// fails.
    /// </summary>
    internal static void Adopt(string? id) { if (!Valid(id) || id == Id) return; var previous = Id!; try { Store(s => { s.Events = s.Events.Select(e => e.journeyId == previous ? e with { journeyId = id! } : e).ToList(); return true; }); } catch { } Id = id; }
    internal static void Authenticated(Func<object, Task<byte[]>> sender) { if (!Valid(Id)) return; signed = sender; defer.TryRemove(Id!, out _); _ = Flush(); }
    internal static void Handoff(ProcessStartInfo start) { if (Valid(Id)) start.Environment[EnvironmentName] = Id!; }
    internal static string DownloadQuery => Valid(Id) ? "?journey=" + Id : "";
    internal static async Task Flush()
    {
        if (!await flush.WaitAsync(0)) return;
        try
        {
            if (origin.Length == 0) return;
            var all = Store(s => s.Events.ToArray(), false);
            // Orders the current journey first, skips deferred groups and handles at most 8 groups
            // per flush.
            foreach (var group in all.GroupBy(e => e.journeyId).OrderByDescending(g => g.Key == Id).Where(g => !defer.TryGetValue(g.Key, out var hold) || hold <= DateTimeOffset.UtcNow).Take(8))
            {
                // Re-checks the deferral, because earlier awaits in this loop may have changed it.
                if (defer.TryGetValue(group.Key, out var hold) && hold > DateTimeOffset.UtcNow) continue;
                var batch = group.Take(12).ToArray();
                var body = new { journeyId = group.Key, receipts = batch.Select(e => new { e.id, e.stage, e.code, e.version, e.release }).ToArray() };
                byte[]? response = null;
                try
                {
                    // Only the current journey uses the authenticated sender; every other journey
                    // goes to the public endpoint.
                    if (group.Key == Id && signed is not null) response = await signed(body);
                    else
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Post, origin + "/api/reader/recovery-public") { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body)) };
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        using var result = await http.SendAsync(request);
                        if (result.IsSuccessStatusCode) response = await result.Content.ReadAsByteArrayAsync();
                    }
                    if (response is null) { defer[group.Key] = DateTimeOffset.UtcNow.AddSeconds(30); continue; }
                    using var answer = JsonDocument.Parse(response);
                    // Counts only accepted ids that belong to this batch. A missing "accepted"
                    // property throws and is deferred by the catch.
                    var answered = answer.RootElement.GetProperty("accepted").EnumerateArray().Select(e => e.GetString()).ToHashSet();
                    var expected = batch.Select(e => e.id).ToHashSet(); answered.IntersectWith(expected);
                    if (answered.Count == 0) { defer[group.Key] = DateTimeOffset.UtcNow.AddSeconds(30); continue; }
                    defer.TryRemove(group.Key, out _);
                    // Unaccepted receipts stay in the queue for a later flush.
                    Store(s => { s.Events.RemoveAll(e => e.journeyId == group.Key && answered.Contains(e.id)); return true; });
                }
                catch { defer[group.Key] = DateTimeOffset.UtcNow.AddSeconds(30); }
            }
        }
        catch { }
        finally { flush.Release(); }
    }
}
