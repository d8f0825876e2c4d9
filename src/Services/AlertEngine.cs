using SystemMonitor.Configuration;

namespace SystemMonitor.Services;

/// <summary>"above" (the default for anything unknown) or "below".</summary>
public static class AlertCondition
{
    public const string Above = "above";
    public const string Below = "below";

    public static string Normalize(string? condition)
        => string.Equals(condition?.Trim(), Below, StringComparison.OrdinalIgnoreCase) ? Below : Above;
}

/// <summary>Live state of one rule on one tab.</summary>
public sealed class AlertRuleState
{
    public bool Active { get; set; }
    /// <summary>When the condition started holding without a break; null while it does not hold.</summary>
    public long? HoldingSince { get; set; }
    /// <summary>When the alert last fired or repeated.</summary>
    public long LastNotified { get; set; }
}

/// <summary>
/// The rule state machine: pure, driven only by the sample's value and timestamp, so every
/// decision can be replayed with made-up samples.
/// </summary>
public static class AlertEngine
{
    /// <summary>Enabled rules whose tab is this one or "*".</summary>
    public static bool AppliesTo(AlertRule rule, string tabId)
        => rule.Enabled && (rule.Tab == "*" || string.Equals(rule.Tab, tabId, StringComparison.OrdinalIgnoreCase));

    public static AlertAction Step(AlertRule rule, AlertRuleState state, double? value, long now)
    {
        bool above = AlertCondition.Normalize(rule.Condition) == AlertCondition.Above;

        // No reading never fires. It breaks a pending hold, and an active alert clears: its event
        // then carries no value.
        if (value is not double v || !double.IsFinite(v))
        {
            state.HoldingSince = null;
            if (!state.Active) return AlertAction.None;
            state.Active = false;
            return AlertAction.Clear;
        }

        if (!state.Active)
        {
            bool breach = above ? v > rule.Threshold : v < rule.Threshold;
            if (!breach)
            {
                state.HoldingSince = null;
                return AlertAction.None;
            }
            state.HoldingSince ??= now;
            if (now - state.HoldingSince.Value < rule.ForSeconds) return AlertAction.None;
            state.Active = true;
            state.LastNotified = now;
            return AlertAction.Fire;
        }

        // Clearing needs the value back past the threshold by more than the hysteresis, so a value
        // hovering at the threshold does not flap.
        bool recovered = above ? v < rule.Threshold - rule.Hysteresis : v > rule.Threshold + rule.Hysteresis;
        if (recovered)
        {
            state.Active = false;
            state.HoldingSince = null;
            return AlertAction.Clear;
        }
        if (rule.RepeatSeconds > 0 && now - state.LastNotified >= rule.RepeatSeconds)
        {
            state.LastNotified = now;
            return AlertAction.Repeat;
        }
        return AlertAction.None;
    }
}
