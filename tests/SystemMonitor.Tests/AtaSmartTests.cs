/*
 * Builds raw SMART attribute and threshold blocks byte by byte and checks what AtaSmart.Parse
 * reads from them. It also checks the power-on hours, temperature and health helpers that work on
 * the parsed list.
 */
using SystemMonitor.Hardware.Smart;

namespace SystemMonitor.Tests;

public sealed class AtaSmartTests
{
    /// <summary>A 512-byte block: 2-byte revision, then 12-byte entries from offset 2.</summary>
    private static byte[] Block(params (int Slot, byte Id, byte Value, byte Worst, long Raw)[] entries)
    {
        var b = new byte[512];
        foreach (var (slot, id, value, worst, raw) in entries)
        {
            // Slot s starts at 2 + 12s. The id sits at its first byte, the current value at +3,
            // the worst at +4, and the raw value as six little-endian bytes from +5, so bits above
            // 48 are lost.
            int o = 2 + slot * 12;
            b[o] = id;
            b[o + 3] = value;
            b[o + 4] = worst;
            for (int i = 0; i < 6; i++) b[o + 5 + i] = (byte)(raw >> (8 * i));
        }
        return b;
    }

    [Fact]
    public void Parse_reads_values_raw_and_thresholds()
    {
        var data = Block((0, 5, 90, 88, 300), (2, 9, 99, 99, 0x1_0000_1234), (3, 194, 64, 50, 0x0014_0036));
        var thresholds = new byte[512];
        thresholds[2] = 5; thresholds[3] = 95;      // slot 0: reallocated sectors, threshold 95
        // The threshold block uses the same slots with the threshold at +3. Slot 2 holds id 9 with
        // threshold 0, and id 194 gets no entry at all.
        thresholds[2 + 24] = 9; thresholds[3 + 24] = 0;

        var attrs = AtaSmart.Parse(data, thresholds);
        Assert.Equal([5, 9, 194], attrs.Select(a => a.Id));   // slot 1 is empty

        var realloc = attrs[0];
        Assert.Equal((90, 88, 300L), (realloc.Value, realloc.Worst, realloc.Raw));
        Assert.Equal(95, realloc.Threshold);
        // Value 90 under threshold 95 counts as critical and not ok; an attribute with no
        // threshold entry leaves both null.
        Assert.True(realloc.Critical);
        Assert.False(realloc.Ok);
        Assert.Null(attrs[2].Threshold);
        Assert.Null(attrs[2].Ok);

        // 0x1_0000_1234 comes back as 0x1234, so the high part of the raw value is not counted.
        // The low byte 0x36 of the temperature raw value gives 54.
        Assert.Equal(0x1234, AtaSmart.PowerOnHoursOf(attrs));
        Assert.Equal(54, AtaSmart.TemperatureOf(attrs));
        Assert.Null(AtaSmart.HealthOf(attrs));
        // A block too short for any entry parses to an empty list, and a null threshold block is
        // accepted.
        Assert.Empty(AtaSmart.Parse(new byte[10], null));
    }
}
