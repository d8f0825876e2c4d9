/*
 * Data classes for one reading of the machine. A SystemSnapshot gathers CPU, GPU, memory, storage,
 * network and fan sections, each a plain class. Empty builds a minimal snapshot with the current
 * time and fresh Cpu and Memory objects for a producer to fill in. Numeric readings are nullable
 * throughout, so a missing sensor stays null instead of showing as zero.
 */
namespace SystemMonitor.Models;

/// <summary>Mirrors the web <c>SystemSnapshot</c> contract.</summary>
public sealed class SystemSnapshot
{
    /// <summary>
    /// Empty sets this in whole seconds since the Unix epoch, so any sub-second part is dropped.
    /// </summary>
    public long Timestamp { get; set; }
    public string Source { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a snapshot counts as online unless a producer clears it.
    /// </summary>
    public bool Online { get; set; } = true;
    public bool Elevated { get; set; }
    /// <summary>
    /// Has no initializer, so it is null unless assigned. Empty assigns a new CpuSnapshot, so use
    /// Empty when a non-null Cpu is needed.
    /// </summary>
    public CpuSnapshot Cpu { get; set; }
    public GpuSnapshot? Gpu { get; set; }
    public List<GpuSnapshot> Gpus { get; set; } = [];
    public MemorySnapshot Memory { get; set; }
    public List<StorageSnapshot> Storage { get; set; } = [];
    public List<NetworkSnapshot> Network { get; set; } = [];
    public List<FanSnapshot> Fans { get; set; } = [];

    /// <summary>
    /// Only Cpu and Memory are created here. Gpu stays null, and the list properties keep their
    /// empty initializers. Source defaults to an empty string.
    /// </summary>
    public static SystemSnapshot Empty(string source = "") => new()
    {
        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        Source = source,
        Cpu = new CpuSnapshot(),
        Memory = new MemorySnapshot(),
    };
}

public sealed class CpuSnapshot
{
    public string Name { get; set; } = "";
    public double? Load { get; set; }
    public double? Temperature { get; set; }
    public double? Power { get; set; }
    public double? Voltage { get; set; }
    public double? Clock { get; set; }
    public double? ClockMax { get; set; }
    public double? PCoreLoad { get; set; }
    public double? ECoreLoad { get; set; }
    public int? PCount { get; set; }
    public int? ECount { get; set; }
    /// <summary>
    /// Not nullable, so an unknown thread count reads as 0 rather than null.
    /// </summary>
    public int Threads { get; set; }
    public List<PerCoreInfo> PerCore { get; set; } = [];
}

public sealed class PerCoreInfo
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts as "generic" until a producer sets another core type.
    /// </summary>
    public string CoreType { get; set; } = "generic";
    public double? Load { get; set; }
    public double? Clock { get; set; }
}

public sealed class GpuSnapshot
{
    public string Id { get; set; } = "";
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public string Vendor { get; set; } = "";
    public bool Discrete { get; set; }
    public double? Temperature { get; set; }
    public double? Hotspot { get; set; }
    public double? Load { get; set; }
    public double? CoreClock { get; set; }
    public double? MemoryClock { get; set; }
    public double? MemoryLoad { get; set; }
    public double? MemoryUsedGb { get; set; }
    public double? MemoryTotalGb { get; set; }
    public double? Power { get; set; }
    public double? FanRpm { get; set; }
}

public sealed class MemorySnapshot
{
    public double? Load { get; set; }
    public double? UsedGb { get; set; }
    public double? AvailableGb { get; set; }
    public double? TotalGb { get; set; }
}

public sealed class StorageSnapshot
{
    public string Id { get; set; } = "";
    public string Model { get; set; } = "";
    public string Media { get; set; } = "";
    public double? Temperature { get; set; }
    public double? HealthPct { get; set; }
    public double? ActivityPct { get; set; }
    public double? ReadActivityPct { get; set; }
    public double? WriteActivityPct { get; set; }
    public double? ReadRateBytesSec { get; set; }
    public double? WriteRateBytesSec { get; set; }
}

public sealed class NetworkSnapshot
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Nullable, so a link state can be unknown as well as up or down.
    /// </summary>
    public bool? Up { get; set; }
    public double? UploadBytesSec { get; set; }
    public double? DownloadBytesSec { get; set; }
    public double? UploadedGb { get; set; }
    public double? DownloadedGb { get; set; }
    public double? UtilizationPct { get; set; }
    public long? LinkSpeedBps { get; set; }
}

public sealed class FanSnapshot
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Context { get; set; } = "";
    public double? Rpm { get; set; }
}
