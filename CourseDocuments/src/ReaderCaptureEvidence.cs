/*
 * Recognizes screen-capture tools from executable metadata (product name, original filename,
 * company and signing publisher) and turns them into CaptureTool records with a state and an
 * activity. Identify returns a tool name and identity level, or null. Classify then decides state
 * and activity, and grants "recording" only to publisher-verified OBS Studio with fresh,
 * owner-verified status. ReaderCaptureHistory.Accept compares each snapshot of classified tools
 * with the last accepted one and emits a transition record only when the snapshot differs.
 * RunningEvidence builds a separate one-off JSON report of the tools.
 */
using System.Text.Json;

namespace CourseDocuments;

// Reader build identity.
internal static class ReaderBuildInfo
{
    /// <summary>
    /// ToString(3) yields major.minor.build, and the null-forgiving operator assumes the assembly
    /// carries a version.
    /// </summary>
    public static string Version => typeof(ReaderBuildInfo).Assembly.GetName().Version!.ToString(3);
    public static string Release => "bf8e8383385126ca0d3ac77285aba4a5bf4a470f";
}

internal sealed record CaptureTool(
    string tool,
    string identity,
    string state,
    string activity,
    string reason,
    string version,
    int instances = 1);

internal sealed record CaptureSnapshot(
    string state,
    CaptureTool[] tools,
    string coverage,
    string checkedAt)
{
    /// <summary>
    /// checkedAt is left out, so snapshots that differ only in timestamp get equal fingerprints and
    /// Accept skips them.
    /// </summary>
    public string Fingerprint() => JsonSerializer.Serialize(new { state, tools, coverage });
}

internal static class ReaderCaptureEvidence
{
    /// <summary>
    /// User-facing Chinese notice for when reading is paused because a capture tool is running.
    /// </summary>
    internal const string PauseMessage = "检测到录屏或屏幕采集工具正在运行。为保护资料安全，已暂停阅读并关闭文章。请完全退出该工具后重新打开文章。";

    /// <summary>
    /// Checks run in order and the first match wins. The publisher name is only checked when
    /// trusted is true; a match upgrades the identity from metadata_only to publisher_verified.
    /// </summary>
    internal static (string, string)? Identify(string product, string original, string company, string publisher, bool trusted)
    {
        bool Has(string text, string value) => text.Contains(value, StringComparison.OrdinalIgnoreCase);
        bool Microsoft() => trusted && (publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) ||
            publisher.Equals("Microsoft Windows", StringComparison.OrdinalIgnoreCase));
        // OBS Studio is published by OBS Project, LLC; other "OBS ..." names are not OBS Studio.
        if (product.Equals("OBS Studio", StringComparison.OrdinalIgnoreCase) &&
            original.Equals("obs", StringComparison.OrdinalIgnoreCase) && (Has(company, "OBS") ||
            (trusted && publisher.Equals("OBS Project, LLC", StringComparison.OrdinalIgnoreCase))))
            return Tool("OBS Studio", trusted && publisher.Equals("OBS Project, LLC", StringComparison.OrdinalIgnoreCase));
        // Snipping Tool needs only a company containing "Microsoft"; verification additionally
        // requires a trusted Microsoft publisher.
        if (original.Equals("SnippingTool.exe", StringComparison.OrdinalIgnoreCase) && Has(company, "Microsoft"))
            return Tool("Snipping Tool", Microsoft());
        if (original.Equals("GameBar.exe", StringComparison.OrdinalIgnoreCase) && Has(company, "Microsoft") && (Has(product, "Game Bar") || Has(product, "Xbox")))
            return Tool("Xbox Game Bar", Microsoft());
        // The Game Bar helper process is reported but never publisher-verified, even when signed.
        if (original.Equals("GameBarFTServer.exe", StringComparison.OrdinalIgnoreCase) && Has(company, "Microsoft") && (Has(product, "Game Bar") || Has(product, "Xbox")))
            return Tool("Xbox Game Bar", false);
        // ShareX requires an exact company match and is always reported as metadata_only.
        if (product.Equals("ShareX", StringComparison.OrdinalIgnoreCase) &&
            (original.Equals("ShareX.exe", StringComparison.OrdinalIgnoreCase) || original.Equals("ShareX.dll", StringComparison.OrdinalIgnoreCase)) &&
            company.Equals("ShareX Team", StringComparison.OrdinalIgnoreCase))
            return Tool("ShareX", false);
        if (product.Equals("ScreenToGif", StringComparison.OrdinalIgnoreCase) && Has(company, "Manarin") &&
            (original.Equals("ScreenToGif.exe", StringComparison.OrdinalIgnoreCase) || original.Equals("ScreenToGif.dll", StringComparison.OrdinalIgnoreCase)))
            return Tool("ScreenToGif", trusted &&
                publisher.Equals("N-Tech", StringComparison.OrdinalIgnoreCase));
        if (Has(product, "Bandicam") && (Has(company, "Bandicam") || Has(company, "Bandisoft")) &&
            (original.Equals("Bdcam.exe", StringComparison.OrdinalIgnoreCase) ||
             original.Equals("Bdcam_nonadmin.exe", StringComparison.OrdinalIgnoreCase)))
            return Tool("Bandicam", trusted && publisher.Equals("Bandicam Company Corp.", StringComparison.OrdinalIgnoreCase));
        // Camtasia: the helper has no fixed executable name trustworthy enough to
        // identify as a recorder, but its metadata is definitive enough to report
        // the tool as running (state only — no recording activity is claimed).
        if (Has(product, "Camtasia") && Has(company, "TechSmith") && Has(original, "Recorder"))
            return Tool("Camtasia", false);
        return null;
    }

    /// <summary>
    /// Real activity is reported only for OBS with every condition met and both flags known,
    /// excluding inactive-but-paused. For example, active=true with paused=false gives
    /// recording/active, and active=false with paused=false gives tool_present/inactive. Any other
    /// case gives tool_present/unknown, and an obs_status reason becomes unverified_status.
    /// </summary>
    internal static CaptureTool Classify(string tool, string identity, string version, string reason,
        bool? active = null, bool? paused = null, bool ownerVerified = false, bool fresh = false) =>
        tool == "OBS Studio" && identity == "publisher_verified" && ownerVerified && fresh && reason == "obs_status" && active is not null && paused is not null &&
            !(active == false && paused == true)
            ? new CaptureTool(tool, identity, active == true && paused == false ? "recording" : "tool_present", active == true ? paused == true ? "paused" : "active" : "inactive", "obs_status", version)
            : new CaptureTool(tool, identity, "tool_present", "unknown", reason == "obs_status" ? "unverified_status" : reason, version);

    internal static bool Verified(CaptureTool tool) => tool.identity is "publisher_verified" or "release_verified";

    internal static JsonElement RunningEvidence(CaptureTool[] tools, string decision) => JsonSerializer.SerializeToElement(new
    {
        schemaVersion = 2,
        kind = "verified_running_tool",
        decision,
        overallState = Overall(tools),
        checkedAt = DateTimeOffset.UtcNow.ToString("O"),
        tools,
        evidence = Array.Empty<CaptureTool>(),
        coverage = "recognized_tools_only",
        captureActivity = "baseline"
    });

    /// <summary>
    /// Any recording tool gives "recording", and any other non-empty list gives "tool_present". An
    /// empty list gives "unknown".
    /// </summary>
    internal static string Overall(IEnumerable<CaptureTool> tools) =>
        tools.Any(t => t.state == "recording") ? "recording" : tools.Any() ? "tool_present" : "unknown";

    /// <summary>
    /// Every OBS entry must report obs_status as inactive or paused, and there must be at least
    /// one. The OBS instance count must not drop: two instances before and one now returns false.
    /// </summary>
    internal static bool KnownInactive(CaptureSnapshot current, CaptureSnapshot previous) =>
        current.coverage == "recognized_tools_only" &&
        current.tools.Any(t => t.tool == "OBS Studio") &&
        current.tools.Where(t => t.tool == "OBS Studio").All(t => t.reason == "obs_status" && t.activity is "inactive" or "paused") &&
        current.tools.Where(t => t.tool == "OBS Studio").Sum(t => t.instances) >= previous.tools.Where(t => t.tool == "OBS Studio").Sum(t => t.instances);

    internal static (string, string) Tool(string tool, bool verified) =>
        (tool, verified ? "publisher_verified" : "metadata_only");
}

/// <summary>
/// Holds the last accepted snapshot and its fingerprint between calls, so each record can describe
/// the change from the previous one.
/// </summary>
internal sealed class ReaderCaptureHistory
{
    private CaptureSnapshot? previous;
    private string fingerprint = "";
    public JsonElement? Accept(CaptureSnapshot current)
    {
        var next = current.Fingerprint();
        // An unchanged snapshot returns null and leaves the state untouched, so previousCheckedAt
        // keeps the time of the last change.
        if (next == fingerprint) return null;
        // The first snapshot is "baseline", and scan_failed always maps to status_unknown.
        // "recording_inactive" needs KnownInactive proof; otherwise leaving recording falls
        // through to status_unknown or changed.
        var transition = previous is null ? "baseline" :
            current.coverage == "scan_failed" ? "status_unknown" :
            current.state == "recording" && previous.state != "recording" ? "recording_observed" :
            previous.state == "recording" && ReaderCaptureEvidence.KnownInactive(current, previous) ? "recording_inactive" :
            current.tools.Any(t => t.activity == "unknown") || current.state == "unknown" ? "status_unknown" : "changed";
        var elem = JsonSerializer.SerializeToElement(new {
            schemaVersion = 1,
            state = current.state,
            checkedAt = current.checkedAt,
            tools = current.tools,
            coverage = current.coverage,
            transition,
            previousTools = previous?.tools ?? [],
            previousCheckedAt = previous?.checkedAt
        });
        // State is updated only after the record is built, so previousTools refers to the prior
        // snapshot.
        previous = current;
        fingerprint = next;
        return elem;
    }
}
