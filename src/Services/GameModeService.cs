using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using SystemMonitor.Configuration;

namespace SystemMonitor.Services;

/// <summary>
/// Game mode watcher: polls the set of running processes, looks for one of the
/// configured candidates, and switches the collector into low-impact mode
/// while one is running. The check itself is a lightweight process listing
/// (no WMI counters, no sensor updates), so it is safe to run every second
/// during a game.
/// </summary>
public sealed class GameModeService : BackgroundService
{
    private readonly object _gate = new();
    private readonly object _applyGate = new();
    private readonly AppConfig _config;
    private readonly CollectorService? _collector;
    private readonly Func<IEnumerable<string>> _runningProcesses;

    private bool _manual;
    private string? _trigger;

    public GameModeService(AppConfig config, CollectorService? collector)
        : this(config, collector, null)
    {
    }

    public GameModeService(AppConfig config, CollectorService? collector, Func<IEnumerable<string>>? runningProcesses)
    {
        _config = config;
        _collector = collector;
        // By default the real process list is read; a list can be injected instead.
        _runningProcesses = runningProcesses ?? RunningProcessNames;
    }

    /// <summary>Игровой режим включился или выключился.</summary>
    public event Action? Changed;

    public bool Active { get; private set; }

    /// <summary>Процесс, запустивший режим, или null.</summary>
    public string? Trigger { get { lock (_gate) return _trigger; } }

    public bool ManualOverride { get { lock (_gate) return _manual; } }

    public void SetManual(bool on)
    {
        lock (_gate) _manual = on;
        Reevaluate();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // BackgroundService runs ExecuteAsync synchronously up to the first await. Yielding keeps
        // the first check from holding up host startup.
        await Task.Yield();
        AppLog.Info($"game mode watcher: enabled={_config.GameMode.Enabled}, action={_config.GameMode.Action}, " +
                    $"processes=[{string.Join(", ", _config.GameMode.Processes)}]");

        while (!ct.IsCancellationRequested)
        {
            try { Reevaluate(); }
            catch (Exception ex) { AppLog.Error("game mode check failed", ex); }

            // The interval is re-read each cycle and clamped to 1–60 s, so 0 or a negative value
            // polls every second.
            var delay = TimeSpan.FromSeconds(
                Math.Clamp(_config.GameMode.PollSeconds, 1, 60));
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Reevaluate()
    {
        bool now;
        lock (_gate)
        {
            var detected = _config.GameMode.Enabled ? DetectGame() : null;
            // The manual override wins: the trigger reads "manual" even when a game is also
            // running, and the mode stays on even when detection is disabled.
            var trigger = _manual ? "manual" : detected;
            now = _manual || detected != null;
            // Nothing happens unless Active or the trigger changed. A new trigger with the same
            // Active still re-applies and raises Changed.
            if (now == Active && trigger == _trigger) return;

            var was = Active;
            Active = now;
            _trigger = trigger;
            if (now != was)
                AppLog.Info(now
                    ? $"game mode ON (источник: {trigger}), действие: {GameModeAction.Normalize(_config.GameMode.Action)}"
                    : "game mode OFF, возвращаем полный источник");
        }

        // The collector calls and subscribers run outside _gate, so readers of Trigger on other
        // threads are not blocked by them. Apply reads Active under its own lock, so the latest
        // decision is the one applied last.
        lock (_applyGate) Apply(Active);
        try { Changed?.Invoke(); }
        catch (Exception ex) { AppLog.Debug("game mode notify failed: " + ex.Message); }
    }

    private void Apply(bool active)
    {
        if (_collector == null) return;
        // Each branch sets both switches, so changing the action between checks never leaves the
        // other one on. Unknown actions fall to driver suspension.
        switch (GameModeAction.Normalize(_config.GameMode.Action))
        {
            case "pause":
                _collector.SetDriverSuspended(false);
                _collector.SetPaused(active);
                break;
            case "off":
                _collector.SetPaused(false);
                _collector.SetDriverSuspended(false);
                break;
            default:
                _collector.SetPaused(false);
                _collector.SetDriverSuspended(active);
                break;
        }
    }

    private string? DetectGame()
    {
        var candidates = _config.GameMode.Processes
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Normalize(p))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no non-blank candidates, only the manual override can turn the mode on.
        if (candidates.Count == 0) return null;

        foreach (var name in _runningProcesses())
        {
            var normalized = Normalize(name);
            // The first match in enumeration order wins, and it is reported in normalized form.
            if (candidates.Contains(normalized))
                return normalized;
        }
        return null;
    }

    /// <summary>Process names arrive with or without the .exe suffix; compare case-insensitively without it.</summary>
    internal static string Normalize(string processName)
    {
        var trimmed = processName.Trim();
        // Example: " Game.EXE " becomes "Game".
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^4]
            : trimmed;
    }

    private static IEnumerable<string> RunningProcessNames()
    {
        var names = new List<string>(256);
        try
        {
            foreach (var process in Process.GetProcesses())
            {
                // Dispose runs for every process, including those whose name could not be read.
                try { names.Add(process.ProcessName); }
                catch { /* process exited between enumeration and name read */ }
                finally { process.Dispose(); }
            }
        }
        catch (Exception ex) { AppLog.Debug("cannot enumerate processes: " + ex.Message); }
        return names;
    }
}
