using System.Text.RegularExpressions;

namespace SystemMonitor.Monitoring;

/// <summary>Parses LHM storage sensor identifiers into a drive index.</summary>
public static partial class StorageIds
{
    /// <summary>Matches "hdd-N", "nvme-N" or "pd-N" (or with "/") anywhere in an identifier.</summary>
    [GeneratedRegex(@"(?:hdd|nvme|pd)[-/](\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex RxDriveIndex();

    /// <summary>
    /// Returns the number from the last "hdd-N" / "nvme-N" / "pd-N" occurrence
    /// in the identifier, or null when there is none.
    /// </summary>
    public static int? DriveIndexOf(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;

        var matches = RxDriveIndex().Matches(id);
        if (matches.Count == 0) return null;

        // The last match wins, so "pd-0/hdd-3" gives 3. A digit run too long for int fails
        // TryParse and yields null instead of throwing.
        return int.TryParse(matches[^1].Groups[1].Value, out var idx) ? idx : null;
    }
}
