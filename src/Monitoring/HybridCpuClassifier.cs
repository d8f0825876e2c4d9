/*
 * Sorts CPU load sensors into P-core, E-core and generic buckets by name pattern, and orders core
 * names by their trailing number. Classify keeps a sensor only if it is of type Load, its name
 * ends in digits and it is not an aggregate; a sensor that matches no bucket pattern is dropped.
 * IsHybrid is true only when both the P and E buckets are non-empty.
 */
using System.Text.RegularExpressions;

namespace SystemMonitor.Monitoring;

/// P-core / E-core / generic CPU-core load sensors, as sorted by <see cref="HybridCpuClassifier"/>.
public sealed class CoreBuckets
{
    public List<FlatSensor> P { get; } = [];
    public List<FlatSensor> E { get; } = [];
    public List<FlatSensor> Generic { get; } = [];
}

public static class HybridCpuClassifier
{
    /// <summary>
    /// Captures the digits that end a name, so "Core #12" yields 12.
    /// </summary>
    static readonly Regex CoreNumRx = new(@"(\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsHybrid(CoreBuckets b) => b.P.Count > 0 && b.E.Count > 0;

    public static CoreBuckets Classify(IEnumerable<FlatSensor> loadSensors)
    {
        var r = new CoreBuckets();
        foreach (var s in loadSensors)
        {
            if (!SensorQuery.IsType(s, "Load")) continue;
            if (!CoreNumRx.IsMatch(s.Name)) continue;
            if (SensorQuery.RxAggregate().IsMatch(s.Name)) continue;
            if (SensorQuery.RxPCore().IsMatch(s.Name)) r.P.Add(s);
            else if (SensorQuery.RxECore().IsMatch(s.Name)) r.E.Add(s);
            else if (Regex.IsMatch(s.Name, @"^(p|e)?\s*core\b|^cpu\s*core\b|^thread\s*#?\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled))
                r.Generic.Add(s);
        }
        return r;
    }

    public static int NaturalCompare(string a, string b)
    {
        var ma = CoreNumRx.Match(a);
        var mb = CoreNumRx.Match(b);
        // "Core #2" against "Core #10" compares 2 with 10. If either name has no trailing digits,
        // the failed match's Value is empty, TryParse fails, and the names are compared ordinally,
        // ignoring case.
        if (int.TryParse(ma.Value, out var ia) && int.TryParse(mb.Value, out var ib))
            return ia.CompareTo(ib);

        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
