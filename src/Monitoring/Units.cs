/*
 * Maps sensor type names and metric keys to display unit strings. ForSensorType matches the whole
 * type name exactly. ForMetricKey tests suffixes in a fixed order, and the first match wins. Both
 * return an empty string when nothing matches.
 */
namespace SystemMonitor.Monitoring;

/// <summary>LibreHardwareMonitor sensor type → display unit.</summary>
public static class Units
{
    public static string ForSensorType(string sensorType) => sensorType switch
    {
        "Temperature" => "°C",
        "Load" or "Level" or "Control" => "%",
        "Voltage" => "V",
        "Clock" => "MHz",
        "Frequency" => "Hz",
        "Power" => "W",
        "Current" => "A",
        "Energy" => "mWh",
        "Fan" => "RPM",
        "Flow" => "L/h",
        "Data" => "GB",
        "SmallData" => "MB",
        "Throughput" => "B/s",
        "Noise" => "dBA",
        "Humidity" => "%",
        _ => "",
    };

    /// <summary>Display unit for a standardized metric key, judged by its suffix.</summary>
    public static string ForMetricKey(string key)
    {
        if (key.EndsWith(".temperature") || key.EndsWith(".hotspot")) return "°C";
        // The "_load" suffix also catches keys such as "gpu.memory_load", which return % here
        // before any later check runs.
        if (key.EndsWith(".load") || key.EndsWith("_load") || key.EndsWith(".activity")
            || key.EndsWith(".health")) return "%";
        if (key.EndsWith(".power")) return "W";
        // "core_clock" and "memory_clock" are matched without a leading dot, so a key like
        // "gpu.core_clock" gets MHz.
        if (key.EndsWith(".clock") || key.EndsWith("core_clock") || key.EndsWith("memory_clock")) return "MHz";
        // Unlike the suffix checks, "read_rate" and "write_rate" match anywhere in the key.
        if (key.EndsWith(".rate") || key.Contains("read_rate") || key.Contains("write_rate")) return "B/s";
        if (key.EndsWith(".upload") || key.EndsWith(".download")) return "B/s";
        return "";
    }
}
