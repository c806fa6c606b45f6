/*
 * Decides whether a display snapshot should pause reading, and builds JSON evidence about the
 * snapshot. It also streams downloads under a size cap and chooses a server origin.
 * ReaderDisplayHistory needs snapshots in arrival order, because it keeps the last fingerprint and
 * snapshots to label each change.
 */
using System.Text.Json;

namespace CourseDocuments;

internal sealed class ReaderDisplayHistory
{
    private string fingerprint = "";
    private DisplaySnapshot? previous;
    private DisplaySnapshot? lastKnown;
    public JsonElement? Accept(DisplaySnapshot current)
    {
        var next = current.Fingerprint();
        // A snapshot whose fingerprint matches the last accepted one produces no evidence.
        if (next == fingerprint) return null;
        // Counts the displays on non-internal connections of the last observed snapshot, or zero
        // if there is none.
        var affectedBefore = lastKnown?.connections.Where(c => c.kind != "internal").Sum(c => c.displays) ?? 0;
        var affectedNow = current.connections.Where(c => c.kind != "internal").Sum(c => c.displays);
        // The reasons are tested in order: failed query, then the first snapshot, then recovery
        // from unknown. External display counts are compared only after that, so 2 before and 1
        // now gives "disconnected".
        var reason = current.state == "unknown" ? "query_failed" : previous is null ? "baseline" : previous.state == "unknown" ? "recovered" : affectedBefore > affectedNow ? "disconnected" : "changed";
        var element = JsonSerializer.SerializeToElement(new {
            version = 1, state = current.state,
            summary = current.state == "unknown" ? "本次无法确认投屏与外接显示状态；实际保护以当前有效状态及处置回执为准" : "记录当前显示连接及模式；外接显示不代表违规",
            checkedAt = current.checkedAt, reason, activeDisplays = current.activeDisplays,
            connections = current.connections, softwareSharing = current.softwareSharing,
            currentReason = current.reason, lastKnown = lastKnown?.connections ?? [], lastKnownAt = lastKnown?.checkedAt
        });
        fingerprint = next; previous = current;
        // Unknown snapshots never replace lastKnown, so the earlier connections stay available for
        // reference.
        if (current.state == "observed") lastKnown = current;
        return element;
    }
}

internal static class ReaderDisplayGuard
{
    public const string PauseMessage = "检测到无线投屏、屏幕复制或软件虚拟显示，已暂停阅读并关闭文章。使用双屏请按 Win+P 选择“扩展”，只用外接屏请选择“仅第二屏幕”。无线投屏请先断开；软件虚拟显示请先关闭。调整后重新打开文章即可，无需重新登录。";
    /// <summary>
    /// A null or unknown snapshot never blocks.
    /// </summary>
    public static bool Blocks(DisplaySnapshot snapshot) =>
        snapshot?.state == "observed" && snapshot.connections.Any(c => c.kind is "wireless" or "wired_clone" or "software_share");

    /// <summary>
    /// This evidence covers a single decision with no history, so reason is always "baseline" and
    /// lastKnown is empty.
    /// </summary>
    public static JsonElement Evidence(DisplaySnapshot snapshot, string decision) =>
        JsonSerializer.SerializeToElement(new {
            version = 2, workflow = "display_path_guard", decision, state = snapshot.state,
            checkedAt = snapshot.checkedAt, reason = "baseline", activeDisplays = snapshot.activeDisplays,
            connections = snapshot.connections, softwareSharing = snapshot.softwareSharing,
            currentReason = snapshot.reason, lastKnown = Array.Empty<DisplayConnection>(), lastKnownAt = (string?)null
        });
}
internal static class ReaderDownloads
{
    public static async Task Download(HttpClient client, Uri url, string file, long limit, Action<long>? progress, CancellationToken token)
    {
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false here, so only the byte count in the loop
        // enforces the limit.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("下载文件超过大小限制。");
        using var input = await response.Content.ReadAsStreamAsync(token);
        await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[81920]; var total = 0L; int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            // Counts the bytes actually read, so a body longer than its header claims stops before
            // the chunk that crosses the limit is written.
            total += read; if (total > limit) throw new InvalidDataException("下载文件超过大小限制。");
            await output.WriteAsync(buffer.AsMemory(0, read), token); progress?.Invoke(total);
        }
    }
}

internal static class ReaderEndpoint
{
    public const string DefaultOrigin = "https://reader.example";
    public static string ResolveSavedServer(string? saved, string? configured = null)
    {
        var baseline = configured ?? DefaultOrigin;
        return Uri.TryCreate(baseline, UriKind.Absolute, out var b) && b.Scheme == "https" &&
               Uri.TryCreate(saved, UriKind.Absolute, out var s) && s.Scheme == "http" && s.IsLoopback && s.Port == 3410
            ? baseline : saved!;
    }
}
