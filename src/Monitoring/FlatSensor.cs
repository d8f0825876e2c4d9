using SystemMonitor.Hardware;

namespace SystemMonitor.Monitoring;

/// <summary>
/// One sensor reading pulled out of the hardware tree, paired with the hardware
/// items it belongs to. <c>Root</c> is the top-level item the walk started from;
/// <c>Owner</c> is the item carrying the sensor itself.
/// </summary>
public sealed class FlatSensor
{
    public required HardwareDto Root { get; init; }
    public required HardwareDto Owner { get; init; }
    /// <summary>
    /// Names from Root down to Owner joined by " / ", so a top-level sensor has just its item's
    /// name and a child of "CPU" has "CPU / Core".
    /// </summary>
    public required string ChainText { get; init; }
    public required SensorDto Sensor { get; init; }

    public string Name => Sensor.Name;
    public string Type => Sensor.Type;
    public double? Value => Sensor.Value;
}
