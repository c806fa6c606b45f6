/*
 * Takes a throttled snapshot of remote-desktop tools running in the current user's session and
 * publishes it through Current. Refresh starts one background Scan at a time, at most once every
 * two seconds. Scan resolves each process image through a path-keyed cache and keeps signed images
 * whose product name and signer match a listed vendor's desktop component, grouped by install
 * directory with the earliest start time. ToDesk roots are then checked against recent session and
 * media logs and a live-PID test, TeamViewer roots get a log check, and other vendors stay
 * unknown. A changed result is also written as a JSON diagnostic file.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CourseDocuments;
internal static class ReaderRemoteTools {
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int length);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
    /// <summary>
    /// Starts with a zero timestamp and no observations until the first scan finishes; the whole
    /// snapshot is swapped by reference through Volatile, so readers get either the old or the new
    /// one.
    /// </summary>
    static ReaderRemoteSnapshot current = new(0, Array.Empty<ReaderRemoteObservation>());
    /// <summary>
    /// scanning is 1 while a background scan runs; attempted holds the TickCount64 of the last
    /// started scan; lastDiagnostic is the last tools JSON written, used to skip identical writes.
    /// </summary>
    static int scanning; static long attempted; static string lastDiagnostic = "";
    /// <summary>
    /// Per image path: file length and write time at lookup, identified vendor or null, whether it
    /// is a desktop component, and when it was cached; an entry is reused until the file changes or
    /// 60 seconds pass.
    /// </summary>
    static readonly Dictionary<string, (long size, long writeTime, string? vendor, bool component, long seen)> identities = new(StringComparer.OrdinalIgnoreCase);
    public static ReaderRemoteSnapshot Current => Volatile.Read(ref current);
    public static void Refresh() {
        // Example: last attempt at 10,000 ms and now 11,500 gives 1,500 < 2000, so it returns;
        // otherwise the CompareExchange lets only the caller that moves scanning from 0 to 1
        // continue.
        if (Environment.TickCount64 - Interlocked.Read(ref attempted) < 2000 || Interlocked.CompareExchange(ref scanning, 1, 0) != 0) return;
        // attempted is stamped only after winning the flag, so a caller rejected by the flag does
        // not shift the throttle window.
        Interlocked.Exchange(ref attempted, Environment.TickCount64);
        // Any exception from Scan publishes a single unknown "scan-unavailable" observation; the
        // finally clears the flag so later Refresh calls can start again.
        _ = Task.Run(() => { try {
            var result = Scan(); Volatile.Write(ref current, result);
            // Diagnostic write errors are swallowed here so they cannot replace a successful
            // snapshot with the failure snapshot.
            try { WriteDiagnostic(result); } catch { }
        }
        catch { Volatile.Write(ref current, new ReaderRemoteSnapshot(Environment.TickCount64, [new("third-party", "unknown", "scan-unavailable")])); }
        finally { Volatile.Write(ref scanning, 0); } });
    }
    internal static ReaderRemoteSnapshot Scan() {
        var roots = new Dictionary<string, (string vendor, DateTime started)>(StringComparer.OrdinalIgnoreCase);
        // seenPids collects ids in this user's session; LiveSessionProcess later requires a logged
        // PID to be among them.
        HashSet<int> seenPids = new(); using var self = Process.GetCurrentProcess(); int selfSession = self.SessionId;
        // Each process is disposed after inspection, and any failure for one process (access
        // denied, already exited) just skips it through the empty catch.
        foreach (var process in Process.GetProcesses()) using (process) try {
            // Recorded before the image-path check, so processes whose path cannot be read still
            // count as present in the session.
            if (process.SessionId == selfSession) seenPids.Add(process.Id);
            if (ImagePath(process.Id) is not { } path) continue;
            var info = new FileInfo(path); if (!info.Exists) continue;
            // A cache miss, a changed size or write time, or an entry older than 60 s forces a
            // fresh version and signature lookup.
            if (!identities.TryGetValue(path, out var cached) || cached.size != info.Length || cached.writeTime != info.LastWriteTimeUtc.Ticks || Environment.TickCount64 - cached.seen > 60_000) {
                var versions = FileVersionInfo.GetVersionInfo(path); string? vendor = null; var product = versions.ProductName ?? "";
                // The signer is read only after a listed product name matches and the publisher
                // signature is valid; every other image is cached with a null vendor.
                if (new[] { "ToDesk", "向日葵", "Sunlogin", "AweSun", "AnyDesk", "TeamViewer", "RustDesk" }.Any(n => product.Contains(n, StringComparison.OrdinalIgnoreCase)) && WindowsPublisherTrust.Valid(path)) {
                    using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); vendor = ReaderRemoteEvidence.Identify(product, versions.OriginalFilename ?? "", cert.GetNameInfo(X509NameType.SimpleName, false), true);
                }
                // Clearing the whole cache past 1024 entries bounds its size; non-vendor images
                // are stored too so they are not re-checked on every scan.
                if (identities.Count > 1024) identities.Clear(); identities[path] = cached = (info.Length, info.LastWriteTimeUtc.Ticks, vendor, vendor is not null && ReaderRemoteEvidence.DesktopComponent(vendor, versions.OriginalFilename ?? ""), Environment.TickCount64);
            }
            if (cached.vendor is null || !cached.component) continue;
            string directory = Path.GetDirectoryName(path)!; var started = process.StartTime.ToUniversalTime();
            // Several processes from one install collapse to one root and keep the earliest start,
            // e.g. processes started 5 and 2 minutes ago leave the 5-minute one.
            if (!roots.TryGetValue(directory, out var found) || started < found.started) roots[directory] = (cached.vendor, started);
        }
        catch { }
        var observations = new List<ReaderRemoteObservation>();
        foreach (var (directory, value) in roots) try {
            // This default status stays for vendors with no log check below.
            bool confirmed = false, closed = false, indeterminate = false; string status = "activity-adapter-awaiting-sample";
            if (value.vendor == "ToDesk") {
                string logs = Path.Combine(directory, "Logs");
                foreach (var log in Recent(logs, "session*.log")) {
                    // Logs created more than 3 seconds before the root's earliest process start
                    // belong to an earlier run and are skipped.
                    if (log.CreationTimeUtc < value.started.AddSeconds(-3)) continue;
                    // closed accumulates across every inspected log, not just the current one.
                    string text = Tail(log.FullName); closed |= ReaderRemoteEvidence.ToDeskClosed(text);
                    foreach (int pid in ReaderRemoteEvidence.ToDeskSessionPids(text)) if (ReaderRemoteEvidence.ToDeskConnected(text, pid)) {
                        // Log text alone is never enough: the controlled-session
                        // PID must be this user's live ToDesk process and must
                        // have been created with the accepted log session.
                        if (!LiveSessionProcess(pid, directory, log.CreationTimeUtc, seenPids)) { indeterminate = true; continue; }
                        // Confirmation needs a media log created within 10 seconds of the session
                        // log and written within the window accepted by Fresh.
                        confirmed = Recent(logs, "sessionWEBRTC_*.xlog").Any(media => Math.Abs((media.CreationTimeUtc - log.CreationTimeUtc).TotalSeconds) < 10 && Fresh(media.LastWriteTimeUtc));
                        // A connected, live PID without a matching fresh media log leaves the
                        // result indeterminate.
                        if (confirmed) break; indeterminate = true;
                    } else if (!ReaderRemoteEvidence.ToDeskClosed(text, pid)) indeterminate = true;
                    if (confirmed) break;
                }
                // "desktop-session-closed" needs a close record and no indeterminate PID; e.g.
                // closed true with one unconfirmed connected PID yields
                // "no-confirmed-live-desktop".
                status = confirmed ? "local-desktop-media-live" : (closed && !indeterminate ? "desktop-session-closed" : "no-confirmed-live-desktop");
            } else if (value.vendor == "TeamViewer") status = Recent(directory, "TeamViewer*_Logfile.log").Any(file => file.LastWriteTimeUtc >= value.started && ReaderRemoteEvidence.TeamViewerConnected(Tail(file.FullName))) ? "accepted-log-awaiting-validation" : "activity-adapter-awaiting-sample";
            // Only ToDesk confirmation gives "active", only the closed status gives "inactive",
            // and every other outcome is "unknown".
            observations.Add(new(value.vendor, confirmed ? "active" : status == "desktop-session-closed" ? "inactive" : "unknown", status));
        } catch { observations.Add(new(value.vendor, "unknown", "status-unavailable")); }
        // Distinct drops equal observations from separate roots, and the ordinal sort keeps array
        // order stable, so WriteDiagnostic's JSON comparison only sees real changes.
        return new(Environment.TickCount64, observations.Distinct().OrderBy(t => t.vendor, StringComparer.Ordinal).ThenBy(t => t.state, StringComparer.Ordinal).ThenBy(t => t.reason, StringComparer.Ordinal).ToArray());
    }
    /// <summary>
    /// Tolerates up to 2 seconds of future clock skew and 90 seconds of age; e.g. a write 100 s ago
    /// is stale.
    /// </summary>
    static bool Fresh(DateTime stamp) { double age = (DateTime.UtcNow - stamp).TotalSeconds; return age >= -2 && age <= 90; }
    /// <summary>
    /// Requires a logged PID to be live in this session, to run from the same directory as a cached
    /// ToDesk image, and to have been created within 10 seconds of the session log.
    /// </summary>
    static bool LiveSessionProcess(int pid, string root, DateTime created, HashSet<int> localProcesses) {
        if (pid <= 0 || !localProcesses.Contains(pid)) return false;
        string? path = ImagePath(pid);
        if (path is null) return true;
        // Relies on identities having been filled for this image path earlier in the same scan.
        if (!Path.GetDirectoryName(path)!.Equals(root, StringComparison.OrdinalIgnoreCase) || !identities.TryGetValue(path, out var cached) || cached.vendor != "ToDesk") return false;
        const uint query = 0x1000; // Windows Vista: limited audit/query access only.
        // A process that cannot be opened counts as not live.
        IntPtr process = OpenProcess(query, false, pid); if (process == IntPtr.Zero) return false;
        try {
            // GetProcessTimes returns creation as a FILETIME, which FromFileTimeUtc converts
            // before the comparison.
            return GetProcessTimes(process, out long creation, out _, out _, out _) && Math.Abs((DateTime.FromFileTimeUtc(creation) - created).TotalSeconds) < 10;
        } finally { CloseHandle(process); }
    }
    /// <summary>
    /// Yields at most the 8 most recently written matches in the top directory; a missing directory
    /// yields nothing.
    /// </summary>
    static IEnumerable<FileInfo> Recent(string directory, string pattern) => Directory.Exists(directory) ? new DirectoryInfo(directory).EnumerateFiles(pattern, SearchOption.TopDirectoryOnly).OrderByDescending(f => f.LastWriteTimeUtc).Take(8) : Array.Empty<FileInfo>();
    /// <summary>
    /// Reads at most the last 512 KiB as UTF-8, sharing the file so a tool still writing or
    /// deleting it is not blocked.
    /// </summary>
    static string Tail(string file) {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long start = Math.Max(0, stream.Length - 512 * 1024); stream.Seek(start, SeekOrigin.Begin);
        byte[] bytes = new byte[(int)Math.Min(512 * 1024, stream.Length - start)]; int offset = 0;
        // Loops because Read may return fewer bytes than requested; it stops early if the file
        // shrinks.
        while (offset < bytes.Length) { int count = stream.Read(bytes, offset, bytes.Length - offset); if (count == 0) break; offset += count; }
        string text = Encoding.UTF8.GetString(bytes, 0, offset);
        // When reading starts mid-file, the partial first line, including any split UTF-8
        // character, is dropped; with no newline the text is empty.
        if (start > 0) { int newline = text.IndexOf('\n'); text = newline < 0 ? "" : text[(newline + 1)..]; }
        return text;
    }
    /// <summary>
    /// Returns the full image path, or null when the process cannot be opened or queried.
    /// </summary>
    static string? ImagePath(int pid) {
        const uint query = 0x1000; IntPtr process = OpenProcess(query, false, pid); if (process == IntPtr.Zero) return null;
        // length goes in as the buffer capacity and comes back as the characters written.
        try { var builder = new StringBuilder(32768); int length = builder.Capacity; return QueryFullProcessImageName(process, 0, builder, ref length) ? builder.ToString() : null; }
        finally { CloseHandle(process); }
    }
    static void WriteDiagnostic(ReaderRemoteSnapshot result) {
        string json = JsonSerializer.Serialize(result.tools);
        // Only the tools array is compared, so the changing timestamp does not force a write on
        // every scan.
        if (json == lastDiagnostic) return;
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader");
        Directory.CreateDirectory(directory);
        string file = Path.Combine(directory, "remote-protection-status.json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(new { schema = 1, observedAt = DateTimeOffset.UtcNow, tools = result.tools, userAction = "Client observation only; unknown is not proof of no remote connection." }));
        // Writing a .tmp file and moving it over the target leaves readers with either the old or
        // the new complete file; lastDiagnostic is updated only after the move succeeds.
        File.Move(file + ".tmp", file, true); lastDiagnostic = json;
    }
}
