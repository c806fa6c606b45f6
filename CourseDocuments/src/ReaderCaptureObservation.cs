/*
 * Takes a throttled inventory of recognized screen-capture tools running in the current Windows
 * session and publishes it as a CaptureSnapshot. Start runs one Collect at a time on the thread
 * pool, and both Refresh and Observe share it. Observe waits up to four seconds and otherwise
 * returns an "unknown" snapshot. Collect walks the processes and identifies tools from file
 * version metadata, signatures and release matching. When the OBS publisher checks out, it also
 * queries OBS over its local port, then stores the snapshot with the verified processes in
 * current. RunningTools re-checks those stored processes later, so one that has exited, been
 * replaced or had its executable changed drops out.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CourseDocuments;

internal static class ReaderCaptureObservation
{
    /// <summary>
    /// Guards only the pending/started decision in Start; current is swapped as a whole Scan
    /// through Volatile reads and writes instead.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Latest published scan: its tick, its snapshot and the processes verified as capture tools.
    /// It starts empty with a scan_failed snapshot.
    /// </summary>
    private static Scan current = new(0, Unknown(), []);
    private static Task<CaptureSnapshot>? pending;
    private static long started;
    /// <summary>
    /// Per-executable cache keyed by path, case ignored. An entry is reused only while file length
    /// and last-write ticks match and it is under 60 s old; a null Tool means the file was not
    /// recognized.
    /// </summary>
    private static readonly Dictionary<string, (long Length, long Stamp, string Tool, string Trust, string Version, long Tick)> cache = new(StringComparer.OrdinalIgnoreCase);
    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref uint size, bool order, uint family, uint tableClass, uint reserved);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int length);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Snapshot with no tools, also returned when Observe times out.
    /// </summary>
    private static CaptureSnapshot Unknown() => new("unknown", [], "scan_failed", DateTimeOffset.UtcNow.ToString("O"));
    private static Task<CaptureSnapshot> Start()
    {
        lock (gate)
        {
            // Because && binds tighter, a new scan starts when none exists, or when the last one
            // has finished and began at least 2000 ms ago. Otherwise the running or recent task is
            // shared by every caller.
            if (pending is null || pending.IsCompleted && Environment.TickCount64 - started >= 2000)
            {
                started = Environment.TickCount64;
                pending = Task.Run(async () =>
                {
                    // A failed Collect still publishes the fallback and keeps only earlier
                    // processes that IsLive confirms.
                    try { return await Collect(); } catch { var fallback = Unknown(); Volatile.Write(ref current, new(Environment.TickCount64, fallback, [.. Volatile.Read(ref current).processes.Where(IsLive)])); return fallback; }
                });
            }
            return pending;
        }
    }
    public static void Refresh() { Start(); }
    public static async Task<CaptureSnapshot> Observe()
    {
        var collection = Start();
        // Bounds the caller at 4000 ms. On timeout the scan keeps running and still publishes to
        // current, but this call gets Unknown().
        var winner = await Task.WhenAny(collection, Task.Delay(4000));
        return winner == collection ? await collection : Unknown();
    }
    /// <summary>
    /// Matches a file's length and last-write ticks against recorded values. When companionLength
    /// is positive, ShareX.dll in the same folder must match as well, and any exception yields
    /// false.
    /// </summary>
    internal static bool SameFiles(string path, long length, long stamp, long companionLength = 0, long companionStamp = 0)
    {
        try
        {
            var first = new FileInfo(path);
            if (!first.Exists || first.Length != length || first.LastWriteTimeUtc.Ticks != stamp) return false;
            if (companionLength > 0)
            {
                var companion = new FileInfo(Path.Combine(first.DirectoryName!, "ShareX.dll"));
                return companion.Exists && companion.Length == companionLength && companion.LastWriteTimeUtc.Ticks == companionStamp;
            }
            return true;
        }
        catch { return false; }
    }
    internal static bool OwnsPort(int pid, int port)
    {
        const uint Family = 2; const uint TableClass = 3;
        uint size = 0;
        // The first call only asks for the size and must report ERROR_INSUFFICIENT_BUFFER (122)
        // with a size between 4 bytes and 1 MiB. If the table grows before the second call, that
        // call fails and this returns false.
        if (GetExtendedTcpTable(IntPtr.Zero, ref size, false, Family, TableClass, 0) != 122 || size > 1048576u || size < 4) return false;
        var table = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, false, Family, TableClass, 0) != 0) return false;
            var count = Marshal.ReadInt32(table);
            // Layout is a 4-byte row count followed by 24-byte rows: state, local address, local
            // port, remote address, remote port and owning pid. The count must fit the buffer.
            if (count < 0 || count > 8192 || 4L + count * 24 > size) return false;
            for (var i = 0; i < count; i++)
            {
                var row = IntPtr.Add(table, 4 + i * 24);
                // State 2 is LISTEN, and address and port are in network byte order. For example,
                // port 4455 (0x1167) is stored as bytes 11 67 and read as 0x6711; the byte swap
                // restores 0x1167.
                if (Marshal.ReadInt32(row) == 2 && ((uint)Marshal.ReadInt32(row, 4) == 0 || (uint)Marshal.ReadInt32(row, 4) == 0x0100007Fu) && (((Marshal.ReadInt32(row, 8) & 0xff) << 8 | Marshal.ReadInt32(row, 8) >>> 8 & 0xff) == port) && Marshal.ReadInt32(row, 20) == pid) return true;
            }
            return false;
        }
        finally { Marshal.FreeHGlobal(table); }
    }
    private static string? ImagePath(int pid)
    {
        // Limited query access is enough for the image name. Null means the path cannot be
        // checked.
        var process = OpenProcess(0x1000, false, pid);
        if (process == 0) return null;
        // length goes in as the buffer capacity and comes back as the written length.
        try { var builder = new StringBuilder(32768); var length = builder.Capacity; return QueryFullProcessImageName(process, 0, builder, ref length) ? builder.ToString() : null; }
        finally { CloseHandle(process); }
    }
    /// <summary>
    /// Requires WindowsPublisherTrust to accept the file and the signer's simple name to equal the
    /// OBS publisher name, case ignored.
    /// </summary>
    private static bool ObsPublisher(string path)
    {
        try
        {
            if (!WindowsPublisherTrust.Valid(path, null)) return false;
            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
            return certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false).Equals("OBS Project, LLC", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    /// <summary>
    /// Pid plus start time guard against pid reuse, and path, length and stamp tie the process to
    /// the executable seen at scan time. The companion fields stay zero unless ShareX.dll was
    /// recorded.
    /// </summary>
    private sealed record Live(CaptureTool tool, int pid, DateTime start, string path, long length, long stamp, long companionLength = 0, long companionStamp = 0);
    private sealed record Scan(long tick, CaptureSnapshot snapshot, Live[] processes);
    /// <summary>
    /// Any exception, such as the pid no longer existing, counts as not live.
    /// </summary>
    private static bool IsLive(Live p)
    {
        try
        {
            using var process = Process.GetProcessById(p.pid);
            return !process.HasExited && process.StartTime.ToUniversalTime() == p.start && string.Equals(ImagePath(p.pid), p.path, StringComparison.OrdinalIgnoreCase) && SameFiles(p.path, p.length, p.stamp, p.companionLength, p.companionStamp);
        }
        catch { return false; }
    }
    /// <summary>
    /// Re-checks each stored process and marks it tool_present/verified_running with unknown
    /// activity. Identical entries are merged with a count, sorted by tool, identity and version,
    /// and capped at 8.
    /// </summary>
    public static CaptureTool[] RunningTools => [.. Volatile.Read(ref current).processes.Where(IsLive).Select(p => p.tool with { state = "tool_present", activity = "unknown", reason = "verified_running" })
        .GroupBy(t => (t.tool, t.identity, t.state, t.activity, t.reason, t.version)).Select(g => new CaptureTool(g.Key.tool, g.Key.identity, g.Key.state, g.Key.activity, g.Key.reason, g.Key.version, g.Count()))
        .OrderBy(t => t.tool, StringComparer.Ordinal).ThenBy(t => t.identity, StringComparer.Ordinal).ThenBy(t => t.version, StringComparer.Ordinal).Take(8)];
    private static async Task<CaptureSnapshot> Collect()
    {
        using var self = Process.GetCurrentProcess(); var session = self.SessionId; var tools = new List<CaptureTool>(); var live = new List<Live>();
        var seen = new HashSet<int>(); var completeProcesses = true;
        // examined counts only recognized tool processes, and the stopwatch gives the whole loop a
        // 3000 ms budget.
        var time = Stopwatch.StartNew(); var examined = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
                try
                {
                    if (time.ElapsedMilliseconds > 3000) { completeProcesses = false; break; }
                    if (process.SessionId != session) continue;
                    // An unreadable path marks the inventory partial, since that process could be
                    // a tool.
                    var path = ImagePath(process.Id); if (path is null) { completeProcesses = false; continue; }
                    seen.Add(process.Id);
                    var start = process.StartTime.ToUniversalTime();
                    var file = new FileInfo(path); if (!file.Exists) continue;
                    if (!cache.TryGetValue(path, out var metadata) || metadata.Length != file.Length || metadata.Stamp != file.LastWriteTimeUtc.Ticks || Environment.TickCount64 - metadata.Tick > 60000)
                    {
                        var info = FileVersionInfo.GetVersionInfo(path);
                        // A first pass without signature data decides whether the more costly
                        // certificate read is worth doing.
                        var value = ReaderCaptureEvidence.Identify(info.ProductName ?? "", info.OriginalFilename ?? "", info.CompanyName ?? "", "", false);
                        string issuer = "";
                        var signed = false;
                        if (value is not null && WindowsPublisherTrust.Valid(path, null)) try { using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path)); issuer = certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false); signed = true; } catch { }
                        // The second pass adds issuer and signed flag, and Item2 becomes the trust
                        // level. A null result leaves Tool null and Trust "metadata_only".
                        var authenticated = ReaderCaptureEvidence.Identify(info.ProductName ?? "", info.OriginalFilename ?? "", info.CompanyName ?? "", issuer, signed);
                        // The whole cache is dropped once it reaches 1024 entries.
                        if (cache.Count >= 1024) cache.Clear();
                        // Version keeps at most 40 non-control characters of ProductVersion.
                        metadata = (file.Length, file.LastWriteTimeUtc.Ticks, authenticated?.Item1, authenticated?.Item2 ?? "metadata_only", new string((info.ProductVersion ?? "").Where(c => !char.IsControl(c)).Take(40).ToArray()), Environment.TickCount64);
                        cache[path] = metadata;
                    }
                    if (metadata.Tool is null) continue;
                    // The upgrade changes only the local copy, so the cache keeps metadata_only
                    // and release matching runs again on every scan.
                    if (metadata.Trust == "metadata_only" && ReaderCaptureReleases.Match(metadata.Tool, path)) metadata = metadata with { Trust = "release_verified" };
                    // More than 32 recognized tool processes ends the scan as partial.
                    if (++examined > 32) { completeProcesses = false; break; }
                    // Only verified identities start as "no_status_adapter"; the OBS branch below
                    // may replace the status.
                    string status = metadata.Trust is "publisher_verified" or "release_verified" ? "no_status_adapter" : "identity_unverified";
                    bool? recording = null; bool? output = null; var accepted = false; var outputEndpointVerified = false;
                    if (metadata.Tool == "OBS Studio" && metadata.Trust == "publisher_verified")
                    {
                        var obsPid = process.Id;
                        var obsStart = process.StartTime.ToUniversalTime();
                        // Besides the first check, this closure is handed to ReaderObsStatus.Read
                        // as its re-check callback. It needs the same process, session, start
                        // time, path and publisher, plus the 4455 listener.
                        bool ObsLive()
                        {
                            try
                            {
                                using var running = Process.GetProcessById(obsPid);
                                return !running.HasExited && running.SessionId == session && running.StartTime.ToUniversalTime() == obsStart && string.Equals(ImagePath(obsPid), path, StringComparison.OrdinalIgnoreCase) && ObsPublisher(path) && OwnsPort(obsPid, 4455);
                            }
                            catch { return false; }
                        }
                        accepted = ObsLive();
                        if (accepted)
                        {
                            // Caps the OBS status query at 1200 ms.
                            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(1200));
                            (status, recording, output) = await ReaderObsStatus.Read(new Uri("ws://127.0.0.1:4455/"), ObsLive, timeout.Token);
                            outputEndpointVerified = accepted && status == "obs_status";
                        }
                        else status = "endpoint_unavailable";
                    }
                    var tool = ReaderCaptureEvidence.Classify(metadata.Tool, metadata.Trust, metadata.Version, status, recording, output, accepted, outputEndpointVerified);
                    // Drops the result if the process exited, restarted or its executable changed
                    // during the checks. The companion DLL is not compared here.
                    if (process.HasExited || process.StartTime.ToUniversalTime() != start || !string.Equals(ImagePath(process.Id), path, StringComparison.OrdinalIgnoreCase) || !SameFiles(path, metadata.Length, metadata.Stamp)) continue;
                    tools.Add(tool);
                    if (ReaderCaptureEvidence.Verified(tool))
                    {
                        // Only release_verified tools record ShareX.dll, so IsLive later also
                        // checks that file.
                        var companion = metadata.Trust == "release_verified" ? new FileInfo(Path.Combine(file.DirectoryName!, "ShareX.dll")) : null;
                        live.Add(new(tool, process.Id, start, path, file.Length, file.LastWriteTimeUtc.Ticks, companion?.Length ?? 0, companion?.LastWriteTimeUtc.Ticks ?? 0));
                    }
                }
                catch { completeProcesses = false; }
            // The budget is checked again after each process, because the OBS query can take a
            // while.
            if (time.ElapsedMilliseconds > 3000) { completeProcesses = false; break; }
        }
        var uniqueTools = tools.GroupBy(t => (t.tool, t.identity, t.state, t.activity, t.reason, t.version)).Select(g => new CaptureTool(g.Key.tool, g.Key.identity, g.Key.state, g.Key.activity, g.Key.reason, g.Key.version, g.Count()))
            .OrderBy(t => t.tool, StringComparer.Ordinal).ThenBy(t => t.state, StringComparer.Ordinal).ThenBy(t => t.activity, StringComparer.Ordinal).ThenBy(t => t.reason, StringComparer.Ordinal).ThenBy(t => t.version, StringComparer.Ordinal).ToArray();
        // More than 8 distinct entries marks the inventory partial, and only the first 8 are
        // shown.
        if (uniqueTools.Length > 8) completeProcesses = false;
        var shown = uniqueTools.Take(8).ToArray();
        var snapshot = new CaptureSnapshot(ReaderCaptureEvidence.Overall(shown), shown, completeProcesses ? "recognized_tools_only" : "partial_inventory", DateTimeOffset.UtcNow.ToString("O"));
        // On a partial scan, earlier verified processes not reached this time are kept if still
        // live. Entries are deduplicated by pid and start time and capped at 32.
        var stableLive = live.Concat(Volatile.Read(ref current).processes.Where(p => !completeProcesses && !seen.Contains(p.pid) && IsLive(p))).GroupBy(p => (p.pid, p.start)).Select(g => g.First()).Take(32).ToArray();
        // Publishes the snapshot and the live set together as one Scan.
        Volatile.Write(ref current, new(Environment.TickCount64, snapshot, stableLive));
        return snapshot;
    }
}
