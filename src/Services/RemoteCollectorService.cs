/*
 * Polls one remote machine about once a second. Each pass refreshes the LHM source, builds a
 * snapshot from its sensor tree and hands it to the tab's bus and history, to alerts when online,
 * and to the broadcast. A failed pass is logged and the loop carries on until cancellation.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using SystemMonitor.Hardware;
using SystemMonitor.Monitoring;

namespace SystemMonitor.Services;

/// <summary>Опрашивает одну удалённую машину по LHM Web Server и публикует в её вкладку.</summary>
public sealed class RemoteCollectorService : BackgroundService
{
    private readonly TabContext _tab;
    private readonly BroadcastService _broadcast;
    private readonly RemoteLhmSource _source;
    private readonly AlertService? _alerts;

    public RemoteCollectorService(TabContext tab, BroadcastService broadcast, Configuration.RemoteConfig remote,
        AlertService? alerts = null)
    {
        _tab = tab;
        _broadcast = broadcast;
        _source = new RemoteLhmSource(remote.Name, remote.Url);
        _alerts = alerts;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yields first, so StartAsync returns to its caller at once instead of running the first
        // poll synchronously.
        await Task.Yield();
        var builder = new SnapshotBuilder(local: false);
        var interval = TimeSpan.FromSeconds(1);

        AppLog.Info($"remote collector started: tab='{_tab.Id}'");
        while (!ct.IsCancellationRequested)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                await _source.UpdateAsync(ct);
                var roots = _source.EnumerateTree();
                var flat = TreeScanner.Scan(roots);
                var snapshot = builder.Build(roots, "remote", false, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                snapshot.Source = "remote";
                snapshot.Online = _source.Online;

                _tab.Bus.Publish(snapshot, roots, flat);
                _tab.History.AppendSnapshot(snapshot);
                // Alerts are checked only for online snapshots, so an unreachable machine raises
                // no sensor alerts here.
                if (snapshot.Online) _alerts?.Evaluate(_tab.Id, _tab.Name, snapshot);
                _broadcast.PublishToTab(_tab.Id, snapshot);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                AppLog.Error($"remote collector '{_tab.Id}' iteration failed", ex);
            }

            // Sleeps out the rest of the one-second period: a pass taking 300 ms waits 700 ms, and
            // one taking over a second waits just 1 ms before the next poll.
            var remaining = (int)(interval.TotalMilliseconds - sw.ElapsedMilliseconds);
            try
            {
                if (remaining > 0) await Task.Delay(remaining, ct);
                else await Task.Delay(1, ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    public override void Dispose()
    {
        // Releases the LHM source together with the base service.
        _source.Dispose();
        base.Dispose();
    }
}
