/*
 * Plain data types for a per-disk SMART report. A SmartReport holds drive identity, summary health
 * figures and two lists, one of SmartAttribute rows and one of SmartSensorValue readings. The
 * classes carry no logic. Non-nullable strings default to empty, except Source, which starts as
 * "none". Both lists start empty, so consumers can enumerate them without null checks.
 */
namespace SystemMonitor.Models;

public sealed class SmartAttribute
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Value { get; set; }
    public int Worst { get; set; }
    public int? Threshold { get; set; }
    public long Raw { get; set; }
    public string RawText { get; set; } = "";
    public bool Critical { get; set; }
    /// <summary>
    /// Nullable, so it can stay unset as well as true or false.
    /// </summary>
    public bool? Ok { get; set; }
}

public sealed class SmartSensorValue
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public double? Value { get; set; }
    public string Unit { get; set; } = "";
}

public sealed class SmartReport
{
    public string DiskId { get; set; } = "";
    public string? Serial { get; set; }
    public int? DriveIndex { get; set; }
    public string Model { get; set; } = "";
    public string Media { get; set; } = "";
    public string Source { get; set; } = "none";
    public bool FullSmartAvailable { get; set; }
    public bool? PredictFailure { get; set; }
    public double? Temperature { get; set; }
    public double? HealthPct { get; set; }
    public double? PowerOnHours { get; set; }
    public List<SmartAttribute> Attributes { get; set; } = [];
    public List<SmartSensorValue> Sensors { get; set; } = [];
    public string? Note { get; set; }
    public long CollectedAt { get; set; }
}
