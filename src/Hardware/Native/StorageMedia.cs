/*
 * Maps Windows physical disk numbers to a storage-type label using the Storage WMI provider's
 * MSFT_PhysicalDisk class. For() serves lookups from a shared cached map under a lock and rebuilds
 * it with Scan once the cache is older than 60 seconds. Scan reads each disk's numeric properties
 * and passes them to Classify, which turns bus type, media type and spindle speed into a label.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware.Native;

/// <summary>
/// Determines per physical disk number the storage type (HDD/SSD/NVMe/SCM)
/// from the Windows Storage Management provider.
/// </summary>
[SupportedOSPlatform("windows")]
public static class StorageMedia
{
    private static readonly object Gate = new();
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);
    private static Dictionary<int, string> _map = new();
    /// <summary>
    /// Starting at MinValue makes the first For call always scan.
    /// </summary>
    private static DateTime _at = DateTime.MinValue;

    /// <returns>"HDD" | "SSD" | "NVMe" | "SCM", or null when unknown.</returns>
    public static string? For(int driveIndex)
    {
        lock (Gate)
        {
            if (DateTime.UtcNow - _at > Ttl)
            {
                // A failed query also stamps _at with an empty map, so a missing provider is
                // retried only once per minute instead of on every lookup.
                try { _map = Scan(); }
                catch (Exception ex)
                {
                    AppLog.Debug("MSFT_PhysicalDisk unavailable: " + ex.Message);
                    _map = new Dictionary<int, string>();
                }
                _at = DateTime.UtcNow;
            }
            // Disk numbers not in the map, including ones Classify could not label, return null.
            return _map.TryGetValue(driveIndex, out var m) ? m : null;
        }
    }

    private static Dictionary<int, string> Scan()
    {
        var map = new Dictionary<int, string>();
        using var s = new ManagementObjectSearcher(
            new ManagementScope(@"\\.\root\Microsoft\Windows\Storage"),
            new SelectQuery("SELECT DeviceId, MediaType, BusType, SpindleSpeed FROM MSFT_PhysicalDisk"));
        using var found = s.Get();
        foreach (var o in found)
        {
            using (o)
            {
                // Entries with a non-numeric DeviceId are skipped; a repeated DeviceId overwrites
                // the earlier entry.
                if (!int.TryParse(o["DeviceId"]?.ToString(), out var d)) continue;
                var m = Classify(ToInt(o["MediaType"]), ToInt(o["BusType"]),
                    ToLong(o["SpindleSpeed"]));
                if (m != null) map[d] = m;
            }
        }
        return map;
    }

    // BusType 17 = NVMe. Otherwise MediaType 3 = HDD, 4 = SSD, 5 = SCM.
    // Some drivers report MediaType 0 (unspecified); there a valid
    // SpindleSpeed still tells rotational media apart.
    internal static string? Classify(int? mediaType, int? busType, long? spindleSpeed)
    {
        // Bus type wins over media type, so busType 17 with mediaType 4 yields "NVMe", not "SSD".
        if (busType == 17) return "NVMe";
        if (mediaType is 3) return "HDD";
        if (mediaType is 4) return "SSD";
        if (mediaType is 5) return "SCM";
        // Spindle speed is only consulted when media type matched nothing: 7200 gives "HDD", 0
        // gives "SSD", and null or uint.MaxValue gives null.
        if (spindleSpeed is > 0 and < uint.MaxValue) return "HDD";
        if (spindleSpeed == 0) return "SSD";
        return null;
    }

    private static int? ToInt(object? v)
    {
        // A value that cannot be converted becomes null, the same as a missing property, so
        // Classify falls through to its later checks.
        try { return v == null ? null : Convert.ToInt32(v); }
        catch { return null; }
    }

    private static long? ToLong(object? v)
    {
        try { return v == null ? null : Convert.ToInt64(v); }
        catch { return null; }
    }
}
