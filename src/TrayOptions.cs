using SystemMonitor.Configuration;
using SystemMonitor.Services;

namespace SystemMonitor;

/// <summary>Settings and callbacks handed to the tray context at startup.</summary>
internal sealed class TrayOptions
{
    public required string Url { get; init; }
    public required Action ExitApp { get; init; }
    public AlertService? Alerts { get; init; }
    public GameModeService? GameMode { get; init; }
    /// <summary>
    /// The embedded window is built only when Config enables it and ServerReady is also set.
    /// </summary>
    public AppConfig? Config { get; init; }
    public Task? ServerReady { get; init; }
    public Action? SaveConfig { get; init; }
}
