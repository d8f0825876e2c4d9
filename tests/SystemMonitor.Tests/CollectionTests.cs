/*
 * Feeds fixed hardware trees through CompositeSource and SnapshotBuilder, with no real machine
 * involved. The tests check how natively read sensors are merged into matching GPUs and how
 * per-thread CPU loads become per-core entries.
 */
using SystemMonitor.Hardware;
using SystemMonitor.Monitoring;

namespace SystemMonitor.Tests;

/// <summary>From a hardware tree to a snapshot: the composite merge and the CPU section.</summary>
public sealed class CollectionTests
{
    /// <summary>
    /// Returns the same tree on every call, and Update does nothing, so values never change.
    /// </summary>
    private sealed class FixedSource(params HardwareDto[] tree) : IHardwareSource
    {
        public string Kind => "fixed";
        public bool ElevatedRecommended => false;
        public void Update() { }
        public IReadOnlyList<HardwareDto> EnumerateTree() => tree;
        public void Dispose() { }
    }

    /// <summary>
    /// Sensor identifiers are the hardware identifier plus the sensor's position, such as
    /// /nvapi/1/0.
    /// </summary>
    private static HardwareDto Node(string id, string type, params (string Name, string Type, double Value)[] sensors) => new()
    {
        Identifier = id, Name = "", Type = type,
        Sensors = sensors.Select((s, i) => new SensorDto { Identifier = $"{id}/{i}", Name = s.Name, Type = s.Type, Value = s.Value }).ToList(),
    };

    [Fact]
    public void Native_sensors_injected_into_two_gpus_keep_distinct_identifiers()
    {
        // Neither primary GPU has sensors of its own, and each native GPU brings one "GPU Core"
        // load. After the merge the two must not share an identifier, even though their names and
        // types match.
        var primary = new FixedSource(Node("/gpu-nvidia/0", "gpu-nvidia"), Node("/gpu-nvidia/1", "gpu-nvidia"));
        var native = new FixedSource(Node("/nvapi/0", "gpu-nvidia", ("GPU Core", "Load", 10)), Node("/nvapi/1", "gpu-nvidia", ("GPU Core", "Load", 20)));
        var ids = new CompositeSource(primary, native).EnumerateTree().SelectMany(h => h.Sensors).Select(s => s.Identifier).ToList();
        Assert.Equal(2, ids.Count);
        Assert.Equal(2, ids.Distinct().Count());
    }

    [Fact]
    public void Per_thread_loads_count_and_merge_by_core()
    {
        // Three P-cores with two threads each, loaded 10c + t (11, 12, 21, 22, 31, 32), plus two
        // E-cores without threads.
        var threads = new[] { 1, 2, 3 }.SelectMany(c => new[] { 1, 2 }.Select(t => ($"P-Core #{c} Thread #{t}", "Load", 10.0 * c + t)))
            .Append(("E-Core #4", "Load", 44)).Append(("E-Core #5", "Load", 45)).ToArray();
        var cpu = new SnapshotBuilder().Build([Node("/intelcpu/0", "cpu", threads)], "test", false, 1).Cpu!;
        Assert.Equal(3, cpu.PCount);
        Assert.Equal(2, cpu.ECount);
        Assert.Equal(["P-Core #1", "P-Core #2", "P-Core #3", "E-Core #4", "E-Core #5"], cpu.PerCore.Select(c => c.Name));
        // P-Core #2 merges 21 and 22 into 22, the larger of the two rather than their mean of
        // 21.5.
        Assert.Equal(22, cpu.PerCore[1].Load);
    }
}
