namespace SystemMonitor.Services;

/// <summary>Runtime facts about this process exposed to the API and UI.</summary>
public sealed class RuntimeInfo
{
    public bool Elevated { get; init; }

    /// <summary>
    /// Empty means configuration changes are never written to disk.
    /// </summary>
    public string ConfigPath { get; init; } = "";
}
