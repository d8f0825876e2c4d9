using SystemMonitor.Hardware;

namespace SystemMonitor.Monitoring;

/// <summary>
/// Flattens LHM's nested hardware tree into a list of sensors, preserving both
/// ends of the sub-hardware chain and skipping cycles.
/// </summary>
public static class TreeScanner
{
    /// <summary>
    /// Output is depth-first: an item's own sensors come before those of its sub-hardware, in the
    /// tree's order.
    /// </summary>
    public static List<FlatSensor> Scan(IEnumerable<HardwareDto> tree)
    {
        var acc = new List<FlatSensor>();
        // Holds only the identifiers on the current path. Identifiers differing only in letter
        // case count as the same item.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in tree)
            Walk(root, root, "", acc, visited);

        return acc;
    }

    private static void Walk(HardwareDto root, HardwareDto current, string chainPrefix,
        List<FlatSensor> acc, HashSet<string> visited)
    {
        // Be defensive against an item re-appearing along its own chain.
        if (!visited.Add(current.Identifier)) return;

        var here = chainPrefix.Length == 0 ? current.Name : chainPrefix + " / " + current.Name;

        foreach (var sensor in current.Sensors)
        {
            acc.Add(new FlatSensor
            {
                Root = root,
                Owner = current,
                ChainText = here,
                Sensor = sensor,
            });
        }

        foreach (var child in current.SubHardware)
            Walk(root, child, here, acc, visited);

        // Removing on the way out limits the guard to the current chain. An item reached through
        // two separate branches is scanned once per branch, and its sensors appear twice.
        visited.Remove(current.Identifier);
    }

    /// <summary>Nested tree shape with units, for debug output.</summary>
    public static object ToDebugTree(IEnumerable<HardwareDto> tree)
    {
        var nodes = new List<object>();
        foreach (var h in tree)
            nodes.Add(Node(h));
        return new { Root = nodes };
    }

    private static object Node(HardwareDto hw) => new
    {
        Name = hw.Name,
        Type = hw.Type,
        Identifier = hw.Identifier,
        Sensors = hw.Sensors.Select(s => new
        {
            Name = s.Name,
            Type = s.Type,
            Value = s.Value,
            Unit = Units.ForSensorType(s.Type),
            Id = s.Identifier,
        }).ToList(),
        SubHardware = hw.SubHardware.Select(Node).ToList(),
    };
}
