// Stand-in for LibreHardwareMonitorLib that reads this Linux machine (/proc and /sys).
// Only the CPU, memory and storage groups find hardware; the other groups find none.
namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }

    public IList<IHardware> Hardware
    {
        get { lock (_hardware) return _hardware.ToArray(); }
    }

    /// <summary>Builds the hardware list from the enabled groups. Missing files give no hardware.</summary>
    public void Open()
    {
        var found = new List<IHardware>();
        if (IsCpuEnabled && LinuxCpu.TryCreate() is { } cpu) found.Add(cpu);
        if (IsMemoryEnabled && LinuxMemory.TryCreate() is { } mem) found.Add(mem);
        if (IsStorageEnabled) found.AddRange(LinuxDisk.CreateAll());
        lock (_hardware)
        {
            _hardware.Clear();
            _hardware.AddRange(found);
        }
    }

    public void Close()
    {
        lock (_hardware) _hardware.Clear();
    }

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hw in Hardware) visitor.VisitHardware(hw);
    }
}
