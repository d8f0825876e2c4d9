using Microsoft.Extensions.Hosting;
using SystemMonitor.Configuration;
using SystemMonitor.Hardware;
using SystemMonitor.Hardware.Native;
using SystemMonitor.Monitoring;

namespace SystemMonitor.Services;

/// <summary>
/// The local collection loop: every Collector.RefreshIntervalMs it samples this machine, publishes
/// the snapshot to the local tab, stores it in history, evaluates alerts and pushes it to /ws.
/// Game mode can pause it, or suspend the LibreHardwareMonitor source (the one that loads a
/// driver) and go on with the native source alone.
/// </summary>
public sealed class CollectorService : BackgroundService
{
    private readonly object _gate = new();
    private readonly AppConfig _config;
    private readonly RuntimeInfo _runtime;
    private readonly TabContext _tab;
    private readonly AlertService _alerts;
    private readonly BroadcastService _broadcast;
    private readonly SnapshotBuilder _builder = new(local: true);
    private LibreHardwareSource? _lhm;
    private WindowsNativeSource? _native;
    private IHardwareSource? _source;
    private volatile bool _paused;
    private bool _opened;

    public CollectorService(AppConfig config, RuntimeInfo runtime, TabRegistry tabs, AlertService alerts,
        BroadcastService broadcast)
    {
        _config = config;
        _runtime = runtime;
        _tab = tabs.GetOrCreateLocal();
        _alerts = alerts;
        _broadcast = broadcast;
    }

    public bool Paused => _paused;

    public bool DriverSuspended { get; private set; }

    /// <summary>Kind of the source in use; "none" while there is none.</summary>
    public string SourceKind { get { lock (_gate) return _source?.Kind ?? "none"; } }

    public void SetPaused(bool paused)
    {
        if (_paused == paused) return;
        _paused = paused;
        AppLog.Info(paused ? "collector paused" : "collector resumed");
    }

    public void SetDriverSuspended(bool suspended)
    {
        lock (_gate)
        {
            if (DriverSuspended == suspended) return;
            DriverSuspended = suspended;
            // Before the loop has opened the sources, or with the native source pinned, only the flag changes.
            if (!_opened || PinnedTo("native")) return;
            if (suspended)
            {
                _lhm?.Dispose();
                _lhm = null;
            }
            else OpenLhm();
            _source = Combine();
            AppLog.Info($"collector source: {_source?.Kind ?? "none"}");
        }
    }

    private bool PinnedTo(string kind) => string.Equals(_config.Collector.Source, kind, StringComparison.OrdinalIgnoreCase);

    private void OpenLhm()
    {
        _lhm = new LibreHardwareSource();
        _lhm.Open();
    }

    /// <summary>
    /// The default is LibreHardwareMonitor enriched on Windows by the native source;
    /// Collector.Source may pin one of them.
    /// </summary>
    private void OpenSources()
    {
        lock (_gate)
        {
            if (!PinnedTo("embedded") && (OperatingSystem.IsWindows() || PinnedTo("native")))
                _native = new WindowsNativeSource();
            if (!PinnedTo("native") && !DriverSuspended) OpenLhm();
            _source = Combine();
            _opened = true;
            AppLog.Info($"collector source: {_source?.Kind ?? "none"}");
        }
    }

    private IHardwareSource? Combine() => (_lhm, _native) switch
    {
        ({ } lhm, { } native) => new CompositeSource(lhm, native),
        ({ } lhm, null) => lhm,
        (null, { } native) => native,
        _ => null,
    };

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Opening LibreHardwareMonitor can take a while; the host starts without waiting for it.
        await Task.Yield();
        OpenSources();
        AppLog.Info($"collector started: every {_config.Collector.RefreshIntervalMs} ms");
        while (!ct.IsCancellationRequested)
        {
            if (!_paused)
            {
                try { Sample(); }
                catch (Exception ex) { AppLog.Error("collector sample failed", ex); }
            }
            try { await Task.Delay(Math.Max(100, _config.Collector.RefreshIntervalMs), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Sample()
    {
        IReadOnlyList<HardwareDto> tree;
        string kind;
        lock (_gate)
        {
            _source?.Update();
            tree = _source?.EnumerateTree() ?? [];
            kind = _source?.Kind ?? "none";
        }
        var flat = TreeScanner.Scan(tree);
        var snapshot = _builder.Build(tree, kind, _runtime.Elevated, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _tab.Bus.Publish(snapshot, tree, flat);
        _tab.History.AppendSnapshot(snapshot);
        _alerts.Evaluate(_tab.Id, _tab.Name, snapshot);
        _broadcast.PublishToTab(_tab.Id, snapshot);
    }

    public override void Dispose()
    {
        lock (_gate)
        {
            _source = null;
            _lhm?.Dispose();
            _native?.Dispose();
            _lhm = null;
            _native = null;
        }
        base.Dispose();
    }
}
