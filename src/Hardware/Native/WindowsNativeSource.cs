using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware.Native;

/// <summary>
/// Hardware source built from OS facilities only, no driver: PDH counters for the CPU and the
/// physical disks, NVAPI for NVIDIA GPUs and GlobalMemoryStatusEx for memory. Off Windows nothing
/// is opened, Update does nothing and the tree is empty.
/// </summary>
public sealed class WindowsNativeSource : IHardwareSource
{
    // Counter slots of _diskQuery, in the order the paths are passed.
    private const int ReadBytes = 0, WriteBytes = 1, DiskTime = 2, ReadTime = 3, WriteTime = 4, IdleTime = 5;
    private const double BytesPerGb = 1_073_741_824.0;

    /// <summary>
    /// One physical disk's last reading: rates in bytes/s, activities in percent (0..100).
    /// </summary>
    private sealed record Disk(int Number, string Name, double? Read, double? Write,
        double? Total, double? ReadActivity, double? WriteActivity);

    private readonly NativeCpu? _cpu;
    private readonly PdhQuery? _diskQuery;
    private readonly string _cpuName = "CPU";
    // Replaced whole on every Update, so EnumerateTree never sees a half-filled list.
    private List<Disk> _disks = new();
    private List<NvApi.GpuInfo> _gpus = new();
    private NativeMemory.Reading? _memory;

    public string Kind => "native";
    public bool ElevatedRecommended => false;

    /// <summary>The last CPU reading; null before the first Update and off Windows.</summary>
    public NativeCpu.Sample? LastCpu { get; private set; }

    public WindowsNativeSource()
    {
        if (!OperatingSystem.IsWindows()) return;
        _cpu = new NativeCpu();
        try
        {
            _diskQuery = new PdhQuery(
                @"\PhysicalDisk(*)\Disk Read Bytes/sec",
                @"\PhysicalDisk(*)\Disk Write Bytes/sec",
                @"\PhysicalDisk(*)\% Disk Time",
                @"\PhysicalDisk(*)\% Disk Read Time",
                @"\PhysicalDisk(*)\% Disk Write Time",
                @"\PhysicalDisk(*)\% Idle Time");
        }
        catch (Exception ex) { AppLog.Debug("disk counters unavailable: " + ex.Message); }
        try
        {
            var name = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                "ProcessorNameString", null) as string;
            if (!string.IsNullOrWhiteSpace(name)) _cpuName = name.Trim();
        }
        catch (Exception ex) { AppLog.Debug("cpu name unavailable: " + ex.Message); }
    }

    public void Update()
    {
        if (!OperatingSystem.IsWindows()) return;
        LastCpu = _cpu?.Read();
        _disks = ReadDisks();
        _gpus = NvApi.ReadGpus();
        _memory = NativeMemory.Read();
    }

    public IReadOnlyList<HardwareDto> EnumerateTree()
    {
        // Nodes are built anew on every call: CompositeSource may rename and add sensors in place.
        var tree = new List<HardwareDto>();
        if (!OperatingSystem.IsWindows()) return tree;

        if (LastCpu is { } cpu)
        {
            var hw = Node("/native/cpu", _cpuName, "cpu");
            // Identifiers: load 0 is the total, load N and clock N belong to core N (1-based).
            Add(hw, "CPU Total", "Load", 0, cpu.Total);
            for (var i = 0; i < cpu.Loads.Count; i++) Add(hw, $"CPU Core #{i + 1}", "Load", i + 1, cpu.Loads[i]);
            for (var i = 0; i < cpu.Clocks.Count; i++) Add(hw, $"Core #{i + 1}", "Clock", i + 1, cpu.Clocks[i]);
            tree.Add(hw);
        }

        foreach (var d in _disks)
        {
            // "/pd/N" pairs with the library's disk N by number (CompositeSource.DiskIndexOf).
            var hw = Node($"/pd/{d.Number}", d.Name, "storage");
            Add(hw, "Read Rate", "Throughput", 0, d.Read);
            Add(hw, "Write Rate", "Throughput", 1, d.Write);
            Add(hw, "Total Activity", "Load", 0, d.Total);
            Add(hw, "Read Activity", "Load", 1, d.ReadActivity);
            Add(hw, "Write Activity", "Load", 2, d.WriteActivity);
            tree.Add(hw);
        }

        for (var i = 0; i < _gpus.Count; i++)
        {
            var g = _gpus[i];
            var hw = Node($"/native/gpu-nvidia/{i}", g.Name.Length > 0 ? g.Name : "NVIDIA GPU", "gpu-nvidia");
            Add(hw, "GPU Core", "Temperature", 0, g.Temperature);
            Add(hw, "GPU Core", "Clock", 0, g.CoreClockMhz);
            Add(hw, "GPU Memory", "Clock", 1, g.MemoryClockMhz);
            // Data sensors are in GB, as NVAPI already reports them.
            Add(hw, "GPU Memory Used", "Data", 0, g.MemoryUsedGb);
            Add(hw, "GPU Memory Total", "Data", 1, g.MemoryTotalGb);
            Add(hw, "GPU Fan", "Fan", 0, g.FanRpm);
            tree.Add(hw);
        }

        if (_memory is { } m)
        {
            var hw = Node("/native/ram", "Memory", "memory");
            Add(hw, "Memory", "Load", 0, m.Load);
            Add(hw, "Memory Used", "Data", 0, (m.TotalBytes - m.AvailableBytes) / BytesPerGb);
            Add(hw, "Memory Available", "Data", 1, m.AvailableBytes / BytesPerGb);
            tree.Add(hw);
        }

        return tree;
    }

    /// <summary>
    /// Instances look like "0 C:" or "1": the disk number, then its volumes. "_Total" has no number
    /// and is skipped. Total activity is 100 minus idle time; "% Disk Time", which counts queued
    /// requests and can pass 100, is used only when idle time is missing.
    /// </summary>
    private List<Disk> ReadDisks()
    {
        var list = new List<Disk>();
        if (_diskQuery is null) return list;
        _diskQuery.Collect();

        var byCounter = new Dictionary<string, double>[IdleTime + 1];
        for (var c = 0; c < byCounter.Length; c++)
        {
            byCounter[c] = new Dictionary<string, double>();
            foreach (var v in _diskQuery.ReadFormatted(c)) byCounter[c][v.Instance] = v.Double;
        }
        double? Get(int counter, string instance) =>
            byCounter[counter].TryGetValue(instance, out var v) ? v : null;

        foreach (var inst in byCounter.SelectMany(c => c.Keys).Distinct())
        {
            var space = inst.IndexOf(' ');
            if (!int.TryParse(space < 0 ? inst : inst[..space], out var n)) continue;
            var volumes = space < 0 ? "" : inst[(space + 1)..].Trim();
            var name = volumes.Length > 0 ? $"Physical Disk {n} ({volumes})" : $"Physical Disk {n}";
            var total = Get(IdleTime, inst) is { } idle ? Pct(100 - idle) : Pct(Get(DiskTime, inst));
            list.Add(new Disk(n, name, Get(ReadBytes, inst), Get(WriteBytes, inst),
                total, Pct(Get(ReadTime, inst)), Pct(Get(WriteTime, inst))));
        }
        return list.OrderBy(d => d.Number).ToList();
    }

    private static double? Pct(double? v) => v is { } x ? Math.Clamp(x, 0, 100) : null;

    private static HardwareDto Node(string id, string name, string type) =>
        new() { Identifier = id, Name = name, Type = type };

    /// <summary>
    /// Adds a sensor with identifier "{hardware}/{type}/{index}", unless the value is missing.
    /// </summary>
    private static void Add(HardwareDto hw, string name, string type, int index, double? value)
    {
        if (value is null) return;
        hw.Sensors.Add(new SensorDto
        {
            Identifier = $"{hw.Identifier}/{type.ToLowerInvariant()}/{index}",
            Parent = hw.Identifier,
            Name = name,
            Type = type,
            Value = value,
        });
    }

    public void Dispose()
    {
        _cpu?.Dispose();
        _diskQuery?.Dispose();
    }
}
