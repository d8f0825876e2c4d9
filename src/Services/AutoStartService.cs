using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SystemMonitor.Services;

/// <summary>
/// Off is the first member and is therefore the enum's default value.
/// </summary>
public enum AutoStartMode
{
    Off,
    Agent,
    Gui,
    GuiConsole,
    GuiMinimized,
}

public sealed record AutoStartStatus(
    bool Enabled,
    AutoStartMode Mode,
    string? RegisteredPath,
    string ExePath,
    bool PathMatches);
