/*
 * Reads the active display topology through the Windows display configuration API and reduces it
 * to a small, sorted summary of connection kinds, layouts and transports. Observe lets concurrent
 * callers share one background Collect run and gives up after three seconds. Collect sizes and
 * fills the native path buffers, retrying a bounded number of times, and turns each active path
 * into a DisplayPathSignal. Classify deduplicates those signals by target, chooses single, extend
 * or clone from shared layout keys, and counts identical connections. Any failure or inconsistent
 * reading yields an "unknown" snapshot carrying a reason code instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace CourseDocuments;

/// <summary>
/// One active path. source and target are adapter key plus id. baseTechnology comes from a separate
/// device query and is null when that query failed. cloneGroup is set only when CloneGroup finds a
/// shared virtual-mode source.
/// </summary>
internal sealed record DisplayPathSignal(
    string source,
    string target,
    uint technology,
    uint? baseTechnology = null,
    string? cloneGroup = null);

internal sealed record DisplayConnection(
    string kind,
    string layout,
    string transport,
    int displays);

internal sealed record DisplaySnapshot(
    string state,
    int activeDisplays,
    DisplayConnection[] connections,
    string softwareSharing,
    string reason,
    string checkedAt)
{
    /// <summary>
    /// Leaves out checkedAt, so two readings of the same topology taken at different times give the
    /// same string. Connections are serialized in array order, which Classify keeps stable by
    /// sorting.
    /// </summary>
    public string Fingerprint()
        => JsonSerializer.Serialize(new { state, activeDisplays, connections, softwareSharing, reason });
}

internal static class ReaderDisplayObservation
{
    /// <summary>
    /// Guards pending so that concurrent callers start at most one Collect.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Replaced only once completed, so callers arriving while a query runs share its result.
    /// </summary>
    private static Task<DisplaySnapshot>? pending;

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint low;
        public int high;

        /// <summary>
        /// Sixteen hex digits with the high part first; high 0 and low 0x1a give
        /// "000000000000001a".
        /// </summary>
        public string Key => high.ToString("x8") + low.ToString("x8");
    }

    /// <summary>
    /// Explicit offsets place only the fields read here, and Size gives each array element the
    /// stride the native call fills.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct NativePath
    {
        [FieldOffset(0)] public Luid sourceAdapter;
        [FieldOffset(8)] public uint sourceId;
        [FieldOffset(12)] public uint sourceMode;
        [FieldOffset(20)] public Luid targetAdapter;
        [FieldOffset(28)] public uint targetId;
        [FieldOffset(36)] public uint technology;
        [FieldOffset(60)] public int available;
        [FieldOffset(68)] public uint flags;
    }

    [StructLayout(LayoutKind.Explicit, Size = 64)]
    private struct NativeMode
    {
        [FieldOffset(0)] public uint type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BaseType
    {
        public uint type;
        public uint size;
        public Luid adapter;
        public uint id;
        public uint technology;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(
        uint flags,
        out uint paths,
        out uint modes);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(
        uint flags,
        ref uint pathCount,
        [In, Out] NativePath[] paths,
        ref uint modeCount,
        [In, Out] NativeMode[] modes,
        IntPtr topology);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref BaseType info);

    /// <summary>
    /// Returns a group only when the query used the 0x10 flag, the path has flag 0x8, and
    /// sourceMode holds 0xffff in its high half and a real value in its low half. For example,
    /// 0xffff0002 gives "clone:2", while 0xffffffff gives null, as does any query made with
    /// activePathsOnly.
    /// </summary>
    internal static string? CloneGroup(uint queryFlags, uint pathFlags, uint sourceMode)
    {
        const uint supportVirtualMode = 0x0000_0010;
        const uint pathSupportVirtualMode = 0x0000_0008;
        return (queryFlags & supportVirtualMode) != 0
            && (pathFlags & pathSupportVirtualMode) != 0
            && sourceMode >> 16 == 0xffff
            && (sourceMode & 0xffff) != 0xffff
                ? "clone:" + (sourceMode & 0xffff)
                : null;
    }

    private static DisplaySnapshot Unknown(string reason)
        => new(
            "unknown",
            0,
            Array.Empty<DisplayConnection>(),
            "unknown",
            reason,
            DateTimeOffset.UtcNow.ToString("O"));

    public static async Task<DisplaySnapshot> Observe()
    {
        Task<DisplaySnapshot> task;
        lock (gate)
        {
            if (pending is null || pending.IsCompleted)
            {
                pending = Task.Run(Collect);
            }

            task = pending;
        }

        // On timeout the task keeps running and stays in pending, so a later call reuses it
        // instead of starting another query.
        if (await Task.WhenAny(task, Task.Delay(3000)) != task)
        {
            return Unknown("query_timeout");
        }

        // An exception from Collect becomes a failed snapshot instead of reaching the caller.
        try
        {
            return await task;
        }
        catch
        {
            return Unknown("query_failed");
        }
    }

    private static DisplaySnapshot Collect()
    {
        // 18 is the 0x10 bit tested by CloneGroup plus the value of activePathsOnly.
        const uint activePathsVirtualModeAware = 18;
        const uint activePathsOnly = 2;
        const uint observationRetryLimit = 3;
        const uint nativeListMaxCount = 128;
        const uint nativeModeMaxCount = 1024;

        var flags = activePathsVirtualModeAware;
        // Switching flags and re-reading sizes after status 122 each use up an attempt; when all
        // three are used up, the result is topology_changing.
        for (uint attempt = 0; attempt < observationRetryLimit; attempt++)
        {
            var status = GetDisplayConfigBufferSizes(flags, out var pathCount, out var modeCount);
            // A status of 87 with the richer flag set retries once with activePathsOnly; after the
            // switch, a second 87 falls through to the generic failure branches instead of
            // looping.
            if (status == 87 && flags != activePathsOnly)
            {
                flags = activePathsOnly;
                continue;
            }

            if (status == 5)
            {
                return Unknown("console_unavailable");
            }

            if (status != 0)
            {
                return Unknown("buffer_query_failed");
            }

            if (pathCount > nativeListMaxCount || modeCount > nativeModeMaxCount)
            {
                return Unknown("too_many_paths");
            }

            // Allocates at least one element even when a count is zero.
            var paths = new NativePath[Math.Max(1u, pathCount)];
            var modes = new NativeMode[Math.Max(1u, modeCount)];
            // Rewrites pathCount with the number of entries actually filled, and the loop below
            // reads only that many.
            status = QueryDisplayConfig(
                flags, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);

            if (status == 87 && flags != activePathsOnly)
            {
                flags = activePathsOnly;
                continue;
            }

            // Starts a fresh attempt so that the buffer sizes are queried again.
            if (status == 122)
            {
                continue;
            }

            if (status == 5)
            {
                return Unknown("console_unavailable");
            }

            if (status != 0)
            {
                return Unknown("path_query_failed");
            }

            var signals = new List<DisplayPathSignal>();
            foreach (var path in paths.Take((int)pathCount))
            {
                const uint active = 1;
                if ((path.flags & active) == 0)
                {
                    continue;
                }

                // A single unavailable active path discards the whole reading instead of reporting
                // a partial topology.
                if (path.available == 0)
                {
                    return Unknown("topology_changing");
                }

                // A nonzero return leaves baseTechnology null, and Classify then reports that
                // target's wired kind as unknown.
                var baseType = new BaseType
                {
                    type = 6,
                    size = (uint)Marshal.SizeOf<BaseType>(),
                    adapter = path.targetAdapter,
                    id = path.targetId
                };

                var baseTechnology = DisplayConfigGetDeviceInfo(ref baseType) == 0
                    ? baseType.technology
                    : (uint?)null;

                // A key such as "000000000000001a:3" keeps paths that share an id on different
                // adapters distinct.
                signals.Add(new DisplayPathSignal(
                    path.sourceAdapter.Key + ":" + path.sourceId,
                    path.targetAdapter.Key + ":" + path.targetId,
                    path.technology,
                    baseTechnology,
                    CloneGroup(flags, path.flags, path.sourceMode)));
            }

            return Classify(signals, DateTimeOffset.UtcNow.ToString("O"));
        }

        return Unknown("topology_changing");
    }

    /// <summary>
    /// Paths in one clone group share a layout key; any other path forms its own layout through its
    /// source.
    /// </summary>
    internal static string LayoutKey(DisplayPathSignal p)
        => p.cloneGroup ?? p.source;

    internal static DisplaySnapshot Classify(IEnumerable<DisplayPathSignal> values, string at)
    {
        const uint maximum = 128;
        const uint snapshotConnectionMaximum = 16;
        static string layout(DisplayPathSignal p) => LayoutKey(p);
        // Reads one item past the limit, so oversized input is caught without enumerating all of
        // it.
        var input = values.Take((int)maximum + 1).ToArray();
        if (input.Length > maximum)
        {
            return Unknown("too_many_paths");
        }

        // One target listed with differing signals, compared by record equality over every field,
        // marks the reading as inconsistent. Exact duplicates are only dropped by the next step.
        if (input.GroupBy(x => x.target).Any(g => g.Distinct().Count() > 1))
        {
            return Unknown("topology_changing");
        }

        var signals = input.DistinctBy(x => x.target).ToArray();
        if (signals.Length == 0)
        {
            return Unknown("topology_changing");
        }

        var layouts = signals.Select(layout).Distinct().Count();
        var connections = new List<DisplayConnection>();
        foreach (var path in signals)
        {
            const uint internalPanel = 0x8000_0000;
            const uint miracast = 15;
            // A base technology of 15 overrides the path's own technology, so that target counts
            // as wireless.
            var mapped = path.baseTechnology == miracast ? miracast : path.technology;
            const uint softwareShare = 17;

            // Example: targets A and B share "clone:2" and C has its own source. A and B become
            // clone, and C becomes extend because there are two layouts. A lone target is single.
            var arrangement = signals.Count(x => layout(x) == layout(path)) > 1
                ? "clone"
                : layouts > 1 ? "extend" : "single";

            var wired = mapped switch
            {
                0 or 1 or 2 or 3 or 4 or 5 or 8 or 9 or 10 or 12 or 14 or 16 or 18
                    => arrangement == "clone"
                        ? "wired_clone"
                        : arrangement == "extend" ? "wired_extend" : "wired_external_only",
                6 or 11 or 13 or internalPanel => "internal",
                miracast => "wireless",
                softwareShare => "software_share",
                _ => "unknown"
            };
            const uint unsupportedType = 0xffff_ffff;
            // Wired kinds are reported as unknown when the device query failed or returned
            // 0xffffffff. Internal, wireless and software-share kinds are kept as they are.
            var value = path.baseTechnology is null or unsupportedType
                && wired.StartsWith("wired_", StringComparison.Ordinal)
                    ? "unknown"
                    : wired;
            var label = mapped switch
            {
                0 => "VGA",
                4 => "DVI",
                5 => "HDMI",
                6 => "LVDS",
                10 => "DisplayPort",
                11 => "eDP",
                12 => "UDI",
                13 => "UDI embedded",
                miracast => "Miracast",
                16 => "Indirect wired",
                17 => "Indirect virtual",
                18 => "USB-C/DP tunnel",
                internalPanel => "Internal",
                _ => "Other",
            };

            connections.Add(new DisplayConnection(value, arrangement, label, 1));
        }

        // Counts identical connections and sorts them ordinally, so the array, and with it
        // Fingerprint, does not depend on path order.
        var grouped = connections
            .GroupBy(c => new { c.kind, c.layout, c.transport })
            .Select(g => new DisplayConnection(
                g.Key.kind, g.Key.layout, g.Key.transport, g.Count()))
            .OrderBy(c => c.kind, StringComparer.Ordinal)
            .ThenBy(c => c.layout, StringComparer.Ordinal)
            .ThenBy(c => c.transport, StringComparer.Ordinal)
            .ToArray();

        if (grouped.Length > snapshotConnectionMaximum)
        {
            return Unknown("too_many_paths");
        }

        // activeDisplays counts distinct targets. softwareSharing is signal_only only when some
        // connection is a software share.
        return new DisplaySnapshot(
            "observed",
            signals.Length,
            grouped,
            grouped.Any(g => g.kind == "software_share") ? "signal_only" : "unknown",
            "active_paths",
            at);
    }
}
