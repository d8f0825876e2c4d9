// Stand-in for LibreHardwareMonitorLib that reads this Linux machine (/proc and /sys).
// Each hardware re-reads its values on Update; read failures leave values as they were.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

internal sealed class Sensor(Identifier identifier, string name, SensorType type) : ISensor
{
    public Identifier Identifier { get; } = identifier;
    public string Name { get; } = name;
    public SensorType SensorType { get; } = type;
    public float? Value { get; set; }
}

internal abstract class LinuxHardware(Identifier identifier, string name, HardwareType type) : IHardware
{
    protected readonly List<Sensor> SensorList = [];

    public Identifier Identifier { get; } = identifier;
    public string Name { get; } = name;
    public HardwareType HardwareType { get; } = type;
    public ISensor[] Sensors => SensorList.ToArray<ISensor>();
    public IHardware[] SubHardware => [];

    protected Sensor AddSensor(string name, SensorType type, string typeSegment, int index)
    {
        var s = new Sensor(new Identifier(Identifier, typeSegment, index.ToString(CultureInfo.InvariantCulture)), name, type);
        SensorList.Add(s);
        return s;
    }

    public void Update()
    {
        try { Read(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (FormatException) { }
    }

    protected abstract void Read();

    public void Traverse(IVisitor visitor)
    {
        foreach (var sub in SubHardware) visitor.VisitHardware(sub);
        foreach (var s in SensorList) visitor.VisitSensor(s);
    }

    protected static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    protected static ulong U(string s) => ulong.Parse(s, CultureInfo.InvariantCulture);
}

/// <summary>CPU load per logical core and in total, from /proc/stat deltas between reads.</summary>
internal sealed class LinuxCpu : LinuxHardware
{
    private readonly Sensor _total;
    private readonly Sensor[] _cores;
    private Dictionary<string, (ulong Busy, ulong All)> _last;

    private LinuxCpu(string name, string vendorSegment, int coreCount, Dictionary<string, (ulong, ulong)> first)
        : base(new Identifier(vendorSegment, "0"), name, HardwareType.Cpu)
    {
        _total = AddSensor("CPU Total", SensorType.Load, "load", 0);
        _cores = new Sensor[coreCount];
        // Each logical CPU listed in /proc/stat gets its own "CPU Core #n" load sensor here, so
        // the two threads of one core show up as two cores. LibreHardwareMonitor itself names
        // thread loads "CPU Core #n Thread #m" when a core has more than one thread.
        for (int i = 0; i < coreCount; i++)
            _cores[i] = AddSensor($"CPU Core #{i + 1}", SensorType.Load, "load", i + 1);
        _last = first;
    }

    public static LinuxCpu? TryCreate()
    {
        var stat = ReadStat();
        if (stat is null || !stat.ContainsKey("cpu")) return null;
        int cores = stat.Keys.Count(k => k.Length > 3);
        string? model = null, vendor = null;
        foreach (var line in (ReadText("/proc/cpuinfo") ?? "").Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Trim();
            if (key == "model name") model ??= line[(colon + 1)..].Trim();
            else if (key == "vendor_id") vendor ??= line[(colon + 1)..].Trim();
        }
        var segment = vendor == "AuthenticAMD" || vendor == "HygonGenuine" ? "amdcpu" : "intelcpu";
        return new LinuxCpu(string.IsNullOrEmpty(model) ? "CPU" : model, segment, cores, stat);
    }

    /// <summary>"cpu" and "cpuN" lines: busy and all jiffies (idle = idle + iowait).</summary>
    private static Dictionary<string, (ulong Busy, ulong All)>? ReadStat()
    {
        var text = ReadText("/proc/stat");
        if (text is null) return null;
        var result = new Dictionary<string, (ulong, ulong)>();
        foreach (var line in text.Split('\n'))
        {
            if (!line.StartsWith("cpu")) continue;
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 5) continue;
            ulong all = 0;
            // guest and guest_nice (fields 9, 10) are already counted in user and nice.
            for (int i = 1; i < Math.Min(f.Length, 9); i++) all += U(f[i]);
            ulong idle = U(f[4]) + (f.Length > 5 ? U(f[5]) : 0);
            result[f[0]] = (all - idle, all);
        }
        return result;
    }

    protected override void Read()
    {
        var now = ReadStat();
        if (now is null) return;
        _total.Value = Load(now, "cpu");
        for (int i = 0; i < _cores.Length; i++) _cores[i].Value = Load(now, "cpu" + i);
        _last = now;
    }

    private float? Load(Dictionary<string, (ulong Busy, ulong All)> now, string key)
    {
        if (!now.TryGetValue(key, out var n) || !_last.TryGetValue(key, out var l)) return null;
        if (n.All <= l.All) return 0f;
        double busy = n.Busy >= l.Busy ? n.Busy - l.Busy : 0;
        return (float)Math.Clamp(busy * 100.0 / (n.All - l.All), 0, 100);
    }
}

/// <summary>Memory load and used/available GB from /proc/meminfo.</summary>
internal sealed class LinuxMemory : LinuxHardware
{
    private readonly Sensor _load, _used, _available;

    private LinuxMemory() : base(new Identifier("ram"), "Generic Memory", HardwareType.Memory)
    {
        _load = AddSensor("Memory", SensorType.Load, "load", 0);
        _used = AddSensor("Memory Used", SensorType.Data, "data", 0);
        _available = AddSensor("Memory Available", SensorType.Data, "data", 1);
    }

    public static LinuxMemory? TryCreate() => File.Exists("/proc/meminfo") ? new LinuxMemory() : null;

    protected override void Read()
    {
        var text = ReadText("/proc/meminfo");
        if (text is null) return;
        ulong? total = null, available = null;
        foreach (var line in text.Split('\n'))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 2) continue;
            if (f[0] == "MemTotal:") total = U(f[1]) * 1024;
            else if (f[0] == "MemAvailable:") available = U(f[1]) * 1024;
        }
        if (total is not { } t || available is not { } a || t == 0) return;
        const double Gb = 1024.0 * 1024 * 1024;
        _used.Value = (float)((t - a) / Gb);
        _available.Value = (float)(a / Gb);
        _load.Value = (float)((t - a) * 100.0 / t);
    }
}

/// <summary>A whole disk from /proc/diskstats: GB read and written (1 GB = 1e9 bytes) and activity %.</summary>
internal sealed class LinuxDisk : LinuxHardware
{
    private readonly string _device;
    private readonly Sensor _read, _written, _activity;
    private ulong? _lastTicks;
    private long _lastStamp;

    private LinuxDisk(string device, string name, int index)
        : base(new Identifier("hdd", index.ToString(CultureInfo.InvariantCulture)), name, HardwareType.Storage)
    {
        _device = device;
        _read = AddSensor("Data Read", SensorType.Data, "data", 0);
        _written = AddSensor("Data Written", SensorType.Data, "data", 1);
        _activity = AddSensor("Total Activity", SensorType.Load, "load", 0);
    }

    public static IEnumerable<IHardware> CreateAll()
    {
        var result = new List<IHardware>();
        var stats = ReadStats();
        if (stats is null) return result;
        foreach (var dev in stats.Keys)
        {
            if (dev.StartsWith("loop") || dev.StartsWith("ram") || dev.StartsWith("zram") || dev.StartsWith("dm-"))
                continue;
            if (!Directory.Exists("/sys/block/" + dev)) continue; // a partition
            var model = ReadText($"/sys/block/{dev}/device/model")?.Trim();
            result.Add(new LinuxDisk(dev, string.IsNullOrEmpty(model) ? dev : model, result.Count));
        }
        return result;
    }

    /// <summary>Device name → (sectors read, sectors written, io_ticks ms), in file order.</summary>
    private static Dictionary<string, (ulong Read, ulong Written, ulong Ticks)>? ReadStats()
    {
        var text = ReadText("/proc/diskstats");
        if (text is null) return null;
        var result = new Dictionary<string, (ulong, ulong, ulong)>();
        foreach (var line in text.Split('\n'))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 13) continue;
            result[f[2]] = (U(f[5]), U(f[9]), U(f[12]));
        }
        return result;
    }

    protected override void Read()
    {
        var stats = ReadStats();
        if (stats is null || !stats.TryGetValue(_device, out var s)) return;
        long stamp = Environment.TickCount64;
        _read.Value = (float)(s.Read * 512 / 1e9);
        _written.Value = (float)(s.Written * 512 / 1e9);
        if (_lastTicks is { } lt && stamp > _lastStamp)
        {
            double busy = s.Ticks >= lt ? s.Ticks - lt : 0;
            _activity.Value = (float)Math.Clamp(busy * 100.0 / (stamp - _lastStamp), 0, 100);
        }
        else _activity.Value = 0f;
        _lastTicks = s.Ticks;
        _lastStamp = stamp;
    }
}
