namespace SystemMonitor.Services;

/// <summary>What to do with an alert after re-evaluation.</summary>
public enum AlertAction
{
    /// <summary>
    /// None is zero, the value any unassigned AlertAction holds.
    /// </summary>
    None,
    Fire,
    Repeat,
    Clear
}
