/*
 * Plain transport objects for the hardware tree. Each node holds its sensors and child hardware,
 * and records its parent node's Identifier in Parent.
 */
namespace SystemMonitor.Hardware;

public sealed class SensorDto
{
    public string Identifier { get; init; } = "";
    /// <summary>
    /// Parent, Name, Type and Value stay settable after construction because merging code reassigns
    /// them, for example renaming per-core load sensors.
    /// </summary>
    public string Parent { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public double? Value { get; set; }
}

public sealed class HardwareDto
{
    public string Identifier { get; init; } = "";
    public string Parent { get; set; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public List<HardwareDto> SubHardware { get; init; } = new();
    public List<SensorDto> Sensors { get; init; } = new();

    /// <summary>
    /// Optional free-form key/value text attached to a node.
    /// </summary>
    public Dictionary<string, string>? Meta { get; set; }
}
