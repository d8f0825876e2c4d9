using System.Text.Encodings.Web;
using System.Text.Json;
using SystemMonitor.Services;

namespace SystemMonitor.Configuration;

/// <summary>Reads and writes config.json.</summary>
public static class ConfigService
{
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// A missing file is created with defaults; a broken one is logged and replaced by defaults,
    /// so the program always starts.
    /// </summary>
    public static AppConfig Load(string path)
    {
        if (File.Exists(path))
        {
            try
            {
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Options)
                       ?? throw new JsonException("empty document");
            }
            catch (Exception ex)
            {
                AppLog.Error($"config.json is broken, defaults are used: {ex.Message}");
            }
        }
        var cfg = new AppConfig();
        Save(path, cfg);
        return cfg;
    }

    /// <summary>Writes the whole config; a failure is logged, never thrown.</summary>
    public static void Save(string path, AppConfig cfg)
    {
        lock (Gate)
        {
            try
            {
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(cfg, Options));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                AppLog.Error($"cannot save config to {path}", ex);
            }
        }
    }
}
