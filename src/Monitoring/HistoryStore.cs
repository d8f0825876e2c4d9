/*
 * Records timestamped numeric readings per metric key in fixed-size circular buffers and returns
 * the points that are newer than a time cutoff. HistoryStore maps each key to a MetricHistory,
 * created on that key's first append. Each MetricHistory re-reads its capacity and window length
 * from config through delegates, and wraps a RingBuffer that overwrites its oldest entry once
 * full. AppendSnapshot flattens a snapshot into key/value pairs that all share the snapshot's
 * timestamp. SnapshotWindow and GetSeries read windows back, and windowing expects points to
 * arrive in nondecreasing timestamp order.
 */
using System.Collections.Concurrent;
using System.Text;
using SystemMonitor.Configuration;
using SystemMonitor.Models;

namespace SystemMonitor.Monitoring;

/// <summary>
/// Ts is compared against Unix-second cutoffs, so it holds seconds; a null Value is stored like any
/// other point.
/// </summary>
public sealed class HistoryPoint
{
    public long Ts { get; set; }
    public double? Value { get; set; }
    public HistoryPoint() { }
    public HistoryPoint(long ts, double? value) { Ts = ts; Value = value; }
}

/// <summary>
/// _head is the next slot to write and _count is the number of valid items, capped at the capacity,
/// so a full buffer overwrites its oldest item on each Add.
/// </summary>
public sealed class RingBuffer<T>
{
    private readonly T[] _items;
    private int _head;
    private int _count;
    private readonly object _gate = new();

    public RingBuffer(int capacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _items = new T[capacity];
    }

    public int Capacity => _items.Length;
    public int Count { get { lock (_gate) return _count; } }

    public void Add(T item)
    {
        lock (_gate)
        {
            _items[_head] = item;
            // With capacity 3, _head goes 0, 1, 2, 0; the fourth Add overwrites the first item
            // while _count stays at 3.
            _head = (_head + 1) % _items.Length;
            if (_count < _items.Length) _count++;
        }
    }

    public T[] ToArray()
    {
        lock (_gate)
        {
            var result = new T[_count];
            // Finds the oldest slot. Adding the length first keeps the dividend non-negative,
            // because C# % keeps the sign of the dividend. With capacity 3, head 1 and count 3,
            // start is (1-3+3)%3 = 1, so the copy reads slots 1, 2 and 0.
            var start = (_head - _count + _items.Length) % _items.Length;
            for (var i = 0; i < _count; i++)
                result[i] = _items[(start + i) % _items.Length];
            return result;
        }
    }
}

public sealed class MetricHistory
{
    public string Key { get; }
    public string Unit { get; }
    private RingBuffer<HistoryPoint> _buffer;
    private readonly object _gate = new();
    private readonly Func<int> _capacityProvider;
    private readonly Func<int> _durationMinutesProvider;

    public MetricHistory(string key, string unit, Func<int> capacityProvider, Func<int> durationMinutesProvider)
    {
        Key = key; Unit = unit;
        _capacityProvider = capacityProvider;
        _durationMinutesProvider = durationMinutesProvider;
        // The capacity has a floor of 8, whatever the provider returns.
        _buffer = new RingBuffer<HistoryPoint>(Math.Max(8, capacityProvider()));
    }

    public void Append(long ts, double? value)
    {
        lock (_gate)
        {
            // When the configured capacity differs from the current one, the buffer is replaced by
            // an empty one, and every stored point for this metric is dropped.
            if (_buffer.Capacity != Math.Max(8, _capacityProvider()))
                _buffer = new RingBuffer<HistoryPoint>(Math.Max(8, _capacityProvider()));
            _buffer.Add(new HistoryPoint(ts, value));
        }
    }

    public HistoryPoint[] Window()
    {
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - _durationMinutesProvider() * 60L;
        return Window(cutoff);
    }

    /// <summary>
    /// Skips only the leading run of points older than the cutoff and stops at the first point at
    /// or after it. When nothing is skipped, the copied array is returned as is.
    /// </summary>
    public HistoryPoint[] Window(long cutoffTs)
    {
        var all = _buffer.ToArray();
        var i = 0;
        while (i < all.Length && all[i].Ts < cutoffTs) i++;
        if (i == 0) return all;
        var result = new HistoryPoint[all.Length - i];
        Array.Copy(all, i, result, 0, result.Length);
        return result;
    }
}

/// Keeps a rolling, time-bounded window of every numeric sensor the active tab has seen.
/// One instance per TabContext — tabs never share history.
public sealed class HistoryStore
{
    private readonly ConcurrentDictionary<string, MetricHistory> _metrics = new();
    private readonly AppConfig _config;
    private long _lastAppendTs;

    public HistoryStore(AppConfig config) => _config = config;

    /// <summary>
    /// For example, 10 minutes at a 1000 ms refresh gives ceil(600000/1000) = 600, max(60, 600) =
    /// 600, plus 16 = 616, and the result is then capped by MaxPointsPerMetric. The +16 is added
    /// after the 60-point floor.
    /// </summary>
    private int Capacity => Math.Min(_config.History.MaxPointsPerMetric,
        Math.Max(60, (int)Math.Ceiling(_config.History.DurationMinutes * 60.0 * 1000.0 / _config.Collector.RefreshIntervalMs)) + 16);
    private int DurationMin => _config.History.DurationMinutes;

    public IEnumerable<string> Keys => _metrics.Keys;

    /// <summary>
    /// The delegates read config on every call, so capacity and duration changes reach metrics that
    /// already exist.
    /// </summary>
    private MetricHistory GetOrCreate(string key) => _metrics.GetOrAdd(key, k => new MetricHistory(k, Units.ForMetricKey(k), () => Capacity, () => DurationMin));

    public void Append(string key, long ts, double? value) => GetOrCreate(key).Append(ts, value);
    public void AppendSnapshot(SystemSnapshot snap)
    {
        // A snapshot with a zero or negative timestamp is ignored completely, and no metric
        // receives a point from it.
        if (snap.Timestamp <= 0) return;
        Interlocked.Exchange(ref _lastAppendTs, snap.Timestamp);
        foreach (var (key, value) in MetricKeys.Flatten(snap))
            Append(key, snap.Timestamp, value);
    }

    public Dictionary<string, HistoryPoint[]> SnapshotWindow(IEnumerable<string>? keys = null, int? minutes = null)
    {
        // A null minutes uses the configured duration; unlike GetSeries, the value is not clamped.
        // The keys filter is checked with Contains once per stored metric.
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (minutes ?? DurationMin) * 60L;
        var dict = new Dictionary<string, HistoryPoint[]>();
        foreach (var (key, m) in _metrics)
            if (keys is null || keys.Contains(key))
                dict[key] = m.Window(cutoff);
        return dict;
    }

    public (string key, string unit, HistoryPoint[] points)? GetSeries(string key, int minutes)
    {
        if (!_metrics.TryGetValue(key, out var m)) return null;
        // Minutes is clamped to between 1 and the configured duration: 0 becomes 1, and 120 with a
        // 60-minute duration becomes 60. An unknown key returns null.
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Math.Clamp(minutes, 1, DurationMin) * 60L;
        return (key, m.Unit, m.Window(cutoff));
    }

    /// Collapses a hardware-root id (e.g. "/mchp/p216sf/0") into a key-safe suffix
    /// ("mchp-p216sf-0").
    public static string StorageKeySuffix(string hardwareId) => KeySuffix(hardwareId);

    /// Collapses an arbitrary id (e.g. a hardware-root identifier like
    /// "/mchp/p216sf/0") into a key-safe suffix: lower-cased, every character that
    /// is not a letter or digit replaced by '-'.
    public static string KeySuffix(string hardwareId)
    {
        // char.IsLetterOrDigit is Unicode-aware, so non-ASCII letters are kept rather than
        // replaced.
        var sb = new StringBuilder(hardwareId.Length);
        foreach (var ch in hardwareId.ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
        return sb.ToString();
    }
}
