// Stand-in for LibreHardwareMonitorLib that reads this Linux machine (/proc and /sys).
// Holds only the members SystemMonitor's LibreHardwareSource calls.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAti, GpuIntel, Storage, Network,
    Cooler, EmbeddedController, Psu, Battery,
}

public enum SensorType
{
    Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control,
    Level, Factor, Data, SmallData, Throughput, Energy, Noise, Humidity,
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    IList<IHardware> Hardware { get; }
    void Accept(IVisitor visitor);
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    Identifier Identifier { get; }
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Traverse(IVisitor visitor);
}

public interface ISensor
{
    Identifier Identifier { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

/// <summary>Nothing here reads parameters; the type exists for IVisitor.</summary>
public interface IParameter { }

/// <summary>A path of segments; ToString gives "/a/b/c".</summary>
public sealed class Identifier
{
    private readonly string _path;
    public Identifier(params string[] segments) => _path = "/" + string.Join('/', segments);
    public Identifier(Identifier parent, params string[] segments)
        => _path = parent._path + "/" + string.Join('/', segments);
    public override string ToString() => _path;
    public override bool Equals(object? obj) => obj is Identifier o && o._path == _path;
    public override int GetHashCode() => _path.GetHashCode();
}
