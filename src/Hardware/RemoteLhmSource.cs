using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using SystemMonitor.Services;

namespace SystemMonitor.Hardware;

/// <summary>
/// Polls another machine's LibreHardwareMonitor web server (<c>{url}/data.json</c>) and maps its
/// text tree onto the same DTO shapes the local source produces.
/// </summary>
public sealed partial class RemoteLhmSource : IDisposable
{
    private readonly string _name;
    private readonly string _dataUrl;
    private readonly HttpClient _http;
    private volatile IReadOnlyList<HardwareDto> _roots = [];
    // Set once a failure has been logged; cleared when the machine answers again.
    private bool _failureLogged;

    /// <summary>False until the first successful poll, and again after any failed one.</summary>
    public bool Online { get; private set; }

    public RemoteLhmSource(string name, string url)
    {
        _name = name;
        _dataUrl = url.TrimEnd('/') + "/data.json";
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3), MaxResponseContentBufferSize = 16 * 1024 * 1024 };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SystemMonitor/1.0");
    }

    public async Task UpdateAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(_dataUrl, ct);
            resp.EnsureSuccessStatusCode();
            var roots = Parse(await resp.Content.ReadAsStringAsync(ct));
            _roots = roots;
            if (!Online) AppLog.Info($"remote '{_name}' online: {_dataUrl} ({roots.Count} hardware)");
            Online = true;
            _failureLogged = false;
        }
        // Only the caller's token ends the loop; HttpClient's own timeout also surfaces as a
        // cancellation and counts as a failed poll.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _roots = [];
            Online = false;
            if (_failureLogged) return;
            _failureLogged = true;
            var reason = ex is OperationCanceledException ? "timeout" : $"{ex.GetType().Name}: {ex.Message}";
            AppLog.Warn($"remote '{_name}' offline: {_dataUrl}: {reason}");
        }
    }

    /// <summary>The last parsed hardware roots; empty while offline.</summary>
    public IReadOnlyList<HardwareDto> EnumerateTree() => _roots;

    public void Dispose() => _http.Dispose();

    // --- Parsing -----------------------------------------------------------

    /// <summary>
    /// Parses a /data.json body: root → computer node(s) → hardware nodes. Throws
    /// <see cref="JsonException"/> or <see cref="FormatException"/> when the body is not that tree.
    /// </summary>
    internal static List<HardwareDto> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("Children", out var children) || children.ValueKind != JsonValueKind.Array)
            throw new FormatException("not a sensor tree: the root has no Children array");
        var roots = new List<HardwareDto>();
        Walk(root, 0, null, null, roots);
        return roots;
    }

    /// <summary>
    /// Depth 0 is the root and depth 1 the computer node, so hardware starts at depth 2. Nodes that
    /// are neither hardware nor sensors (computer, groups) are passed through; a group's Text gives
    /// the sensor type to children that carry none.
    /// </summary>
    private static void Walk(JsonElement node, int depth, HardwareDto? hw, string? groupType, List<HardwareDto> roots)
    {
        if (Str(node, "SensorId") is { Length: > 0 } sensorId)
        {
            if (hw is null) return;
            var type = Str(node, "Type") is { Length: > 0 } t ? CanonicalType(t) ?? t
                : CanonicalType(SensorTypeSegment(sensorId)) ?? groupType ?? "";
            hw.Sensors.Add(new SensorDto
            {
                Identifier = sensorId,
                Parent = hw.Identifier,
                Name = Str(node, "Text") ?? "",
                Type = type,
                Value = ParseValue(Str(node, "Value") ?? "", type),
            });
            return;
        }

        var current = hw;
        var childGroupType = groupType;
        if (HardwareIdOf(node, depth) is { } id)
        {
            current = new HardwareDto
            {
                Identifier = id,
                Parent = hw?.Identifier ?? "",
                Name = Str(node, "Text") ?? "",
                Type = TypeSlug(id, Str(node, "ImageURL")),
            };
            (hw?.SubHardware ?? roots).Add(current);
            childGroupType = null;
        }
        else if (hw is not null)
        {
            childGroupType = GroupType(Str(node, "Text")) ?? groupType;
        }

        foreach (var child in Children(node))
            Walk(child, depth + 1, current, childGroupType, roots);
    }

    /// <summary>
    /// "HardwareId" when present. Older servers lack it: then a node below the computer level
    /// whose own sensors (direct children, or children of its group nodes) all share one hardware
    /// prefix is hardware with that prefix. A node holding sensors directly below depth 2 is a
    /// group. A container with no sensors of its own (an old server's motherboard around its
    /// super I/O chip) is passed through, so the chip becomes a root.
    /// </summary>
    private static string? HardwareIdOf(JsonElement node, int depth)
    {
        if (Str(node, "HardwareId") is { Length: > 0 } hid) return hid;
        if (depth < 2) return null;

        var own = new List<string>();
        bool holdsSensors = false;
        foreach (var child in Children(node))
        {
            if (Str(child, "SensorId") is { } direct) { own.Add(direct); holdsSensors = true; continue; }
            if (Str(child, "HardwareId") is { Length: > 0 }) continue;
            own.AddRange(Children(child).Select(g => Str(g, "SensorId")).OfType<string>());
        }
        if (holdsSensors && depth > 2) return null;

        var prefixes = own.Select(HardwarePrefix).Distinct().ToList();
        return prefixes is [{ } single] ? single : null;
    }

    /// <summary>"/amdcpu/0/temperature/2" → "/amdcpu/0"; null when there are fewer than three segments.</summary>
    internal static string? HardwarePrefix(string sensorId)
    {
        var parts = sensorId.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 3 ? null : "/" + string.Join('/', parts[..^2]);
    }

    /// <summary>Type slug from the identifier's first segment, else from the ImageURL file name, else the segment.</summary>
    internal static string TypeSlug(string identifier, string? imageUrl)
    {
        var segment = identifier.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant() ?? "";
        var image = Path.GetFileNameWithoutExtension(imageUrl ?? "").ToLowerInvariant();
        return SlugOf(segment) ?? SlugOf(image) ?? (segment.Length > 0 ? segment : image);
    }

    private static string? SlugOf(string key) => key switch
    {
        "intelcpu" or "amdcpu" or "cpu" => "cpu",
        "gpu-nvidia" or "nvidiagpu" or "nvidia" => "gpu-nvidia",
        "gpu-amd" or "atigpu" or "ati" or "amd" => "gpu-amd",
        "gpu-intel" or "intelgpu" => "gpu-intel",
        "ram" or "memory" => "memory",
        "hdd" or "nvme" or "ssd" => "storage",
        "lpc" or "chip" => "superio",
        "motherboard" or "mainboard" => "motherboard",
        "nic" => "network",
        _ => null,
    };

    private static readonly string[] KnownTypes =
    [
        "Voltage", "Current", "Power", "Clock", "Temperature", "Load", "Frequency", "Fan", "Flow", "Control",
        "Level", "Factor", "Data", "SmallData", "Throughput", "TimeSpan", "Energy", "Noise", "Conductivity", "Humidity",
    ];

    /// <summary>A known sensor type name in its canonical casing ("temperature" → "Temperature").</summary>
    private static string? CanonicalType(string? name) =>
        KnownTypes.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>"/amdcpu/0/temperature/2" → "temperature".</summary>
    private static string? SensorTypeSegment(string sensorId)
    {
        var parts = sensorId.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 3 ? parts[^2] : null;
    }

    /// <summary>Group node Text → sensor type ("Temperatures" → "Temperature"); null for other nodes.</summary>
    internal static string? GroupType(string? text) => text?.Trim() switch
    {
        "Frequencies" => "Frequency",
        "Currents" => "Current",
        "Flows" => "Flow",
        "Energies" => "Energy",
        "Times" => "TimeSpan",
        { } t => CanonicalType(t) ?? (t.EndsWith('s') ? CanonicalType(t[..^1]) : null),
        null => null,
    };

    // --- Values ------------------------------------------------------------

    [GeneratedRegex(@"^\s*([-+]?\d[\d.,\u00A0\u202F ]*)\s*(.*?)\s*$")]
    private static partial Regex ValueRx();

    /// <summary>
    /// "45,3 °C" → 45.3. Either ',' or '.' is the decimal separator; when both occur, the last one
    /// is. Throughput becomes B/s, Data GB and SmallData MB (1024 steps). "-" or empty → null.
    /// </summary>
    internal static double? ParseValue(string text, string sensorType)
    {
        var m = ValueRx().Match(text);
        if (!m.Success) return null;
        var number = string.Concat(m.Groups[1].Value.Where(c => !char.IsWhiteSpace(c)));
        var unit = m.Groups[2].Value;

        int lastDot = number.LastIndexOf('.'), lastComma = number.LastIndexOf(',');
        char? dec = lastDot < 0 && lastComma < 0 ? null : lastDot > lastComma ? '.' : ',';
        // A lone separator kind occurring several times ("1.234.567") groups digits.
        if (dec is { } d && (lastDot < 0 || lastComma < 0) && number.Count(c => c == d) > 1) dec = null;
        var sb = new System.Text.StringBuilder(number.Length);
        foreach (var c in number)
        {
            if (c == dec) sb.Append('.');
            else if (c != '.' && c != ',') sb.Append(c);
        }
        if (!double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;

        return sensorType switch
        {
            "Throughput" => Scale(v, unit, "/s", 0),
            "Data" => Scale(v, unit, "", 3),
            "SmallData" => Scale(v, unit, "", 2),
            _ => v,
        };
    }

    /// <summary>
    /// Rescales a byte quantity whose unit is B, KB, MB, GB or TB (then <paramref name="suffix"/>) to
    /// 1024^<paramref name="targetPower"/> bytes. An unrecognised unit leaves the value as it is.
    /// </summary>
    private static double Scale(double v, string unit, string suffix, int targetPower)
    {
        var u = unit.Trim().ToUpperInvariant().Replace("IB", "B");
        if (suffix.Length > 0)
        {
            if (!u.EndsWith(suffix.ToUpperInvariant())) return v;
            u = u[..^suffix.Length];
        }
        int power = u switch { "B" => 0, "KB" => 1, "MB" => 2, "GB" => 3, "TB" => 4, _ => -1 };
        return power < 0 ? v : v * Math.Pow(1024, power - targetPower);
    }

    // --- JSON helpers ------------------------------------------------------

    private static string? Str(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    private static IEnumerable<JsonElement> Children(JsonElement node) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty("Children", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray() : [];
}
