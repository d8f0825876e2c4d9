/*
 * Drives AlertEngine.Step directly with timestamped samples and checks the action each sample
 * yields: the hold before firing, hysteresis on clearing, repeats while active, and missing
 * values. The last test covers which tab a rule applies to and how conditions are normalized.
 */
using SystemMonitor.Configuration;
using SystemMonitor.Services;

namespace SystemMonitor.Tests;

/// <summary>The alert rules' state machine, sample by sample.</summary>
public sealed class AlertEngineTests
{
    private static AlertAction[] Run(AlertRule rule, params (long Ts, double? Value)[] samples)
    {
        // One state serves the whole run, so each Step sees what the earlier samples left behind,
        // in the order they are given.
        var state = new AlertRuleState();
        return samples.Select(s => AlertEngine.Step(rule, state, s.Value, s.Ts)).ToArray();
    }

    [Fact]
    public void Fires_only_after_the_hold_and_a_dip_restarts_it()
    {
        // 90 at 0 starts the hold and 70 at 3 drops it. 90 at 4 starts it again. At 8 only 4 of
        // the 5 seconds have passed; at 9 five have, so it fires. At 10 it is already active and
        // has no repeat set, so nothing more happens.
        var rule = new AlertRule { Metric = "cpu.load", Threshold = 80, ForSeconds = 5 };
        Assert.Equal(
            [AlertAction.None, AlertAction.None, AlertAction.None, AlertAction.None, AlertAction.Fire, AlertAction.None],
            Run(rule, (0, 90), (3, 70), (4, 90), (8, 95), (9, 91), (10, 92)));
    }

    [Fact]
    public void Clears_past_the_hysteresis_and_repeats_while_active()
    {
        // Below 20 with hysteresis 5: 10 fires at once with no hold set, and 24 stays active. 22
        // at 10 repeats ten seconds after the fire. 25 sits exactly on the clearing line and does
        // not clear, while 25.5 clears.
        var rule = new AlertRule { Condition = "below", Threshold = 20, Hysteresis = 5, RepeatSeconds = 10 };
        Assert.Equal(
            [AlertAction.Fire, AlertAction.None, AlertAction.Repeat, AlertAction.None, AlertAction.Clear],
            Run(rule, (0, 10), (5, 24), (10, 22), (12, 25), (13, 25.5)));
    }

    [Fact]
    public void Missing_value_never_fires_and_clears_an_active_alert()
    {
        var rule = new AlertRule { Threshold = 50 };
        // A null first sample does nothing and 60 fires. NaN counts as missing and clears the
        // active alert, so the following null has nothing left to clear.
        Assert.Equal([AlertAction.None, AlertAction.Fire, AlertAction.Clear, AlertAction.None],
            Run(rule, (0, null), (1, 60), (2, double.NaN), (3, null)));
    }

    [Fact]
    public void Rules_apply_to_their_tab_or_every_tab_when_enabled()
    {
        Assert.True(AlertEngine.AppliesTo(new AlertRule { Tab = "*" }, "remote-1"));
        Assert.True(AlertEngine.AppliesTo(new AlertRule { Tab = "local" }, "local"));
        Assert.False(AlertEngine.AppliesTo(new AlertRule { Tab = "local" }, "remote-1"));
        Assert.False(AlertEngine.AppliesTo(new AlertRule { Tab = "*", Enabled = false }, "local"));
        // An unknown condition falls back to above; a known one is trimmed and matched regardless
        // of case.
        Assert.Equal("above", AlertCondition.Normalize("sideways"));
        Assert.Equal("below", AlertCondition.Normalize(" Below "));
    }
}
