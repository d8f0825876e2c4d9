using System.Globalization;
using System.Runtime.Versioning;
using SystemMonitor.Configuration;
using SystemMonitor.Models;
using SystemMonitor.Monitoring;

namespace SystemMonitor.Services;

/// <summary>
/// Evaluates the user-defined alert rules against each new sample for the Local tab and
/// every Remote tab client. The rule state machine and ALL of its decisions live in the PURE
/// <see cref="AlertEngine"/>; this class only owns the live per-rule state, the active/event logs,
/// rule CRUD and persistence.
///
/// It keeps the timing it needs event-driven rather than wall-clock-driven: the rule state is
/// stepped with each sample's timestamp, so no background timer is needed.
///
/// Active alerts are keyed by (tab, rule id) so the same rule watches several tabs without the
/// alerts clobbering each other.
/// </summary>
public sealed class AlertService
{
    /// <summary>
    /// Log trims the queue to this many events, dropping the oldest first.
    /// </summary>
    private const int EventLogSize = 100;
    private readonly object _gate = new();
    private readonly Dictionary<string, AlertRuleState> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only alerts that are fired or repeating; a Clear removes the entry.
    /// </summary>
    private readonly Dictionary<string, AlertEvent> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<AlertEvent> _events = new();
    private readonly AppConfig _config;
    private readonly RuntimeInfo _runtime;

    /// <summary>Invoked once per fired/cleared/repeat transition.</summary>
    public event Action<AlertEvent>? Raised;

    public AlertService(AppConfig config, RuntimeInfo runtime)
    {
        _config = config;
        _runtime = runtime;
    }

    public AlertsConfig Settings => _config.Alerts;

    /// <summary>
    /// Run every applicable rule against one new sample. <paramref name="tabId"/> is the tab the
    /// sample came from ("local" or a Remote client id); rules are matched to it, and the same
    /// rule evaluates independently per tab.
    ///
    /// Never throws: a faulty rule or a sample with impossible values must not take the Local
    /// monitoring loop (or a Remote poller) down with it.
    /// </summary>
    public void Evaluate(string tabId, string tabName, SystemSnapshot snap)
    {
        try
        {
            // A disabled engine steps no state at all, so it produces no transitions and no
            // sounds.
            if (!_config.Alerts.Enabled) return;

            // Samples without a positive timestamp fall back to the current Unix seconds, so
            // durations are still measurable.
            long now = snap.Timestamp > 0 ? snap.Timestamp : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var values = MetricKeys.Values(snap);

            // The rule list is copied under the lock, so a concurrent Upsert or Remove cannot
            // change the list while it is being iterated.
            List<AlertRule> rules;
            lock (_gate)
                rules = _config.Alerts.Rules.Where(r => AlertEngine.AppliesTo(r, tabId)).ToList();

            // Step the state machines under the lock, but announce afterwards: a subscriber is
            // free to call straight back into this service.
            var announced = new List<(AlertEvent Ev, AlertRule Rule, bool Beep)>();
            lock (_gate)
            {
                foreach (var rule in rules)
                {
                    string skey = StateKey(tabId, rule.Id);
                    // A rule's state is created lazily the first time that rule sees this tab.
                    if (!_states.TryGetValue(skey, out var state)) _states[skey] = state = new AlertRuleState();
                    // A metric absent from the sample leaves the value null, and the engine is
                    // still stepped with it.
                    values.TryGetValue(rule.Metric, out double? value);

                    AlertAction action = AlertEngine.Step(rule, state, value, now);
                    if (action == AlertAction.None) continue;

                    var ev = BuildEvent(rule, snap, tabId, tabName, value, action, now);
                    // Fire and Repeat both overwrite the entry, so it always holds the latest
                    // event for that tab and rule.
                    if (action == AlertAction.Clear) _active.Remove(skey);
                    else _active[skey] = ev;
                    Log(ev);
                    // Only Fire and Repeat beep, and only when both the rule and the master switch
                    // have sound enabled.
                    announced.Add((ev, rule, action != AlertAction.Clear && rule.Sound && _config.Alerts.Sound));
                }
            }

            foreach (var (ev, rule, beep) in announced)
            {
                // The sound file is read again from the current rule list; if the rule has been
                // removed since, the built-in pattern plays.
                if (beep && OperatingSystem.IsWindows()) AlertSound.Play(RuleSoundFile(ev.RuleId));
                Raised?.Invoke(ev);
            }
        }
        catch (Exception ex)
        {
            // Swallowed after logging, as the method contract requires.
            AppLog.Error("alert evaluation failed", ex);
        }
    }

    private string? RuleSoundFile(string ruleId)
    {
        lock (_gate)
        {
            var file = _config.Alerts.Rules.FirstOrDefault(r => r.Id == ruleId)?.SoundFile;
            // A blank path becomes null, which selects the built-in pattern.
            return string.IsNullOrWhiteSpace(file) ? null : file;
        }
    }

    /// <summary>(tab, rule) is the alert key — see the type comment for why the rule id alone is not enough.</summary>
    private static string StateKey(string tabId, string ruleId) => tabId + "|" + ruleId;

    private static AlertEvent BuildEvent(AlertRule rule, SystemSnapshot snap, string tabId, string tabName,
        double? value, AlertAction action, long now)
    {
        string label = MetricKeys.Label(snap, rule.Metric);
        string unit = Units.ForMetricKey(rule.Metric);
        // Any action other than Clear and Repeat is reported as "fired".
        string state = action switch { AlertAction.Clear => "cleared", AlertAction.Repeat => "repeat", _ => "fired" };
        string name = string.IsNullOrWhiteSpace(rule.Name) ? label : rule.Name;
        // Any condition that does not normalise to "below" is shown as "above".
        string cond = AlertCondition.Normalize(rule.Condition) == "below" ? "ниже" : "выше";

        string text = state == "cleared"
            ? $"{name}: норма ({label} {Num(value, unit)})"
            : $"{name}: {label} {Num(value, unit)} — {cond} порога {Num(rule.Threshold, unit)}";

        return new AlertEvent
        {
            RuleId = rule.Id,
            Name = name,
            Tab = tabId,
            TabName = tabName,
            Metric = rule.Metric,
            MetricLabel = label,
            Unit = unit,
            Condition = AlertCondition.Normalize(rule.Condition),
            Threshold = rule.Threshold,
            Value = value,
            Notify = rule.Notify,
            State = state,
            Timestamp = now,
            Text = text,
        };
    }

    /// <summary>
    /// Invariant culture, so the decimal point is always '.'. For example, 1234.56 gives "1235",
    /// 12.34 with unit "%" gives "12.3 %", and null gives "N/A".
    /// </summary>
    private static string Num(double? value, string unit)
    {
        if (value is not double v) return "N/A";
        string n = Math.Abs(v) >= 100 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(unit) ? n : n + " " + unit;
    }

    private void Log(AlertEvent ev)
    {
        // Takes no lock itself; callers must already hold _gate.
        _events.Enqueue(ev);
        while (_events.Count > EventLogSize) _events.Dequeue();
        AppLog.Info($"alert[{ev.State}] {ev.Tab}: {ev.Text}");
    }

    /// <summary>The last <see cref="EventLogSize"/> events, newest first.</summary>
    public IReadOnlyList<AlertEvent> RecentEvents()
    {
        lock (_gate) return _events.Reverse().ToList();
    }

    /// <summary>
    /// Currently active alerts, oldest first — the banner walks them in order and must not reshuffle
    /// while they come and go (dictionary order is not stable across removals).
    /// </summary>
    public IReadOnlyList<AlertEvent> Active()
    {
        // A repeat replaces the entry with a newer timestamp, so a repeating alert moves towards
        // the end.
        lock (_gate) return _active.Values.OrderBy(e => e.Timestamp).ToList();
    }

    /// <summary>The rule id part of a (tab, rule) state key.</summary>
    private static string RuleIdOf(string stateKey) => stateKey[(stateKey.IndexOf('|') + 1)..];

    /// <summary>
    /// Whether a rule is currently active on a tab — the only way to distinguish a rule that has
    /// <em>cleared</em> from one that has simply <em>never fired</em>, which <see cref="Active"/>
    /// alone cannot say.
    /// </summary>
    public bool IsActive(string tabId, string ruleId)
    {
        // With no state for the pair, the answer is false.
        lock (_gate) return _states.TryGetValue(StateKey(tabId, ruleId), out var s) && s.Active;
    }

    // ---- config CRUD -----------------------------------------------------------

    public List<AlertRule> Rules()
    {
        lock (_gate) return _config.Alerts.Rules.ToList();
    }

    /// <summary>
    /// Insert (no/unknown id) or update a rule. Any running state of the rule is reset, so an
    /// edited rule starts fresh. Returns the stored rule plus an error message, which is null on success.
    /// </summary>
    public (AlertRule? Rule, string? Error) Upsert(AlertRule incoming)
    {
        // Validation happens before the lock, so nothing is stored or reset when it fails.
        if (string.IsNullOrWhiteSpace(incoming.Metric))
            return (null, "metric is required");
        if (double.IsNaN(incoming.Threshold) || double.IsInfinity(incoming.Threshold))
            return (null, "threshold must be a number");

        lock (_gate)
        {
            // An id that matches no rule inserts a new rule; the incoming id is then ignored and
            // one is generated from the metric.
            var rule = _config.Alerts.Rules.FirstOrDefault(r => r.Id == incoming.Id);
            if (rule is null)
            {
                rule = new AlertRule { Id = NextId(_config.Alerts.Rules, incoming.Metric) };
                _config.Alerts.Rules.Add(rule);
            }

            // Apply copies every field except Id.
            Apply(incoming, rule);

            // Wipe the state for this rule on EVERY tab, so no stale alert from the old settings lingers.
            foreach (var skey in _states.Keys.Where(k => RuleIdOf(k) == rule.Id).ToList())
            {
                _states.Remove(skey);
                _active.Remove(skey);
            }

            // Normalize runs after Apply, so the clamped values are the ones that get stored.
            Normalize(rule);
            // Saved on every change, while the lock is still held.
            Persist();
            return (rule, null);
        }
    }

    private static void Apply(AlertRule from, AlertRule to)
    {
        to.Enabled = from.Enabled;
        to.Name = from.Name?.Trim() ?? "";
        to.Tab = string.IsNullOrWhiteSpace(from.Tab) ? "local" : from.Tab.Trim();
        to.Metric = from.Metric.Trim();
        to.Condition = AlertCondition.Normalize(from.Condition);
        to.Threshold = from.Threshold;
        to.ForSeconds = from.ForSeconds;
        to.Hysteresis = from.Hysteresis;
        to.Sound = from.Sound;
        to.SoundFile = from.SoundFile?.Trim() ?? "";
        to.Notify = from.Notify;
        to.RepeatSeconds = from.RepeatSeconds;
    }

    public bool Remove(string id)
    {
        lock (_gate)
        {
            var rule = _config.Alerts.Rules.FirstOrDefault(r => r.Id == id);
            if (rule is null) return false;
            _config.Alerts.Rules.Remove(rule);

            // Same exact-id match as Upsert's cleanup: a prefix match here would clear the state of
            // a DIFFERENT rule whose id merely starts with this one (e.g. "cpu" vs "cpu-2").
            foreach (var skey in _states.Keys.Where(k => RuleIdOf(k) == id).ToList())
            {
                _states.Remove(skey);
                _active.Remove(skey);
            }
            Persist();
            return true;
        }
    }

    /// <summary>Flip the master switches. Turning the engine off wipes live state so nothing stays active.</summary>
    public void UpdateSettings(bool? enabled = null, bool? sound = null)
    {
        lock (_gate)
        {
            if (enabled is { } e)
            {
                _config.Alerts.Enabled = e;
                // Re-enabling later starts every rule from fresh state.
                if (!e) { _states.Clear(); _active.Clear(); }
            }
            if (sound is { } s) _config.Alerts.Sound = s;
            Persist();
        }
    }

    /// <summary>
    /// Preview the alert sound: the given custom file, or the built-in pattern with null/missing.
    /// Lets the UI test a sound without creating and then deleting a throwaway rule.
    /// </summary>
    public void TestSound(string? file = null)
    {
        if (OperatingSystem.IsWindows()) AlertSound.Play(file);
    }

    private void Persist()
    {
        // With no config path, changes live in memory only.
        if (string.IsNullOrEmpty(_runtime.ConfigPath)) return;
        ConfigService.Save(_runtime.ConfigPath, _config);
    }

    // ---- id / normalisation helpers ----

    /// <summary>
    /// A rule id that collides with none of <paramref name="existing"/>: the metric key suffix,
    /// suffixed with -2, -3, … if that is taken.
    /// </summary>
    internal static string NextId(IEnumerable<AlertRule> existing, string metric)
    {
        // Comparison ignores case, so "CPU" and "cpu" count as the same id.
        var used = new HashSet<string>(existing.Select(r => r.Id), StringComparer.OrdinalIgnoreCase);
        string baseId = HistoryStore.KeySuffix(metric).Trim('-');
        // A metric whose suffix is empty or made only of dashes falls back to "rule".
        if (baseId.Length == 0) baseId = "rule";
        if (used.Add(baseId)) return baseId;
        int n = 2;
        while (true)
        {
            // For example, with "cpu" and "cpu-2" both taken, the result is "cpu-3".
            string candidate = $"{baseId}-{n}";
            if (!used.Contains(candidate)) return candidate;
            n++;
        }
    }

    /// <summary>Clamp/trim a rule's values so a hand-edited or stale config.json can never misbehave.</summary>
    internal static void Normalize(AlertRule rule)
    {
        rule.Id = string.IsNullOrWhiteSpace(rule.Id) ? "rule" : rule.Id.Trim();
        rule.Metric = rule.Metric?.Trim() ?? "";
        rule.Tab = string.IsNullOrWhiteSpace(rule.Tab) ? "local" : rule.Tab.Trim();
        rule.Condition = AlertCondition.Normalize(rule.Condition);
        rule.Name = rule.Name?.Trim() ?? "";
        rule.SoundFile = rule.SoundFile?.Trim() ?? "";
        // The hold time is limited to zero through one hour.
        rule.ForSeconds = Math.Clamp(rule.ForSeconds, 0, 3600);
        // 0 means "no repeats", so it must survive clamping — only negatives collapse to it.
        rule.RepeatSeconds = rule.RepeatSeconds <= 0 ? 0 : Math.Clamp(rule.RepeatSeconds, 5, 86_400);
        // A non-finite hysteresis becomes 0; otherwise it is kept within 0 to 1,000,000.
        rule.Hysteresis = double.IsFinite(rule.Hysteresis) ? Math.Clamp(rule.Hysteresis, 0, 1_000_000) : 0;
        if (!double.IsFinite(rule.Threshold)) rule.Threshold = 0;
    }
}
