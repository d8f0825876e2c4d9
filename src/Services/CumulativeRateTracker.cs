/*
 * Turns ever-growing counters into per-second rates, keeping one previous sample per key; each
 * key's state has its own lock, so different keys never block each other.
 */
using System.Collections.Concurrent;

namespace SystemMonitor.Services;

/// <summary>
/// Converts monotonic hardware byte counters into bytes/second. Shared between
/// local snapshot building and remote LHM polling.
/// </summary>
public sealed class CumulativeRateTracker
{
    private readonly ConcurrentDictionary<string, State> _states = new();
    private readonly object _gate = new();

    /// <summary>
    /// Returns null on NaN or infinity, on a key's first sample, or before minIntervalSec has
    /// passed, in which case the baseline is kept and the next call spans the longer gap; e.g. 1000
    /// at t=10 then 3000 at t=12 gives 2000 / 2 = 1000 per second.
    /// </summary>
    public double? Rate(string key, double cumulativeValue, double nowSeconds, double minIntervalSec = 0.2)
    {
        if (double.IsNaN(cumulativeValue) || double.IsInfinity(cumulativeValue))
            return null;

        var state = _states.GetOrAdd(key, _ => new State());
        lock (state)
        {
            if (!state.HasPrev)
            {
                state.LastValue = cumulativeValue;
                state.LastTs = nowSeconds;
                state.HasPrev = true;
                return null;
            }

            var dtSec = nowSeconds - state.LastTs;
            if (dtSec < minIntervalSec)
                return null;

            // A drop means the counter restarted: it yields rate 0 and the new value becomes the
            // baseline.
            var delta = cumulativeValue < state.LastValue
                ? 0.0
                : cumulativeValue - state.LastValue;
            state.LastValue = cumulativeValue;
            state.LastTs = nowSeconds;
            return delta / dtSec;
        }
    }

    /// <summary>
    /// The next Rate call for this key starts afresh and returns null.
    /// </summary>
    public void Reset(string key)
    {
        var state = _states.GetOrAdd(key, _ => new State());
        lock (state)
            state.HasPrev = false;
    }

    private sealed class State
    {
        public double LastValue;
        public double LastTs;
        public bool HasPrev;
    }
}
