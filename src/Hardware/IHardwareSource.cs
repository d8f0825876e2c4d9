using System;
using System.Collections.Generic;

namespace SystemMonitor.Hardware;

/// <summary>
/// One backend that snapshots part of the machine.
/// </summary>
public interface IHardwareSource : IDisposable
{
    /// <summary>Stable key identifying this source.</summary>
    string Kind { get; }

    /// <summary>True if this source should run with elevation.</summary>
    bool ElevatedRecommended { get; }

    /// <summary>Refresh internal state.</summary>
    void Update();

    /// <summary>
    /// Return the device tree as a top-level HardwareDto list.
    /// </summary>
    IReadOnlyList<HardwareDto> EnumerateTree();
}
