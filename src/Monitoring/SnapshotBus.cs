/*
 * Holds the latest snapshot, hardware tree and flat sensor list in volatile fields that are read
 * without locks. Publish replaces all three, then notifies subscribers with the new snapshot.
 */
using SystemMonitor.Hardware;
using SystemMonitor.Models;
using SystemMonitor.Services;

namespace SystemMonitor.Monitoring;

/// Per-tab last-known-good state. Background collectors publish here; endpoints read.
public sealed class SnapshotBus
{
    /// <summary>
    /// Starts from an empty snapshot so that Latest is never null before the first Publish.
    /// </summary>
    private volatile SystemSnapshot _snapshot = SystemSnapshot.Empty("");
    private volatile IReadOnlyList<HardwareDto> _tree = Array.Empty<HardwareDto>();
    private volatile IReadOnlyList<FlatSensor> _flat = Array.Empty<FlatSensor>();

    public event Action<SystemSnapshot>? OnSnapshot;

    public SystemSnapshot Latest => _snapshot;
    public IReadOnlyList<HardwareDto> Tree => _tree;
    public IReadOnlyList<FlatSensor> Flat => _flat;

    public void Publish(SystemSnapshot snapshot, IReadOnlyList<HardwareDto> tree, IReadOnlyList<FlatSensor> flat)
    {
        _snapshot = snapshot;
        _tree = tree;
        _flat = flat;
        // A throwing handler stops any later handlers of the multicast event, but the exception is
        // logged rather than rethrown to the publisher.
        try { OnSnapshot?.Invoke(snapshot); }
        catch (Exception ex) { AppLog.Error("OnSnapshot subscriber failed", ex); }
    }
}
