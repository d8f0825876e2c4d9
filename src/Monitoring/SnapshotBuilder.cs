/*
 * Flattens a hardware tree of devices and sensors into one SystemSnapshot holding CPU, GPU,
 * memory, storage, network and fan sections. Build scans the tree once into flat sensor records,
 * then hands that list, and the tree where devices must be enumerated, to a separate builder per
 * section, each guarded so one throwing section only leaves its own part unset. Readings are
 * picked by sensor type and name patterns, trying fallbacks in a fixed order until one yields a
 * value. The only state kept between Build calls is the cumulative-rate tracker, which turns
 * storage byte counters into rates from successive timestamps.
 */
using System.Text.RegularExpressions;
using SystemMonitor.Hardware;
using SystemMonitor.Hardware.Native;
using SystemMonitor.Models;
using SystemMonitor.Services;

namespace SystemMonitor.Monitoring;

/// <summary>
/// Converts the live LibreHardwareMonitor tree into the <c>/api/system</c>
/// contract. One build per request (on the calling worker thread), with
/// cumulative-rate state kept across calls.
/// </summary>
public sealed class SnapshotBuilder
{
    /// <summary>
    /// Fixed at construction; gates both OS-level fallbacks, the native memory read and the OS
    /// media-type lookup for drives.
    /// </summary>
    private readonly bool _local;
    /// <summary>
    /// Holds the previous counter sample per key across Build calls, so storage rates are only
    /// derivable from the second build onward and only if the same builder instance is reused.
    /// </summary>
    private readonly CumulativeRateTracker _rates = new();

    /// <param name="local">
    /// True when the hardware instance is in this process. Enables the
    /// native RAM path (OS memory totals when LHM has no RAM node).
    /// </param>
    public SnapshotBuilder(bool local = false) => _local = local;

    /// <summary>
    /// Builds a fresh snapshot per call; timestampSec is copied into the result and is also the
    /// time base for counter-derived storage rates.
    /// </summary>
    public SystemSnapshot Build(
        IReadOnlyList<HardwareDto> tree, string source, bool elevated, long timestampSec)
    {
        // Every section works from this one flat list; sections that need a device's own sensors
        // filter it by reference equality on the sensor's root device.
        var flat = TreeScanner.Scan(tree);
        var snap = new SystemSnapshot
        {
            Timestamp = timestampSec, Source = source, Elevated = elevated,
        };

        // Each section is independent; one failing section must not blank the
        // rest.
        Try(() => snap.Cpu = BuildCpu(flat), "cpu");
        // Unlike the other sections this writes into snap itself, because it fills both the GPU
        // list and the primary GPU.
        Try(() => BuildGpus(flat, tree, snap), "gpu");
        Try(() => snap.Memory = BuildMemory(flat), "memory");
        // Storage is the only section that needs the timestamp, for rates derived from cumulative
        // counters.
        Try(() => snap.Storage = BuildStorage(flat, tree, timestampSec), "storage");
        Try(() => snap.Network = BuildNetwork(flat, tree), "network");
        Try(() => snap.Fans = BuildFans(flat), "fans");
        return snap;
    }

    /// <summary>
    /// Pre-order walk: each top-level device is yielded before all of its nested sub-hardware, at
    /// any depth.
    /// </summary>
    private static IEnumerable<HardwareDto> AllHardware(IReadOnlyList<HardwareDto> tree)
    {
        foreach (var hw in tree)
        {
            yield return hw;
            foreach (var child in SubTree(hw.SubHardware)) yield return child;
        }
    }

    /// <summary>
    /// Recursive helper for AllHardware; depth is bounded only by how deeply the tree nests.
    /// </summary>
    private static IEnumerable<HardwareDto> SubTree(IEnumerable<HardwareDto> list)
    {
        foreach (var hw in list)
        {
            yield return hw;
            foreach (var child in SubTree(hw.SubHardware)) yield return child;
        }
    }

    /// <summary>
    /// Swallows and logs any exception, so the section's snapshot property keeps whatever value
    /// SystemSnapshot initialises it to.
    /// </summary>
    private static void Try(Action action, string section)
    {
        try { action(); }
        catch (Exception ex)
        {
            AppLog.Error($"snapshot section '{section}' failed (section skipped)", ex);
        }
    }

    // --- CPU ---------------------------------------------------------------

    private CpuSnapshot BuildCpu(IReadOnlyList<FlatSensor> flat)
    {
        var cpu = new CpuSnapshot();
        // Motherboard sensors serve as fallbacks for CPU load, temperature, voltage and power when
        // the CPU device lacks them.
        var cpuSensors = flat.Where(s => SensorQuery.OnCpuHardware(s)).ToList();
        var mbSensors = flat.Where(s => SensorQuery.OnMotherboard(s)).ToList();

        // Averages only the sensors that have a value; null when none do, rather than 0.
        double? Avg(IEnumerable<FlatSensor> xs)
        {
            var v = xs.Select(x => x.Value).Where(v => v.HasValue)
                .Select(v => v!.Value).ToList();
            return v.Count > 0 ? v.Average() : null;
        }

        // The CPU name comes from the device owning the first CPU sensor, so a CPU with no sensors
        // yields an empty name.
        cpu.Name = cpuSensors.FirstOrDefault()?.Root.Name ?? "";

        // Classify cores once; reuse buckets for the core counts, the
        // averages, per-core load, and per-core clock below.
        var buckets = HybridCpuClassifier.Classify(cpuSensors);

        // Fallback order: CPU total-load sensor, then a motherboard load sensor named exactly
        // "CPU", then the mean of every classified core reading.
        cpu.Load = cpuSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Load", SensorQuery.RxTotalLoad()))?.Value
            ?? mbSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Load", new Regex("^cpu$", RegexOptions.IgnoreCase)))?.Value
            ?? Avg(buckets.P.Concat(buckets.E).Concat(buckets.Generic));

        // Counts distinct core numbers, not sensors, so two thread readings of one core count
        // once.
        cpu.PCount = DistinctCoreCount(buckets.P);
        cpu.ECount = DistinctCoreCount(buckets.E);
        cpu.PCoreLoad = Avg(buckets.P);
        cpu.ECoreLoad = Avg(buckets.E);
        // Threads counts classified sensors, one per bucket entry, across all three buckets.
        cpu.Threads = buckets.P.Count + buckets.E.Count + buckets.Generic.Count;

        // Fallback order: package temperature, a "Core Max"/Tctl/Tdie reading, a motherboard Super
        // I/O CPU temperature, then the hottest per-core reading.
        cpu.Temperature = cpuSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Temperature", SensorQuery.RxPackage()))?.Value
            ?? cpuSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Temperature", CoreMaxRx))?.Value
            ?? mbSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Temperature", SensorQuery.RxSuperIoCpuTemp()))?.Value
            ?? MaxCoreTemp(cpuSensors);

        // Prefers a named Vcore sensor, then any CPU voltage, then a motherboard Vcore.
        cpu.Voltage = cpuSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Voltage", SensorQuery.RxVcore()))?.Value
            ?? cpuSensors.FirstOrDefault(s => SensorQuery.IsType(s, "Voltage"))?.Value
            ?? mbSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Voltage", SensorQuery.RxVcore()))?.Value;

        // Per-core clocks only; aggregate-named clocks are excluded so they do not skew the mean
        // or the maximum.
        var clocks = cpuSensors.Where(
                s => SensorQuery.Is(s, "Clock", SensorQuery.RxCoreClock())
                     && !SensorQuery.RxAggregate().IsMatch(s.Name))
            .Select(s => s.Value).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // With no core clocks both Clock and ClockMax stay unset, e.g. clocks 4200, 4350 and 3900
        // give Clock 4150 and ClockMax 4350.
        if (clocks.Count > 0)
        {
            cpu.Clock = Math.Round(clocks.Average(), 0);
            cpu.ClockMax = clocks.Max();
        }

        // Package power on the CPU, then on the motherboard, then any CPU power sensor, then a
        // motherboard sensor whose name starts with "CPU" and mentions power or watts.
        cpu.Power = cpuSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Power", SensorQuery.RxPackage()))?.Value
            ?? mbSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Power", SensorQuery.RxPackage()))?.Value
            ?? cpuSensors.FirstOrDefault(s => SensorQuery.IsType(s, "Power"))?.Value
            ?? mbSensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Power",
                    new Regex(@"^cpu\b.*(power|watt)", RegexOptions.IgnoreCase)))?.Value;

        cpu.PerCore = BuildPerCore(buckets, cpuSensors);

        return cpu;
    }

    /// <summary>Distinct core numbers within a bucket; null on flat CPUs.</summary>
    private static int? DistinctCoreCount(List<FlatSensor> bucket)
    {
        // Empty bucket means the CPU has no cores of this kind, reported as null rather than 0.
        if (bucket.Count == 0) return null;
        var numbers = new HashSet<int>();
        foreach (var s in bucket)
        {
            // Sensors whose names carry no parsable core number are skipped, e.g. "P-Core #4
            // Thread #2" adds 4.
            var mm = CoreNumberRx.Match(s.Name);
            if (mm.Success && int.TryParse(mm.Groups[1].Value, out var n)) numbers.Add(n);
        }
        // Null when no name in the bucket yielded a number.
        return numbers.Count > 0 ? numbers.Count : null;
    }

    private static double? MaxCoreTemp(List<FlatSensor> cpuSensors)
    {
        // Per-core temperatures ("Core", "Core #N"); used only with at least three readings.
        var coreTemps = cpuSensors.Where(s => SensorQuery.Is(s, "Temperature",
                new Regex(@"^core(\s*#?\s*\d+)?$", RegexOptions.IgnoreCase)))
            .Where(s => s.Value.HasValue).Select(s => s.Value!.Value).ToList();
        // Fewer than three per-core readings returns null, so a lone "Core" reading is not used as
        // the CPU temperature.
        return coreTemps.Count >= 3 ? coreTemps.Max() : null;
    }

    /// <summary>
    /// Builds one entry per (kind, core number); loads come from the bucket sensors and clocks from
    /// a second pass over clock sensors.
    /// </summary>
    private static List<PerCoreInfo> BuildPerCore(CoreBuckets buckets, List<FlatSensor> cpuSensors)
    {
        // key = (type, number) -> info, number = core number of the sensor name.
        var cores = new Dictionary<(string Type, int Num), PerCoreInfo>();

        void Ensure(string kind, int x, string name)
        {
            // The first sensor seen for a key fixes its display name; later sensors of the same
            // core only update values.
            var key = (kind, x);
            if (!cores.ContainsKey(key))
                cores[key] = new PerCoreInfo { Name = name, CoreType = kind };
        }

        // Bucket sensors are treated as load readings here; threads of one core fold into the same
        // entry.
        var all = buckets.P.Concat(buckets.E).Concat(buckets.Generic);
        foreach (var sensor in all)
        {
            var m = CoreNumberRx.Match(sensor.Name);
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out var n)) continue;
            // Kind comes from bucket membership, P checked before E, so a sensor in both buckets
            // counts as P.
            var kind = buckets.P.Contains(sensor) ? "p"
                : buckets.E.Contains(sensor) ? "e" : "generic";
            Ensure(kind, n, NormalizeCoreName(kind, n, sensor.Name));
            var info = cores[(kind, n)];
            // Keeps the busiest thread per core, e.g. thread loads 35 and 80 on core 2 give Load
            // 80.
            if (sensor.Value.HasValue)
                info.Load = info.Load.HasValue
                    ? Math.Max(info.Load.Value, sensor.Value.Value)
                    : sensor.Value;
        }

        // Clock kind is read from the sensor name, not from the buckets, so it may not line up
        // with a load entry's kind.
        foreach (var sensor in cpuSensors.Where(s =>
            SensorQuery.Is(s, "Clock", SensorQuery.RxCoreClock())
            && !SensorQuery.RxAggregate().IsMatch(s.Name)))
        {
            var m = CoreNumberRx.Match(sensor.Name);
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out var num)) continue;
            var kind = SensorQuery.RxPCore().IsMatch(sensor.Name) ? "p"
                : SensorQuery.RxECore().IsMatch(sensor.Name) ? "e" : "generic";
            // An exact (kind, number) match always takes the clock, overwriting any clock from an
            // earlier sensor; otherwise the first entry with that number and no clock yet gets it.
            if (cores.TryGetValue((kind, num), out var existing)) existing.Clock = sensor.Value;
            else
            {
                // No core of that kind: attach to a core with the same number that has no clock yet.
                var fuzzy = cores.FirstOrDefault(kv =>
                    kv.Key.Num == num && !kv.Value.Clock.HasValue).Value;
                if (fuzzy != null) fuzzy.Clock = sensor.Value;
            }
        }

        // Orders P, then E, then generic, then by the core number parsed back from the normalised
        // name, e.g. "E-Core #10" sorts after "E-Core #9".
        return cores.Values
            .OrderBy(c => Array.IndexOf(new[] { "p", "e", "generic" }, c.CoreType))
            .ThenBy(c => int.TryParse(CoreNumberRx.Match(c.Name).Value, out var v) ? v : 0)
            .ToList();
    }

    /// <summary>
    /// Stable display name independent of vendor sensor text
    /// (<c>"Core #3 Thread #1"</c>, <c>"Performance Core #2"</c> → "P-Core #2").
    /// </summary>
    private static string NormalizeCoreName(string kind, int num, string raw) => kind switch
    {
        "p" => $"P-Core #{num}",
        "e" => $"E-Core #{num}",
        _ => $"Core #{num}",
    };

    // --- GPU ---------------------------------------------------------------

    private static void BuildGpus(
        IReadOnlyList<FlatSensor> flat,
        IReadOnlyList<HardwareDto> tree,
        SystemSnapshot snap)
    {
        // Deterministic display order: discrete (NVIDIA/AMD) outrank iGPUs.
        var gpuRoots = AllHardware(tree)
            .Where(r => r.Type.StartsWith("gpu-", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => !r.Type.EndsWith("-intel"))
            .ThenBy(r => r.Identifier, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Index follows the sorted order, so discrete cards get the lowest indexes.
        int index = 0;
        foreach (var root in gpuRoots)
        {
            // Limits lookups to sensors whose root device is this GPU, so sub-hardware sensors
            // with a different root are not picked up.
            var sensors = flat.Where(s => ReferenceEquals(s.Root, root)).ToList();

            // Tries the patterns in argument order and returns the first matching sensor for the
            // earliest pattern that hits.
            FlatSensor? Pick(string type, params Regex[] rxs)
            {
                foreach (var rx in rxs)
                {
                    var hit = sensors.FirstOrDefault(s => SensorQuery.Is(s, type, rx));
                    if (hit != null) return hit;
                }
                return null;
            }

            // With AnyRx as the last pattern, temperature and power fall back to the first sensor
            // of that type whatever its name.
            var g = new GpuSnapshot
            {
                Index = index++,
                Id = HistoryStore.StorageKeySuffix(root.Identifier),
                Name = root.Name,
                Vendor = root.Type switch
                {
                    "gpu-nvidia" => "NVIDIA", "gpu-amd" => "AMD", "gpu-intel" => "Intel", _ => "",
                },
                Discrete = !root.Type.EndsWith("-intel"),
                Temperature = Pick("Temperature", GpuCoreExactRx)?.Value
                              ?? Pick("Temperature", AnyRx)?.Value,
                Hotspot = Pick("Temperature", SensorQuery.RxHotspot())?.Value,
                Load = Pick("Load", GpuCoreExactRx)?.Value
                       ?? Pick("Load", SensorQuery.RxGpuCoreUsage())?.Value,
                MemoryLoad = Pick("Load", SensorQuery.RxMemory())?.Value,
                CoreClock = Pick("Clock", GpuCoreExactRx)?.Value,
                MemoryClock = Pick("Clock", SensorQuery.RxMemory())?.Value,
                Power = Pick("Power", GpuPowerRx)?.Value ?? Pick("Power", AnyRx)?.Value,
                FanRpm = sensors.FirstOrDefault(s => SensorQuery.IsType(s, "Fan"))?.Value,
            };

            // VRAM used/total come as "Data" (GB) or "SmallData" (MB) memory sensors.
            var used = sensors.FirstOrDefault(s =>
                (SensorQuery.IsType(s, "Data") || SensorQuery.IsType(s, "SmallData"))
                && SensorQuery.RxMemory().IsMatch(s.Name) && UsedRx.IsMatch(s.Name));
            // Used and total are matched separately, so a GPU reporting only one of them leaves
            // the other unset.
            var total = sensors.FirstOrDefault(s =>
                (SensorQuery.IsType(s, "Data") || SensorQuery.IsType(s, "SmallData"))
                && SensorQuery.RxMemory().IsMatch(s.Name) && new Regex("total", RegexOptions.IgnoreCase).IsMatch(s.Name));
            // Converts by sensor type, so MB and GB readings both end up in GB.
            if (used != null) g.MemoryUsedGb = ToGb(used);
            if (total != null) g.MemoryTotalGb = ToGb(total);

            snap.Gpus.Add(g);
        }

        // Stable sort: the first discrete GPU in index order wins, otherwise the first integrated
        // one; null when there are no GPUs.
        snap.Gpu = snap.Gpus.OrderByDescending(g => g.Discrete).FirstOrDefault();
    }

    /// <summary>
    /// LHM expresses VRAM as "SmallData" (MB) or "Data" (GB). Normalize to GB
    /// using the sensor type.
    /// </summary>
    private static double? ToGb(FlatSensor s)
    {
        // A sensor without a value gives null rather than 0.
        if (s.Value is not { } v) return null;
        var gb = v;
        // "SmallData" is divided by 1024, e.g. 8192 becomes 8.0; "Data" is used as is.
        if (s.Type == "SmallData") gb = v / 1024.0;
        // Rounded to two decimals, matching the other GB fields.
        return Math.Round(gb, 2);
    }

    private MemorySnapshot BuildMemory(IReadOnlyList<FlatSensor> flat)
    {
        // Memory readings come only from devices typed "memory"; when there are none, the OS path
        // below may apply.
        var mem = flat.Where(s => s.Root.Type == "memory").ToList();
        var result = new MemorySnapshot();

        // With a memory device present the OS read is never used, even if some of its readings are
        // missing.
        if (mem.Count > 0)
        {
            result.Load = mem.FirstOrDefault(
                s => SensorQuery.Is(s, "Load", SensorQuery.RxMemory()))?.Value;
            var used = mem.FirstOrDefault(
                s => SensorQuery.IsType(s, "Data") && UsedRx.IsMatch(s.Name))?.Value;
            var available = mem.FirstOrDefault(
                s => SensorQuery.IsType(s, "Data") && AvailableRx.IsMatch(s.Name))?.Value;
            // Total needs both used and available, e.g. 10.5 used and 5.5 available give 16.0.
            result.UsedGb = Round2(used);
            result.AvailableGb = Round2(available);
            if (used.HasValue && available.HasValue)
                result.TotalGb = Round2(used.Value + available.Value);
            // Load is derived only when no load sensor exists and total is positive, e.g. 10.5 /
            // 16.0 × 100 = 65.6 after rounding to one decimal.
            if (result.Load == null && result.TotalGb > 0 && result.UsedGb != null)
                result.Load = Math.Round(result.UsedGb.Value / result.TotalGb.Value * 100, 1);
        }
        else if (_local)
        {
            // No memory node — read totals from the OS when the hardware
            // instance is ours.
            var m = NativeMemory.Read();
            // A null native read leaves every memory field null.
            if (m is { } mm)
            {
                result.Load = mm.Load;
                // Byte counts are divided by 2^30, e.g. 17,179,869,184 bytes become 16.0 GB; used
                // is total minus available.
                result.TotalGb = Round2(mm.TotalBytes / 1_073_741_824.0);
                result.AvailableGb = Round2(mm.AvailableBytes / 1_073_741_824.0);
                result.UsedGb = Round2((mm.TotalBytes - mm.AvailableBytes) / 1_073_741_824.0);
            }
        }

        return result;
    }

    /// <summary>
    /// Passes null through; otherwise rounds to two decimals.
    /// </summary>
    private static double? Round2(double? v) => v.HasValue ? Math.Round(v.Value, 2) : null;

    // --- Storage -----------------------------------------------------------

    private List<StorageSnapshot> BuildStorage(
        IReadOnlyList<FlatSensor> flat, IReadOnlyList<HardwareDto> tree, long ts)
    {
        var result = new List<StorageSnapshot>();

        // Drives are found at any depth of the tree, not only at the top level.
        var drives = AllHardware(tree).Where(r => r.Type == "storage").ToList();
        foreach (var root in drives)
        {
            var sensors = flat.Where(s => ReferenceEquals(s.Root, root)).ToList();
            // The same id keys the rate tracker below, so each drive's counters are tracked apart.
            var id = HistoryStore.StorageKeySuffix(root.Identifier);
            var info = new StorageSnapshot
            {
                Id = id,
                Model = root.Name,
                Media = ResolveMedia(root),
                Temperature = sensors.FirstOrDefault(s => SensorQuery.IsType(s, "Temperature"))?.Value,
                HealthPct = sensors.FirstOrDefault(
                    s => (SensorQuery.IsType(s, "Load") || SensorQuery.IsType(s, "Factor")
                                                        || SensorQuery.IsType(s, "Level"))
                         && SensorQuery.RxLife().IsMatch(s.Name))?.Value,
                ReadActivityPct = sensors.FirstOrDefault(
                    s => SensorQuery.Is(s, "Load", SensorQuery.RxReadActivity()))?.Value,
                WriteActivityPct = sensors.FirstOrDefault(
                    s => SensorQuery.Is(s, "Load", SensorQuery.RxWriteActivity()))?.Value,
            };
            // The higher of read and write activity, with one missing side taken as 0; a generic
            // activity sensor is used only when both are missing.
            info.ActivityPct = Max(info.ReadActivityPct, info.WriteActivityPct)
                               ?? sensors.FirstOrDefault(
                                   s => SensorQuery.Is(s, "Load", ActivityFallbackRx))?.Value;

            // Dedicated throughput sensors take priority; counter-derived rates fill only the gaps
            // they leave.
            var read = sensors.FirstOrDefault(s => SensorQuery.Is(s, "Throughput", ReadRateRx));
            var write = sensors.FirstOrDefault(s => SensorQuery.Is(s, "Throughput", WriteRateRx));
            info.ReadRateBytesSec = read?.Value;
            info.WriteRateBytesSec = write?.Value;

            // "Data Read"/"Data Written" are cumulative counters — when no
            // throughput sensor is present, derive the rate from counter deltas.
            var dataRead = sensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Data", SensorQuery.RxDataRead()));
            var dataWritten = sensors.FirstOrDefault(
                s => SensorQuery.Is(s, "Data", SensorQuery.RxDataWritten()));
            // ":r" and ":w" keep read and write counter state apart; a null rate, such as on the
            // first sample, leaves the field null, and a rate of 0.05 becomes 50,000,000.
            if (info.ReadRateBytesSec == null && dataRead is { Value: { } rdv })
                info.ReadRateBytesSec = _rates.Rate(id + ":r", rdv, ts) is { } r ? r * 1_000_000_000 : null;
            if (info.WriteRateBytesSec == null && dataWritten is { Value: { } wv })
                info.WriteRateBytesSec = _rates.Rate(id + ":w", wv, ts) is { } w ? w * 1_000_000_000 : null;

            result.Add(info);
        }

        return result;
    }

    /// <summary>
    /// Order: OS-reported media type on a local Windows instance, then an NVMe path in the
    /// identifier, then the model name.
    /// </summary>
    private string ResolveMedia(HardwareDto root)
    {
        // OS-reported media type wins when the hardware instance is local.
        if (_local && OperatingSystem.IsWindows()
            && StorageIds.DriveIndexOf(root.Identifier) is { } idx
            && StorageMedia.For(idx) is { } m)
            return m;

        // An identifier containing "/nvme/" means NVMe whatever the model name says.
        if (root.Identifier.Contains("/nvme/", StringComparison.OrdinalIgnoreCase)) return "NVMe";
        return ClassifyMedia(root.Name);
    }

    /// <summary>
    /// Returns "NVMe", "SSD", "HDD", or empty when no pattern matches.
    /// </summary>
    internal static string ClassifyMedia(string model)
    {
        // An SSD model name counts as NVMe if it also mentions NVMe.
        if (SensorQuery.RxSsdName().IsMatch(model))
            return model.Contains("nvme", StringComparison.OrdinalIgnoreCase) ? "NVMe" : "SSD";
        // Drive family and vendor patterns checked only after the SSD test has failed.
        if (Regex.IsMatch(model, @"hdd|hard\s*drive|\bwd[c]?\b|hgst|seagate|toshiba\s*(hdd|dt01|hdt)|st\d+dm",
            RegexOptions.IgnoreCase))
            return "HDD";
        // An empty string means the media type is unknown.
        return "";
    }

    /// <summary>
    /// Null only when both are null; otherwise a missing side counts as 0, e.g. Max(null, 12) = 12.
    /// </summary>
    private static double? Max(double? a, double? b) =>
        a == null && b == null ? null : Math.Max(a ?? 0, b ?? 0);

    // --- Network -----------------------------------------------------------

    private static List<NetworkSnapshot> BuildNetwork(
        IReadOnlyList<FlatSensor> flat, IReadOnlyList<HardwareDto> tree)
    {
        var result = new List<NetworkSnapshot>();

        // Network adapters are found at any depth of the tree.
        var nics = AllHardware(tree).Where(h => h.Type == "network").ToList();
        foreach (var root in nics)
        {
            var sensors = flat.Where(s => ReferenceEquals(s.Root, root)).ToList();
            var nic = new NetworkSnapshot
            {
                Id = HistoryStore.KeySuffix(root.Identifier),
                Name = root.Name,
                Kind = root.Meta?.GetValueOrDefault("nic_kind") ?? "",
                UploadBytesSec = sensors.FirstOrDefault(
                    s => SensorQuery.Is(s, "Throughput", UploadRx))?.Value,
                DownloadBytesSec = sensors.FirstOrDefault(
                    s => SensorQuery.Is(s, "Throughput", DownloadRx))?.Value,
                UploadedGb = Round2(sensors.FirstOrDefault(
                    s => SensorQuery.Is(s, "Data", UploadedRx))?.Value),
                DownloadedGb = Round2(sensors.FirstOrDefault(
                    s => SensorQuery.Is(s, "Data", DownloadedRx))?.Value),
                UtilizationPct = sensors.FirstOrDefault(
                    s => SensorQuery.Is(s, "Load", UtilizationRx))?.Value,
            };
            // Up stays null without a status entry; any status other than "up" means false.
            if (root.Meta?.GetValueOrDefault("nic_status") is { } status)
                nic.Up = status.Equals("up", StringComparison.OrdinalIgnoreCase);
            // A missing, unparsable, zero or negative speed leaves LinkSpeedBps unset.
            if (long.TryParse(root.Meta?.GetValueOrDefault("nic_speed_bps"), out var bps) && bps > 0)
                nic.LinkSpeedBps = bps;
            result.Add(nic);
        }

        // Up or unknown adapters come first, then higher current rate, then more total traffic,
        // then name, so active links lead the list.
        return result
            .OrderByDescending(n => n.Up != false)
            .ThenByDescending(n => Math.Max(n.UploadBytesSec ?? 0, n.DownloadBytesSec ?? 0))
            .ThenByDescending(n => (n.UploadedGb ?? 0) + (n.DownloadedGb ?? 0))
            .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // --- Fans --------------------------------------------------------------

    private static List<FanSnapshot> BuildFans(IReadOnlyList<FlatSensor> flat)
    {
        // Case-insensitive, so identifiers differing only in case count as one fan.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<FanSnapshot>();
        foreach (var s in flat.Where(s => SensorQuery.IsType(s, "Fan")))
        {
            // The first sensor with a given identifier wins; later duplicates are dropped.
            if (!seenIds.Add(s.Sensor.Identifier)) continue;
            list.Add(new FanSnapshot
            {
                Id = s.Sensor.Identifier,
                Name = CleanFanName(s.Name),
                Context = s.ChainText,
                Rpm = s.Value,
            });
        }
        // Grouped by owning device text, then by name, both ignoring case.
        return list.OrderBy(f => f.Context, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Pulls a short label such as "CPU Fan #2" out of longer vendor text and falls back to the
    /// whole raw name.
    /// </summary>
    private static string CleanFanName(string raw)
    {
        // A match needs one of the listed location or role words; names without one fall through
        // to the raw text.
        var m = Regex.Match(raw, @"(?i)(cpu|gpu|system|chassis|front|top|rear|side|pump)\s*\w*\s*(fan|pump)?\s*#?\d*",
            RegexOptions.Compiled);
        // Internal whitespace runs collapse to a single space in both branches.
        if (m.Success && m.Value.Trim().Length >= 3) return Regex.Replace(m.Value.Trim(), @"\s+", " ");
        return Regex.Replace(raw.Trim(), @"\s+", " ");
    }

    // --- Shared regexes (compiled once) ------------------------------------

    /// <summary>Core number: the trailing number, or the one before a trailing thread number
    /// ("Core #3 Thread #1" → 3).</summary>
    private static readonly Regex CoreNumberRx = new(@"(\d+)(?:\s*thread\s*#?\s*\d+)?\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a "Core Max" name or any name containing tctl or tdie.
    /// </summary>
    private static readonly Regex CoreMaxRx = new(@"^core\s*max$|tctl|tdie", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches "Core", "GPU Core" or "gpu_core" as the whole name, so "GPU Core Hotspot" is not
    /// picked.
    /// </summary>
    private static readonly Regex GpuCoreExactRx = new(@"^(gpu[\s_]*)?core$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex UsedRx = new(@"used", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex AvailableRx = new(@"available|free", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Package power, a name starting with "GPU Power", or exactly "Power".
    /// </summary>
    private static readonly Regex GpuPowerRx = new(@"package|^gpu\s*power|^power$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Read and write rates accept a "... rate" name or a bare "Read"/"Write".
    /// </summary>
    private static readonly Regex ReadRateRx = new(@"read\s*rate|^read$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex WriteRateRx = new(@"write\s*rate|^write$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches every string; used as the last-resort pattern so any sensor of the requested type
    /// qualifies.
    /// </summary>
    private static readonly Regex AnyRx = new(@"^", RegexOptions.Compiled);
    private static readonly Regex ActivityFallbackRx = new(@"activity", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Current upload throughput names; the cumulative totals use UploadedRx and DownloadedRx
    /// instead.
    /// </summary>
    private static readonly Regex UploadRx = new(@"upload\s*speed|^upload$|^tx$|sent",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex DownloadRx = new(@"download\s*speed|^download$|^rx$|received",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Cumulative traffic totals, rounded to two decimals into the GB fields.
    /// </summary>
    private static readonly Regex UploadedRx = new(@"data\s*upload|uploaded|bytes\s*sent",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex DownloadedRx = new(@"data\s*download|downloaded|bytes\s*received",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Utilization names, or a sensor named exactly "Network".
    /// </summary>
    private static readonly Regex UtilizationRx = new(@"utilization|^network$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
