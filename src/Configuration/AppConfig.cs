namespace SystemMonitor.Configuration;

/// <summary>Settings read from config.json beside the executable.</summary>
public sealed class AppConfig
{
    public WindowConfig Window { get; set; } = new();
    public ServerConfig Server { get; set; } = new();
    public DashboardConfig Dashboard { get; set; } = new();
    public CollectorConfig Collector { get; set; } = new();
    public HistoryConfig History { get; set; } = new();
    /// <summary>Sent to the dashboard by /api/config; it colours values with them.</summary>
    public ThresholdsConfig Thresholds { get; set; } = new();
    public AlertsConfig Alerts { get; set; } = new();
    public GameModeConfig GameMode { get; set; } = new();
    public List<RemoteConfig> Remotes { get; set; } = [];
    /// <summary>Writes AppLog.Debug messages.</summary>
    public bool Debug { get; set; }
}

public sealed class WindowConfig
{
    /// <summary>The tray builds its window only when this is on; otherwise the browser opens.</summary>
    public bool Enabled { get; set; } = true;
    public bool ShowOnStart { get; set; } = true;
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 800;
}

public sealed class ServerConfig
{
    public int Port { get; set; } = 8765;
}

public sealed class DashboardConfig
{
    public string Title { get; set; } = "System Monitor";
    public int DefaultWindowMinutes { get; set; } = 10;
}

public sealed class CollectorConfig
{
    public int RefreshIntervalMs { get; set; } = 1000;
    /// <summary>"auto" chooses by platform; "embedded" or "native" pins one source.</summary>
    public string Source { get; set; } = "auto";
}

public sealed class HistoryConfig
{
    public int DurationMinutes { get; set; } = 30;
    public int MaxPointsPerMetric { get; set; } = 4000;
}

/// <summary>Warning and critical levels per kind of value.</summary>
public sealed class ThresholdsConfig
{
    public Threshold CpuTemperature { get; set; } = new() { Warn = 75, Critical = 90 };
    public Threshold GpuTemperature { get; set; } = new() { Warn = 75, Critical = 88 };
    public Threshold StorageTemperature { get; set; } = new() { Warn = 50, Critical = 60 };
    /// <summary>CPU, GPU, memory and disk activity percentages.</summary>
    public Threshold Load { get; set; } = new() { Warn = 80, Critical = 95 };
}

public sealed class Threshold
{
    public double Warn { get; set; }
    public double Critical { get; set; }
}

public sealed class AlertsConfig
{
    public bool Enabled { get; set; } = true;
    public bool Sound { get; set; } = true;
    public List<AlertRule> Rules { get; set; } = [];
}

public sealed class AlertRule
{
    public string Id { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "";
    /// <summary>Tab id, or "*" for every tab.</summary>
    public string Tab { get; set; } = "local";
    /// <summary>Metric key, e.g. "cpu.temperature".</summary>
    public string Metric { get; set; } = "";
    /// <summary>"above" or "below".</summary>
    public string Condition { get; set; } = "above";
    public double Threshold { get; set; }
    /// <summary>How long the condition must hold before the alert fires; 0 = at once.</summary>
    public int ForSeconds { get; set; }
    /// <summary>How far back past the threshold the value must go to clear.</summary>
    public double Hysteresis { get; set; }
    public bool Sound { get; set; } = true;
    public string SoundFile { get; set; } = "";
    public bool Notify { get; set; } = true;
    /// <summary>Repeat interval while active; 0 = never.</summary>
    public int RepeatSeconds { get; set; }
}

public sealed class GameModeConfig
{
    public bool Enabled { get; set; } = true;
    public string Action { get; set; } = GameModeAction.SuspendDriver;
    public int PollSeconds { get; set; } = 5;
    /// <summary>Process names (with or without .exe) that turn game mode on.</summary>
    public List<string> Processes { get; set; } = [];
}

public sealed class RemoteConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Base URL of the remote machine's LibreHardwareMonitor web server.</summary>
    public string Url { get; set; } = "";
}

/// <summary>What game mode does to the collector.</summary>
public static class GameModeAction
{
    /// <summary>Stop sampling altogether.</summary>
    public const string Pause = "pause";
    /// <summary>Only report game mode; the collector is left alone.</summary>
    public const string Off = "off";
    /// <summary>Unload the driver-based source and go on with the native one.</summary>
    public const string SuspendDriver = "suspend-driver";

    public static string Normalize(string? action) => action?.Trim().ToLowerInvariant() switch
    {
        Pause => Pause,
        Off => Off,
        _ => SuspendDriver,
    };
}
