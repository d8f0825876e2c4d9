/*
 * Names the possible ways of starting automatically, including none.
 */
using Microsoft.Win32;

namespace SystemMonitor.Services;

/// <summary>Auto-start mode.</summary>
public enum AutoStartMode
{
    /// <summary>
    /// Zero value, so it is what default(AutoStartMode) yields.
    /// </summary>
    None,
    Task,
    Registry
}
