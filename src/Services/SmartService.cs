using System.Collections.Concurrent;
using System.Management;
using System.Runtime.Versioning;
using SystemMonitor.Hardware.Smart;
using SystemMonitor.Models;
using SystemMonitor.Monitoring;

namespace SystemMonitor.Services;

/// Per-tab, cached SMART/health reports with provenance.
///
/// Three sources, in order of preference:
///  - "sensors": LibreHardwareMonitor already exposes per-disk temperature / hours /
///    life / firmware sensors under the disk's own hardware root. This is the ONLY
///    source for a *remote* tab, because LHM's own web server carries no SMART
///    attribute table — only sensors.
///  - "wmi-ata": the local source for classic-ATA disks. Gives serial, failure
///    prediction and the raw SMART attribute table for every attribute the drive
///    actually reports.
///  - none:     nothing available (e.g. an NVMe drive queried locally) — the
///    payload still carries any sensors that did match.
public sealed class SmartService
{
    /// <summary>
    /// One TTL serves two caches: the per-tab report cache and the shared WMI scan below.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);
    private readonly TabRegistry _tabs;
    private readonly RuntimeInfo _runtime;

    private readonly ConcurrentDictionary<string, (DateTime At, SmartReport Report)> _cache = new();
    // Single global WMI cache, not per-tab — the local WMI scan is one shared source
    // on the host. Guarded by _wmiGate so the cache age and contents are always
    // read and written together.
    private readonly object _wmiGate = new();
    private Dictionary<int, AtaDrive> _wmi = new();
    private DateTime _wmiAt = DateTime.MinValue;

    public SmartService(TabRegistry tabs, RuntimeInfo runtime)
    {
        _tabs = tabs;
        _runtime = runtime;
    }

    /// Maps a storage hardware id (e.g. "/storage/nvme/0") to the zero-based drive
    /// index it carries, or null if the id isn't in that format.
    internal static int? DriveIndexOf(string diskId) => StorageIds.DriveIndexOf(diskId);

    public SmartReport? Get(string tabId, string diskId, bool refresh = false)
    {
        var tab = _tabs.Resolve(tabId);
        if (tab is null) return null;
        // Keyed by the resolved tab's id, so a null, empty or "local" tabId all share one cache
        // entry per disk.
        var key = $"{tab.Id}|{diskId}";
        // With refresh set, the cache is bypassed on read, but the rebuilt report still replaces
        // the entry.
        if (!refresh && _cache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.At < CacheTtl)
            return hit.Report;

        var disk = tab.Bus.Latest.Storage.FirstOrDefault(d => d.Id == diskId);
        // A disk missing from the latest snapshot yields null and leaves the cache untouched.
        if (disk is null) return null;

        var report = Build(tab, disk);
        _cache[key] = (DateTime.UtcNow, report);
        return report;
    }

    private SmartReport Build(TabContext tab, StorageSnapshot disk)
    {
        var report = new SmartReport
        {
            DiskId = disk.Id,
            Model = disk.Model,
            Media = disk.Media,
            Temperature = disk.Temperature,
            HealthPct = disk.HealthPct,
            DriveIndex = DriveIndexOf(disk.Id),
            CollectedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Sensors = SensorsOf(tab, disk.Id),
        };

        // A tab proxies a *remote* host's own web interface — that server has no
        // concept of this process's local WMI SMART provider. The only thing it
        // carries for this disk is the SensorsOf results already gathered above.
        if (tab.Kind == "remote")
        {
            // Remote tabs never reach the WMI path, even on Windows.
            report.Source = report.Sensors.Count > 0 ? "sensors" : "none";
            report.Note = "Удалённая вкладка: LHM Web Server отдаёт только сенсоры. "
                          + "Полная таблица SMART-атрибутов доступна только на локальной машине.";
            ApplySensorFallback(report);
            return report;
        }

        // WMI SMART data only exists on Windows.
        if (OperatingSystem.IsWindows() && report.DriveIndex is { } driveIndex)
        {
            var ata = TryGetAta(driveIndex);
            // An empty attribute table counts as no WMI data, so the report falls through to
            // sensors.
            if (ata is not null && ata.Attributes.Count > 0)
            {
                report.Source = "wmi-ata";
                report.FullSmartAvailable = true;
                report.Attributes = ata.Attributes;
                report.PredictFailure = ata.PredictFailure;
                report.Serial = ata.Serial;
                // Fill in values the snapshot lacked from the drive's own attribute table.
                report.Temperature ??= AtaSmart.TemperatureOf(ata.Attributes);
                // Nothing earlier sets PowerOnHours, so it takes whatever the table yields.
                report.PowerOnHours = AtaSmart.PowerOnHoursOf(ata.Attributes);
                report.HealthPct ??= AtaSmart.HealthOf(ata.Attributes);
                return report;
            }
        }

        report.Source = report.Sensors.Count > 0 ? "sensors" : "none";
        // Elevation is checked first, so an NVMe drive without admin rights gets the administrator
        // note.
        report.Note = !_runtime.Elevated
            ? "Полная таблица SMART требует запуска от имени администратора."
            : (disk.Media == "NVMe" || disk.Model.Contains("NVMe", StringComparison.OrdinalIgnoreCase))
              ? "Для NVMe Windows не отдаёт ATA-атрибуты через WMI — показаны сенсоры накопителя."
            : "ATA SMART-атрибуты для этого накопителя недоступны — показаны сенсоры.";
        ApplySensorFallback(report);
        return report;
    }

    private static void ApplySensorFallback(SmartReport report)
    {
        // SensorsOf() is scoped to this one disk's own hardware root, so temperature,
        // power-on-hours and life/health here are this disk's own readings.
        report.Temperature ??= report.Sensors.FirstOrDefault(s => s.Type == "Temperature")?.Value;
        report.PowerOnHours ??= report.Sensors.FirstOrDefault(s => s.Name.Contains("Power On Hours", StringComparison.OrdinalIgnoreCase))?.Value;
        report.HealthPct ??= report.Sensors.FirstOrDefault(s => s.Name.Contains("Life", StringComparison.OrdinalIgnoreCase)
            || s.Name.Contains("Health", StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// Every sensor under this disk's OWN hardware root, with no curated filter,
    /// each sensor identifier taken once.
    private List<SmartSensorValue> SensorsOf(TabContext tab, string diskId)
    {
        var list = new List<SmartSensorValue>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in tab.Bus.Flat)
        {
            if (f.Root.Type != "storage") continue;
            // diskId is compared in key-suffix form (lower-case, non-alphanumerics as '-'), not as
            // the raw root identifier.
            if (HistoryStore.StorageKeySuffix(f.Root.Identifier) != diskId) continue;
            // Flat can list one sensor more than once; only the first entry per identifier,
            // ignoring case, is kept.
            if (!seen.Add(f.Sensor.Identifier)) continue;
            list.Add(new SmartSensorValue { Name = f.Name, Type = f.Type, Value = f.Value, Unit = UnitOf(f) });
        }
        return list;
    }

    internal static string UnitOf(FlatSensor s)
        => s.Type == "Factor"
            ? (s.Name.Contains("Hours", StringComparison.OrdinalIgnoreCase) ? "ч" : "")
            : Units.ForSensorType(s.Type);

    [SupportedOSPlatform("windows")]
    private AtaDrive? TryGetAta(int driveIndex)
    {
        lock (_wmiGate)
        {
            // Held under the lock, so concurrent callers wait for a single scan rather than each
            // running their own.
            if (DateTime.UtcNow - _wmiAt > CacheTtl)
            {
                try { _wmi = ScanAta(); }
                catch (Exception ex) { AppLog.Debug($"SMART WMI scan failed: {ex.Message}"); _wmi = new(); }
                // Stamped even after a failed scan, so a failure is not retried until the TTL
                // expires.
                _wmiAt = DateTime.UtcNow;
            }
            return _wmi.TryGetValue(driveIndex, out var d) ? d : null;
        }
    }

    /// Joins Win32_DiskDrive.Index with MSStorageDriver_FailurePredictData by PnP
    /// device id. FailurePredictData is classic-ATA only (empty for NVMe). Matching
    /// is best-effort — a drive whose data can't be located just stays
    /// attribute-less.
    [SupportedOSPlatform("windows")]
    private static Dictionary<int, AtaDrive> ScanAta()
    {
        var result = new Dictionary<int, AtaDrive>();
        var drives = new List<(int Index, string PnpId, string? Serial)>();
        using (var mo = new ManagementObjectSearcher(
                   "SELECT Index, PNPDeviceID, SerialNumber FROM Win32_DiskDrive"))
        {
            using var found = mo.Get();
            foreach (ManagementObject d in found)
            {
                using (d)
                {
                    // Drives without an Index are skipped, since the index is the lookup key.
                    if (d["Index"] is null) continue;
                    // A missing PNPDeviceID becomes "", which MatchInstance never matches.
                    drives.Add((Convert.ToInt32(d["Index"]), (d["PNPDeviceID"] as string ?? "").Trim(),
                        (d["SerialNumber"] as string)?.Trim()));
                }
            }
        }
        // With no drives, the three root\WMI queries are skipped.
        if (drives.Count == 0) return result;

        var data = QueryVendorSpecific("MSStorageDriver_FailurePredictData");
        var thresholds = QueryVendorSpecific("MSStorageDriver_FailurePredictThresholds");
        var status = QueryPredictStatus();

        foreach (var (index, pnpId, serial) in drives)
        {
            var dataKey = MatchInstance(data.Keys, pnpId);
            // Without failure-predict data, the drive is left out, and Build falls back to
            // sensors.
            if (dataKey is null) continue;
            var thrKey = MatchInstance(thresholds.Keys, pnpId);
            // Thresholds are optional; parsing proceeds without them.
            var attrs = AtaSmart.Parse(data[dataKey], thrKey is not null ? thresholds[thrKey] : null);
            if (attrs.Count == 0) continue;
            var statusKey = MatchInstance(status.Keys, pnpId);
            // PredictFailure stays null when no status instance matches.
            result[index] = new AtaDrive { Index = index, Serial = serial, PredictFailure = statusKey is not null ? status[statusKey] : null, Attributes = attrs };
        }
        return result;
    }

    /// Takes the first instance name that starts with the disk's PNPDeviceID, or
    /// that equals it once a trailing "_0" is removed.
    internal static string? MatchInstance(IEnumerable<string> instances, string pnpId)
    {
        // Without this guard, StartsWith("") would match the first instance for any drive.
        if (string.IsNullOrEmpty(pnpId)) return null;
        foreach (var inst in instances)
        {
            // The first match in enumeration order wins, so the order of the keys decides ties.
            if (inst.StartsWith(pnpId, StringComparison.OrdinalIgnoreCase)) return inst;
            // Instance names may carry a trailing "_0".
            var trimmed = inst.EndsWith("_0", StringComparison.Ordinal) ? inst[..^2] : inst;
            if (string.Equals(trimmed, pnpId, StringComparison.OrdinalIgnoreCase)) return inst;
        }
        return null;
    }

    [SupportedOSPlatform("windows")]
    private static Dictionary<string, byte[]> QueryVendorSpecific(string wmiClass)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\WMI"),
                new SelectQuery($"SELECT * FROM {wmiClass}"));
            using var results = searcher.Get();
            foreach (ManagementObject o in results)
            {
                using (o)
                {
                    // Instances lacking a name or a byte array are skipped. A repeated name keeps
                    // the last one seen.
                    if (o["InstanceName"] is not string instance || o["VendorSpecific"] is not byte[] bytes) continue;
                    result[instance] = bytes;
                }
            }
        }
        catch (ManagementException ex) { AppLog.Debug($"{wmiClass}: {ex.Message}"); }
        catch (UnauthorizedAccessException) { AppLog.Debug($"{wmiClass}: access denied (нужны права администратора)"); }
        return result;
    }

    [SupportedOSPlatform("windows")]
    private static Dictionary<string, bool> QueryPredictStatus()
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\WMI"),
                new SelectQuery("SELECT * FROM MSStorageDriver_FailurePredictStatus"));
            using var results = searcher.Get();
            foreach (ManagementObject o in results)
            {
                using (o)
                {
                    if (o["InstanceName"] is not string instance) continue;
                    // A missing or non-bool PredictFailure is recorded as false, not as unknown.
                    result[instance] = o["PredictFailure"] is bool b && b;
                }
            }
        }
        catch (Exception ex) { AppLog.Debug($"MSStorageDriver_FailurePredictStatus: {ex.Message}"); }
        return result;
    }

    private sealed class AtaDrive
    {
        public int Index;
        public string? Serial;
        public bool? PredictFailure;
        public List<SmartAttribute> Attributes = new();
    }
}
