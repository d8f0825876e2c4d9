using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware.Native;

/// <summary>
/// CPU load and clock per logical processor from PDH counters, and the core map (efficiency class
/// per physical core) from GetLogicalProcessorInformationEx. Windows only: off Windows the
/// query is never opened and every sample is empty.
/// </summary>
public sealed class NativeCpu : IDisposable
{
    /// <summary>
    /// One reading. Loads and Clocks run in logical-processor order (group, then number), so
    /// index 0 is "CPU Core #1" / "Core #1". Either list is empty when its counters gave nothing,
    /// as after the first collect, which only primes the rate counters.
    /// </summary>
    public sealed class Sample
    {
        public double? Total; // percent
        public List<double> Loads = new(); // percent
        public List<double> Clocks = new(); // MHz
        /// <summary>
        /// One entry per physical core in order: (core index, efficiency class). A class above 0
        /// marks a performance core; on non-hybrid CPUs every class is 0.
        /// </summary>
        public IReadOnlyList<(int Index, int EfficiencyClass)> CoreMap = [];
    }

    // Counter slots of _pdh, in the order the paths are passed.
    private const int Utility = 0, ProcessorTime = 1, Frequency = 2, Performance = 3;
    private const int RelationProcessorCore = 0;

    private readonly PdhQuery? _pdh;
    private readonly IReadOnlyList<(int Index, int EfficiencyClass)> _coreMap = [];

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, byte[]? buffer, ref uint length);

    public NativeCpu()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // "% Processor Utility" matches what the OS task view shows but is missing on older
            // systems, so "% Processor Time" is read when it gives nothing. The effective clock is
            // the nominal frequency scaled by "% Processor Performance".
            _pdh = new PdhQuery(
                @"\Processor Information(*)\% Processor Utility",
                @"\Processor(*)\% Processor Time",
                @"\Processor Information(*)\Processor Frequency",
                @"\Processor Information(*)\% Processor Performance");
        }
        catch (Exception ex) { AppLog.Debug("cpu counters unavailable: " + ex.Message); }
        _coreMap = ReadCoreMap();
    }

    public Sample Read()
    {
        var sample = new Sample { CoreMap = _coreMap };
        if (_pdh is null) return sample;
        _pdh.Collect();

        var loads = _pdh.ReadFormatted(Utility);
        if (loads.Count == 0) loads = _pdh.ReadFormatted(ProcessorTime);
        // Utility can exceed 100 when a core runs above its base clock.
        sample.Total = loads.FirstOrDefault(v => v.Instance == "_Total") is { } t ? Math.Clamp(t.Double, 0, 100) : null;
        sample.Loads = PerProcessor(loads).Select(v => Math.Clamp(v.Double, 0, 100)).ToList();

        var perf = new Dictionary<string, double>();
        foreach (var v in _pdh.ReadFormatted(Performance)) perf[v.Instance] = v.Double;
        // Without a performance reading (first collect) the nominal frequency is used as is.
        sample.Clocks = PerProcessor(_pdh.ReadFormatted(Frequency))
            .Select(v => perf.TryGetValue(v.Instance, out var p) ? Math.Round(v.Double * p / 100, 0) : v.Double)
            .ToList();
        return sample;
    }

    /// <summary>
    /// Keeps the per-processor instances, "3" or "0,3" (group, number), sorted by group and
    /// number. Totals such as "_Total" and "0,_Total" are dropped.
    /// </summary>
    private static IEnumerable<PdhQuery.Value> PerProcessor(List<PdhQuery.Value> values)
    {
        var list = new List<(int Group, int Number, PdhQuery.Value Value)>();
        foreach (var v in values)
        {
            var parts = v.Instance.Split(',');
            var group = 0;
            if (parts.Length == 2 && !int.TryParse(parts[0], out group)) continue;
            if (parts.Length > 2 || !int.TryParse(parts[^1], out var number)) continue;
            list.Add((group, number, v));
        }
        return list.OrderBy(x => x.Group).ThenBy(x => x.Number).Select(x => x.Value);
    }

    /// <summary>
    /// Reads the processor-core records: one entry per core in (group, first bit) order, with its
    /// efficiency class. Empty on failure.
    /// </summary>
    private static List<(int Index, int EfficiencyClass)> ReadCoreMap()
    {
        var map = new List<(int Index, int EfficiencyClass)>();
        try
        {
            uint len = 0;
            GetLogicalProcessorInformationEx(RelationProcessorCore, null, ref len);
            if (len == 0) return map;
            var buf = new byte[len];
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buf, ref len)) return map;

            // One record per physical core, numbered as "CPU Core #N" counts cores: by the core's
            // first logical processor.
            var cores = new List<(int Group, int Bit, int Class)>();
            // Each record: Relationship (4), Size (4), then PROCESSOR_RELATIONSHIP: Flags (1),
            // EfficiencyClass (1), Reserved (20), GroupCount (2), then GROUP_AFFINITY entries at
            // record offset 32, each a pointer-sized mask plus Group (2) and Reserved (6).
            var maskSize = IntPtr.Size;
            for (var off = 0; off + 32 <= len;)
            {
                var size = (int)BitConverter.ToUInt32(buf, off + 4);
                if (size <= 0) break;
                var at = off + 32;
                if (at + maskSize + 2 > len) break;
                var mask = maskSize == 8 ? BitConverter.ToUInt64(buf, at) : BitConverter.ToUInt32(buf, at);
                cores.Add((BitConverter.ToUInt16(buf, at + maskSize), System.Numerics.BitOperations.TrailingZeroCount(mask), buf[off + 9]));
                off += size;
            }

            var index = 0;
            foreach (var c in cores.OrderBy(c => c.Group).ThenBy(c => c.Bit))
                map.Add((index++, c.Class));
        }
        catch (Exception ex) { AppLog.Debug("core map unavailable: " + ex.Message); }
        return map;
    }

    public void Dispose() => _pdh?.Dispose();
}
