/*
 * Data holder for one alert event: the rule, tab and metric concerned, the threshold and condition
 * tested, the resulting state, and the reading and text that go with it.
 */
namespace SystemMonitor.Models;

/// <summary>An alert-rule state change.</summary>
public sealed class AlertEvent
{
    public string RuleId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tab { get; set; } = "";
    public string TabName { get; set; } = "";
    public string Metric { get; set; } = "";
    public string MetricLabel { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Threshold { get; set; }
    public string Condition { get; set; } = "";
    public string State { get; set; } = "";
    /// <summary>
    /// Nullable, so an event can carry no reading.
    /// </summary>
    public double? Value { get; set; }
    public string Text { get; set; } = "";
    public long Timestamp { get; set; }
    public bool Notify { get; set; }
}
