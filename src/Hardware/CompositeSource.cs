/*
 * Combines two hardware sources into one tree. The primary source's nodes form the base list, and
 * the enricher's nodes are folded in by hardware type. Update refreshes both in turn and logs each
 * failure instead of throwing, so one broken source cannot stop the other. EnumerateTree copies
 * the primary list and then runs the CPU, GPU, memory and storage merges. These merges change the
 * primary's returned nodes in place, adding a native sensor only where no matching reading exists.
 * Finally, it appends native nodes of any other type. Every added sensor gets an identifier under
 * "/native/inject/".
 */
using System.Text.RegularExpressions;
using SystemMonitor.Hardware.Native;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware;

/// <summary>
/// Primary LibreHardwareMonitor source enriched with WindowsNativeSource.
///
/// 1. CPU: on hybrid CPUs LHM's per-core load sensors ("CPU Core #N") are renamed to
///    "P-Core #N" / "E-Core #N" from the native core map. Load and clock sensors that
///    LHM lacks are copied over from the native CPU node.
///
/// 2. GPU, memory and storage: native nodes are matched to LHM nodes and only the
///    sensors LHM does not already have are added; unmatched native nodes are appended.
/// </summary>
public sealed class CompositeSource : IHardwareSource
{
    private readonly IHardwareSource _primary;
    private readonly IHardwareSource _enricher;

    /// <summary>
    /// For example, an enricher kind "native" and primary kind "embedded" give "native+embedded".
    /// </summary>
    public string Kind => $"{_enricher.Kind}+{_primary.Kind}";
    public bool ElevatedRecommended => _primary.ElevatedRecommended || _enricher.ElevatedRecommended;

    public CompositeSource(IHardwareSource primary, IHardwareSource enricher)
    {
        _primary = primary;
        _enricher = enricher;
    }

    public void Update()
    {
        // The primary is refreshed first, and the enricher is still refreshed if the primary
        // throws.
        Try(_primary.Update, "primary");
        Try(_enricher.Update, "enricher");
    }

    /// <summary>
    /// Exceptions are logged with the source label and swallowed, so Update itself never throws
    /// from either source.
    /// </summary>
    private static void Try(Action a, string who)
    {
        try
        {
            a();
        }
        catch (Exception e)
        {
            AppLog.Error($"composite[{who}] update failed", e);
        }
    }

    public IReadOnlyList<HardwareDto> EnumerateTree()
    {
        var tree = new List<HardwareDto>(_primary.EnumerateTree());
        var native = _enricher.EnumerateTree();
        // The CPU core map is only available when the enricher is a WindowsNativeSource. Otherwise
        // this is null and the hybrid renaming in MergeCpu is skipped.
        var cpuSample = (_enricher as WindowsNativeSource)?.LastCpu;

        MergeCpu(tree, native, cpuSample);
        MergeGpu(tree, native);
        MergeMemory(tree, native);
        MergeStorage(tree, native);

        // any other native hardware kinds LHM doesn't cover → append as-is
        foreach (var h in native)
        {
            // Nodes of these types were already handled, either merged or appended, by the Merge
            // methods above, so only the remaining kinds are added here.
            if (h.Type is not ("cpu" or "memory") && !h.Type.StartsWith("gpu-") && h.Type != "storage")
                tree.Add(h);
        }

        return tree;
    }

    /// <summary>
    /// Only the first node of the given type is returned, so a second node of the same type is
    /// never merged into.
    /// </summary>
    private static HardwareDto? Find(IReadOnlyList<HardwareDto> tree, string type) =>
        tree.FirstOrDefault(h => h.Type == type);

    // === HybridCPU ============================================================
    private static void MergeCpu(
        List<HardwareDto> tree,
        IReadOnlyList<HardwareDto> native,
        NativeCpu.Sample? cpuSample)
    {
        var lhmCpu = Find(tree, "cpu");
        var natCpu = native.FirstOrDefault(h => h.Type == "cpu");
        // Without a native CPU node there is nothing to contribute, even when the primary has no
        // CPU either.
        if (natCpu is null) return;

        // No LHM CPU node → native node stands alone.
        if (lhmCpu is null)
        {
            tree.Add(natCpu);
            return;
        }

        // Only on hybrid CPUs (both P and E cores in the core map): rename LHM's
        // "CPU Core #N" load sensors to "P-Core #N" / "E-Core #N", N being the
        // 1-based position in the core map.
        var map = cpuSample?.CoreMap;
        // An entry counts as a P-core when Item2 > 0 and as an E-core when Item2 == 0, and the CPU
        // is hybrid only if both kinds appear. With map [(_,1),(_,1),(_,0)], "CPU Core #3" becomes
        // "E-Core #3" and "CPU Core #1" becomes "P-Core #1".
        if (map is { Count: > 0 } && map.Any(c => c.Item2 > 0) && map.Any(c => c.Item2 == 0))
        {
            var coreRx = new Regex(
                @"^cpu\s*core\s*#(\d+)", RegexOptions.IgnoreCase);
            foreach (var s in lhmCpu.Sensors.Where(s => s.Type == "Load"))
            {
                var m = coreRx.Match(s.Name);
                if (!m.Success) continue;
                int coreIdx = int.Parse(m.Groups[1].Value);
                // Core numbers outside 1..map.Count keep their original LHM name.
                if (coreIdx >= 1 && coreIdx <= map.Count)
                {
                    bool perf = map[coreIdx - 1].Item2 > 0;
                    s.Name = $"{(perf ? "P-Core #" : "E-Core #")}{coreIdx}";
                }
            }
        }

        // Only sensors with a value count, so an LHM sensor that reads null does not block
        // injection. The patterns are unanchored, so renamed "P-Core #1" still matches "core\s*#".
        bool HasSensor(string type, Regex? rx = null) =>
            lhmCpu.Sensors.Any(
                s => s.Type == type && s.Value.HasValue && (rx is null || rx.IsMatch(s.Name)));

        bool hasCore = HasSensor("Load", new Regex(@"core\s*#", RegexOptions.IgnoreCase));
        bool hasTotal = HasSensor("Load", new Regex("total", RegexOptions.IgnoreCase));
        bool hasClock = HasSensor("Clock", new Regex("core", RegexOptions.IgnoreCase));

        // The counter is shared by the load and clock loops. For example, two injected loads
        // followed by a clock give "/load/0", "/load/1" and "/clock/2".
        int injected = 0;
        if (!hasCore || !hasTotal)
        {
            foreach (var s in natCpu.Sensors.Where(s => s.Type == "Load"))
            {
                bool isTotal = s.Name.Equals("CPU Total", StringComparison.OrdinalIgnoreCase);
                // && binds tighter than ||. Native "CPU Total" is skipped when LHM already has a
                // total, and every other native load is skipped when LHM already has per-core
                // loads.
                if (isTotal && hasTotal || !isTotal && hasCore) continue;
                lhmCpu.Sensors.Add(new SensorDto
                {
                    Identifier = $"/native/inject/load/{injected++}",
                    Parent = lhmCpu.Identifier,
                    Name = s.Name,
                    Type = s.Type,
                    Value = s.Value,
                });
            }
        }

        // If LHM has no valued clock sensor whose name contains "core", every native clock sensor
        // is copied, whatever its name.
        if (!hasClock)
        {
            foreach (var s in natCpu.Sensors.Where(s => s.Type == "Clock"))
            {
                lhmCpu.Sensors.Add(new SensorDto
                {
                    Identifier = $"/native/inject/clock/{injected++}",
                    Parent = lhmCpu.Identifier,
                    Name = s.Name,
                    Type = s.Type,
                    Value = s.Value,
                });
            }
        }
    }

    // === GPU ==================================================================
    private static void MergeGpu(List<HardwareDto> tree, IReadOnlyList<HardwareDto> native)
    {
        // Each LHM GPU receives at most one native node. An appended native node is also recorded,
        // so a later native GPU cannot merge into it.
        var alreadyMatched = new HashSet<HardwareDto>();
        // Shared by every GPU, so injected identifiers stay unique across GPUs.
        int i = 0;
        foreach (var ng in native.Where(h => h.Type.StartsWith("gpu-")))
        {
            // Matching first uses name-token overlap across any "gpu-" type. It then falls back to
            // the first unmatched node with exactly the same type slug.
            var lhmGpu =
                tree.FirstOrDefault(l => l.Type.StartsWith("gpu-") && !alreadyMatched.Contains(l) && NamesOverlap(l.Name, ng.Name))
                ?? tree.FirstOrDefault(l => l.Type == ng.Type && !alreadyMatched.Contains(l));
            if (lhmGpu is null)
            {
                tree.Add(ng);
                alreadyMatched.Add(ng);
                continue;
            }

            alreadyMatched.Add(lhmGpu);
            foreach (var s in ng.Sensors)
            {
                // GPU sensor names are compared trimmed and case-insensitively, but the types must
                // be equal.
                bool dup = lhmGpu.Sensors.Any(e => e.Type == s.Type && NamesEqual(e.Name, s.Name));
                if (dup) continue;

                lhmGpu.Sensors.Add(new SensorDto
                {
                    Identifier = $"/native/inject/gpu/{i++}",
                    Parent = lhmGpu.Identifier,
                    Name = s.Name,
                    Type = s.Type,
                    Value = s.Value,
                });
            }
        }
    }

    // === Memory ===============================================================
    // Only add the native memory node when LHM has none (never duplicate).
    private static void MergeMemory(List<HardwareDto> tree, IReadOnlyList<HardwareDto> native)
    {
        if (Find(tree, "memory") is not null) return;
        var nativeRam = native.FirstOrDefault(h => h.Type == "memory");
        if (nativeRam is not null) tree.Add(nativeRam);
    }

    // === Storage ==============================================================
    // Merge by disk index, never overriding an existing reading.
    private static void MergeStorage(List<HardwareDto> tree, IReadOnlyList<HardwareDto> native)
    {
        foreach (var ns in native.Where(h => h.Type == "storage"))
        {
            // An index of -1, meaning no disk number was found, skips lookup, and the native disk
            // is appended unmatched.
            int idx = DiskIndexOf(ns.Identifier);
            var lhm = idx >= 0
                ? tree.FirstOrDefault(l => l.Type == "storage" && DiskIndexOf(l.Identifier) == idx)
                : null;
            if (lhm is null)
            {
                tree.Add(ns); // no matching LHM disk → append as-is
                continue;
            }
            // The counter restarts for each disk. The disk index in the identifier keeps injected
            // sensors on different disks apart.
            int i = 0;
            foreach (var s in ns.Sensors)
            {
                // Storage sensor names must match exactly, unlike the trimmed, case-insensitive
                // GPU comparison.
                if (lhm.Sensors.Any(e => e.Type == s.Type && e.Name == s.Name)) continue;
                lhm.Sensors.Add(new SensorDto
                {
                    Identifier = $"/native/inject/pd/{idx}/{i++}",
                    Parent = lhm.Identifier,
                    Name = s.Name,
                    Type = s.Type,
                    Value = s.Value,
                });
            }
        }
    }

    /// <summary>
    /// Takes the first number following "hdd/", "nvme/" or "pd/" in any letter case. For example,
    /// "/nvme/2" gives 2, and an identifier without such a segment gives -1.
    /// </summary>
    internal static int DiskIndexOf(string identifier)
    {
        var m = Regex.Match(identifier, @"(?:hdd|nvme|pd)/(\d+)", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : -1;
    }

    /// <summary>
    /// Names overlap when they share at least two tokens, or one token when either name has only
    /// one. "Foo Bar" vs "Foo Baz" share one token and fail, while "Foo" vs "Foo Bar" match. A name
    /// whose tokens are all filtered out never matches.
    /// </summary>
    private static bool NamesOverlap(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        var wa = Tokenize(a);
        var wb = Tokenize(b);
        var shared = wa.Count(wb.Contains);
        return shared >= 2 || (shared >= 1 && (wa.Count == 1 || wb.Count == 1));
    }

    private static bool NamesEqual(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static List<string> Tokenize(string s)
    {
        // Tokens shorter than three characters, vendor and branding words, and pure numbers are
        // dropped. The rest are lowercased, so NamesOverlap's Contains compares lowercased words.
        var parts = s.Split([' ', '-', '_', '(', ')', '/'], StringSplitOptions.RemoveEmptyEntries);
        var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nvidia", "geforce", "rtx", "gtx", "amd", "radeon", "intel", "arc", "gpu",
            "graphics", "corporation", "inc", "limited", "oc", "edition"
        };
        return parts.Where(p => p.Length > 2 && !stop.Contains(p) && !p.All(char.IsDigit))
            .Select(p => p.ToLowerInvariant()).ToList();
    }

    public void Dispose()
    {
        // The primary is disposed before the enricher.
        _primary.Dispose();
        _enricher.Dispose();
    }
}
