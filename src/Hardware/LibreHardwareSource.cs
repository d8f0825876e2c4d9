/*
 * Wraps a LibreHardwareMonitor Computer with every sensor group enabled except network. Open
 * starts it, and Update walks the hardware tree with a visitor that refreshes each node.
 * EnumerateTree then copies the current readings into newly built DTOs, so each call returns a
 * fresh snapshot. Failures in opening, updating or mapping are logged rather than thrown.
 */
using LibreHardwareMonitor.Hardware;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware;

/// <summary>
/// Embeds LibreHardwareMonitorLib into the process: opens the Computer with the enabled
/// sensor groups, traverses the tree to refresh values, and captures everything into
/// transport DTOs.
/// </summary>
public sealed class LibreHardwareSource : IHardwareSource
{
    public string Kind => "embedded";
    /// <summary>LHM reads some sensors only with admin rights.</summary>
    public bool ElevatedRecommended => true;

    private readonly Computer _computer = new()
    {
        IsCpuEnabled = true,
        IsGpuEnabled = true,
        IsMemoryEnabled = true,
        IsMotherboardEnabled = true,
        IsStorageEnabled = true,
        IsNetworkEnabled = false,
        IsControllerEnabled = true,
        IsPsuEnabled = true,
        IsBatteryEnabled = true,
    };

    public void Open()
    {
        try
        {
            _computer.Open();
            AppLog.Info("LibreHardwareMonitor computer opened");
        }
        catch (Exception e)
        {
            AppLog.Error("LHM Open failed", e);
            // Don't rethrow — allow the dashboard to come up even if some driver fails.
        }
    }

    public void Update()
    {
        // Accept calls VisitComputer, whose Traverse reaches every top-level node. Each
        // VisitHardware then recurses into that node's sub-hardware.
        try { _computer.Accept(Visitor); }
        catch (Exception e) { AppLog.Error("LHM update failed", e); }
    }

    public IReadOnlyList<HardwareDto> EnumerateTree()
    {
        var result = new List<HardwareDto>();
        foreach (var hw in _computer.Hardware)
        {
            var dto = Map(hw);
            if (dto is not null) result.Add(dto);
        }
        return result;
    }

    /// <summary>
    /// A sub-hardware node takes this node's identifier as its Parent. An exception inside a
    /// child's Map drops only that child's subtree, because the child returns null and is skipped.
    /// </summary>
    private static HardwareDto? Map(IHardware hw)
    {
        try
        {
            var dto = new HardwareDto
            {
                Identifier = hw.Identifier.ToString(),
                Name = hw.Name ?? "",
                Type = MapType(hw.HardwareType.ToString()),
            };
            foreach (var s in hw.Sensors)
            {
                dto.Sensors.Add(new SensorDto
                {
                    Identifier = s.Identifier?.ToString() ?? "",
                    Parent = dto.Identifier,
                    Name = s.Name ?? "",
                    Type = s.SensorType.ToString(),
                    Value = s.Value,
                });
            }
            foreach (var sub in hw.SubHardware)
            {
                var subDto = Map(sub);
                if (subDto is not null)
                {
                    subDto.Parent = dto.Identifier;
                    dto.SubHardware.Add(subDto);
                }
            }
            return dto;
        }
        catch (Exception e)
        {
            AppLog.Error($"failed to map hardware '{hw.Name}'", e);
            return null;
        }
    }

    // HardwareType enum name → lowercase type slug.
    internal static string MapType(string lhmType) => lhmType switch
    {
        "GpuNvidia" => "gpu-nvidia",
        "GpuAti" => "gpu-amd",
        "GpuIntel" => "gpu-intel",
        "SuperIO" => "superio",
        _ => lhmType.ToLowerInvariant(),
    };

    public void Dispose() => _computer.Close();

    /// <summary>
    /// One static visitor is shared by all instances, since it keeps no state.
    /// </summary>
    private static readonly UpdateVisitor Visitor = new();

    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);
        public void VisitHardware(IHardware hardware)
        {
            // A failed refresh is logged at debug level only, and traversal still continues into
            // that node's children.
            try { hardware.Update(); }
            catch (Exception e) { AppLog.Debug($"update failed for '{hardware.Name}': {e.Message}"); }
            hardware.Traverse(this);
        }
        /// <summary>
        /// Sensor and parameter values are refreshed through their hardware's Update, so these
        /// visits do nothing.
        /// </summary>
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }
}
