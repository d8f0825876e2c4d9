using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SystemMonitor.Api;

/// <summary>
/// Single shared JSON config.
/// Property and dictionary keys are written in snake_case.
/// </summary>
public static class JsonOpts
{
    /// <summary>
    /// Named float literals let NaN or Infinity readings serialize as strings instead of throwing.
    /// Null properties are always written, and HTML-sensitive or non-ASCII characters stay
    /// unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Same as Default, with indented output.
    public static readonly JsonSerializerOptions Indented = new(Default) { WriteIndented = true };
}
