/*
 * Keeps the tabs keyed by id, each with its own SnapshotBus and a HistoryStore built from the
 * shared config. The local tab is created lazily by GetOrCreateLocal or Resolve, and remote tabs
 * by GetOrCreateRemote. All lists the tabs with the local tab first, then the remote tabs in the
 * order given to SetRemoteOrder.
 */
using SystemMonitor.Configuration;
using SystemMonitor.Monitoring;

namespace SystemMonitor.Services;

/// One "tab" = one data source + its own SnapshotBus + its own HistoryStore.
///  - local  : LibreHardwareMonitor on this machine.
///  - remote : polls an LHM web interface on another machine.
public sealed class TabContext
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public required string Kind { get; init; }            // "local" | "remote"
    public required SnapshotBus Bus { get; init; }
    public required HistoryStore History { get; init; }
}

public sealed class TabRegistry
{
    public const string LocalTabId = "local";

    private readonly AppConfig _config;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TabContext> _tabs = new();
    private readonly object _orderGate = new();
    private List<string> _remoteOrder = new();

    public TabRegistry(AppConfig config) => _config = config;

    public void SetRemoteOrder(IReadOnlyList<string> ids)
    {
        // ToList copies the ids, so later changes to the caller's list do not change the order.
        lock (_orderGate) _remoteOrder = ids.ToList();
    }

    /// <summary>
    /// Kind is assigned from LocalTabId, so the local tab's Id and Kind are both "local".
    /// </summary>
    public TabContext GetOrCreateLocal() => _tabs.GetOrAdd(LocalTabId, _ => new TabContext
    {
        Id = LocalTabId,
        Name = Environment.MachineName,
        Kind = LocalTabId,
        Bus = new SnapshotBus(),
        History = new HistoryStore(_config),
    });

    /// <summary>
    /// If the id already exists, the existing tab is returned unchanged and the new name is not
    /// applied. A blank name falls back to the id.
    /// </summary>
    public TabContext GetOrCreateRemote(string id, string name) => _tabs.GetOrAdd(id, _ => new TabContext
    {
        Id = id,
        Name = string.IsNullOrWhiteSpace(name) ? id : name,
        Kind = "remote",
        Bus = new SnapshotBus(),
        History = new HistoryStore(_config),
    });

    public bool TryGet(string id, out TabContext tab) => _tabs.TryGetValue(id, out tab!);

    /// <summary>
    /// This can also remove the local tab, and Resolve would then create a fresh one with an empty
    /// bus and history.
    /// </summary>
    public bool Remove(string id) => _tabs.TryRemove(id, out _);

    public TabContext? Resolve(string? tabId)
    {
        // A null, empty or "local" id always yields the local tab, creating it if needed; any
        // other unknown id gives null.
        if (string.IsNullOrEmpty(tabId) || tabId == LocalTabId)
            return !_tabs.TryGetValue(LocalTabId, out var l) ? GetOrCreateLocal() : l;
        return _tabs.TryGetValue(tabId, out var t) ? t : null;
    }

    public IReadOnlyCollection<TabContext> All()
    {
        List<string> order;
        lock (_orderGate) order = _remoteOrder;
        // Unlisted ids rank as short.MaxValue, then ties break by id, ignoring case. With order
        // ["b","a"] and tabs local, a, b, c, the result is local, b, a, c.
        return _tabs.Values
            .OrderBy(t => t.Id == LocalTabId ? 0 : 1)
            .ThenBy(t => { var i = order.IndexOf(t.Id); return i < 0 ? short.MaxValue : i; })
            .ThenBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
