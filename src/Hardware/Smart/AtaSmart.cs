using SystemMonitor.Models;

namespace SystemMonitor.Hardware.Smart;

/// <summary>
/// Parses the ATA SMART data and threshold blocks (as WMI's VendorSpecific arrays carry them)
/// into attribute rows, and reads the few values the dashboard shows out of them.
/// </summary>
public static class AtaSmart
{
    // Block layout: a 2-byte revision, then 30 entries of 12 bytes each.
    private const int HeaderSize = 2;
    private const int EntrySize = 12;
    private const int MaxEntries = 30;

    private static readonly Dictionary<int, string> Names = new()
    {
        [1] = "Raw Read Error Rate",
        [2] = "Throughput Performance",
        [3] = "Spin-Up Time",
        [4] = "Start/Stop Count",
        [5] = "Reallocated Sectors Count",
        [7] = "Seek Error Rate",
        [8] = "Seek Time Performance",
        [9] = "Power-On Hours",
        [10] = "Spin Retry Count",
        [11] = "Calibration Retry Count",
        [12] = "Power Cycle Count",
        [169] = "Remaining Life",
        [170] = "Available Reserved Space",
        [171] = "Program Fail Count",
        [172] = "Erase Fail Count",
        [173] = "Wear Leveling Count",
        [174] = "Unexpected Power Loss Count",
        [177] = "Wear Leveling Count",
        [179] = "Used Reserved Block Count",
        [181] = "Program Fail Count Total",
        [182] = "Erase Fail Count Total",
        [183] = "Runtime Bad Block",
        [184] = "End-to-End Error",
        [187] = "Reported Uncorrectable Errors",
        [188] = "Command Timeout",
        [189] = "High Fly Writes",
        [190] = "Airflow Temperature",
        [191] = "G-Sense Error Rate",
        [192] = "Power-Off Retract Count",
        [193] = "Load Cycle Count",
        [194] = "Temperature",
        [195] = "Hardware ECC Recovered",
        [196] = "Reallocation Event Count",
        [197] = "Current Pending Sector Count",
        [198] = "Uncorrectable Sector Count",
        [199] = "UltraDMA CRC Error Count",
        [200] = "Write Error Rate",
        [201] = "Soft Read Error Rate",
        [202] = "Percent Lifetime Remaining",
        [220] = "Disk Shift",
        [231] = "SSD Life Left",
        [232] = "Endurance Remaining",
        [233] = "Media Wearout Indicator",
        [241] = "Total LBAs Written",
        [242] = "Total LBAs Read",
    };

    /// <summary>Attributes whose growth predicts a drive failure.</summary>
    private static readonly HashSet<int> CriticalIds = [5, 10, 171, 172, 181, 182, 184, 187, 188, 196, 197, 198, 201];

    /// <summary>Remaining-life attributes, in order of preference; their normalized value is a percent.</summary>
    private static readonly int[] LifeIds = [231, 233, 202, 177, 169];

    public static string NameOf(int id) => Names.TryGetValue(id, out var n) ? n : "Unknown";

    /// <summary>
    /// One row per used entry of the data block. A null or short block gives an empty list;
    /// a missing threshold block, or an id absent from it, leaves Threshold and Ok null.
    /// </summary>
    public static List<SmartAttribute> Parse(byte[] vendorSpecific, byte[]? thresholds)
    {
        var list = new List<SmartAttribute>();
        if (vendorSpecific is null) return list;
        var limits = ReadThresholds(thresholds);

        for (int i = 0; i < MaxEntries; i++)
        {
            int o = HeaderSize + i * EntrySize;
            if (o + EntrySize > vendorSpecific.Length) break;
            int id = vendorSpecific[o];
            // Id 0 marks an unused slot.
            if (id == 0) continue;

            long raw = 0;
            for (int b = 5; b >= 0; b--) raw = (raw << 8) | vendorSpecific[o + 5 + b];

            int value = vendorSpecific[o + 3];
            int? threshold = limits.TryGetValue(id, out var t) ? t : null;
            list.Add(new SmartAttribute
            {
                Id = id,
                Name = NameOf(id),
                Value = value,
                Worst = vendorSpecific[o + 4],
                Threshold = threshold,
                Raw = raw,
                RawText = id is 194 or 190 ? $"{raw & 0xFF} °C" : raw.ToString(),
                Critical = CriticalIds.Contains(id),
                // A threshold of 0 means the attribute can never fail.
                Ok = threshold is { } th ? th == 0 || value > th : null,
            });
        }
        return list;
    }

    private static Dictionary<int, int> ReadThresholds(byte[]? block)
    {
        var map = new Dictionary<int, int>();
        if (block is null) return map;
        for (int i = 0; i < MaxEntries; i++)
        {
            int o = HeaderSize + i * EntrySize;
            if (o + EntrySize > block.Length) break;
            int id = block[o];
            if (id == 0) continue;
            // The first entry per id wins.
            map.TryAdd(id, block[o + 1]);
        }
        return map;
    }

    /// <summary>°C from 194, else 190: the low byte of the raw value.</summary>
    public static double? TemperatureOf(IReadOnlyList<SmartAttribute> attrs)
    {
        var a = Find(attrs, 194) ?? Find(attrs, 190);
        return a is null ? null : a.Raw & 0xFF;
    }

    /// <summary>Hours from 9: the low 32 bits of the raw value.</summary>
    public static double? PowerOnHoursOf(IReadOnlyList<SmartAttribute> attrs)
    {
        var a = Find(attrs, 9);
        return a is null ? null : a.Raw & 0xFFFFFFFF;
    }

    /// <summary>Remaining life in percent: the normalized value of the first life attribute present.</summary>
    public static double? HealthOf(IReadOnlyList<SmartAttribute> attrs)
    {
        foreach (var id in LifeIds)
        {
            if (Find(attrs, id) is { } a) return Math.Clamp(a.Value, 0, 100);
        }
        return null;
    }

    private static SmartAttribute? Find(IReadOnlyList<SmartAttribute>? attrs, int id)
    {
        if (attrs is null) return null;
        foreach (var a in attrs)
        {
            if (a.Id == id) return a;
        }
        return null;
    }
}
