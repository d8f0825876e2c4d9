/*
 * Keeps the configured remote machines and their polling collectors in step. At host start it
 * launches one collector per saved remote. The add, remove, rename, URL-change and reorder methods
 * edit the config list under one lock and, where needed, start or stop collectors or reset the tab
 * order, then save the config file. URLs are normalized and probed before they are accepted,
 * through a replaceable probe delegate. Collectors are stopped outside the lock, because stopping
 * awaits.
 */
using Microsoft.Extensions.Hosting;
using SystemMonitor.Configuration;

namespace SystemMonitor.Services;

/// <summary>
/// Owns one RemoteCollectorService per remote tab, restored from config at
/// startup and started/stopped at runtime by the API (add/remove/test). The
/// URL probe is injectable for tests.
/// </summary>
public sealed class RemoteManagerService : IHostedService
{
    private readonly AppConfig _config;
    private readonly TabRegistry _tabs;
    private readonly BroadcastService _broadcast;
    private readonly RuntimeInfo _runtime;
    private readonly Func<string, CancellationToken, Task<ProbeResult>> _probe;
    /// <summary>
    /// Running collectors keyed by tab id; read and changed only under _gate.
    /// </summary>
    private readonly Dictionary<string, RemoteCollectorService> _running = new();
    private readonly object _gate = new();

    /// <summary>
    /// Read when a collector is created, so collectors started before this is set run without
    /// alerts.
    /// </summary>
    public AlertService? Alerts { get; set; }

    public RemoteManagerService(AppConfig config, TabRegistry tabs, BroadcastService broadcast,
        RuntimeInfo runtime)
        : this(config, tabs, broadcast, runtime, null)
    {
    }

    public RemoteManagerService(AppConfig config, TabRegistry tabs, BroadcastService broadcast,
        RuntimeInfo runtime, Func<string, CancellationToken, Task<ProbeResult>>? probe)
    {
        _config = config;
        _tabs = tabs;
        _broadcast = broadcast;
        _runtime = runtime;
        _probe = probe ?? ProbeAsync;
    }

    public Task StartAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            foreach (var rc in _config.Remotes)
            {
                // Each assigned id is written into the list before the next one is chosen, so ids
                // remote-3, blank, blank become remote-3, remote-4, remote-5.
                if (string.IsNullOrWhiteSpace(rc.Id))
                    rc.Id = NextRemoteId(_config.Remotes);
                StartLocked(rc);
            }
            _tabs.SetRemoteOrder(_config.Remotes.Select(r => r.Id).ToList());
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        List<string> ids;
        // Copies the keys under the lock, because StopTabAsync takes the same lock and removes
        // entries.
        lock (_gate) ids = _running.Keys.ToList();
        foreach (var id in ids) await StopTabAsync(id);
    }

    /// <summary>Проверяет адрес удалённой машины, не добавляя вкладку.</summary>
    public async Task<ProbeResult> TestUrlAsync(string url, CancellationToken ct = default)
    {
        var norm = NormalizeUrl(url, out var error);
        if (norm == null) return new ProbeResult(false, error!);
        return await _probe(norm, ct);
    }

    public async Task<(RemoteConfig? Remote, string? Error)> AddAsync(string? name, string url, CancellationToken ct = default)
    {
        var norm = NormalizeUrl(url, out var urlError);
        if (norm == null) return (null, urlError);

        // The probe runs before the lock is taken; a failure returns its Detail and changes
        // nothing.
        var probe = await _probe(norm, ct);
        if (!probe.Ok) return (null, probe.Detail);

        var rc = new RemoteConfig
        {
            Name = string.IsNullOrWhiteSpace(name) ? new Uri(norm).Host : name.Trim(),
            Url = norm
        };

        lock (_gate)
        {
            // The id is taken under the lock, so concurrent adds never share one.
            rc.Id = NextId();
            _config.Remotes.Add(rc);
            StartLocked(rc);
            _tabs.SetRemoteOrder(_config.Remotes.Select(r => r.Id).ToList());
        }
        SaveConfig();
        AppLog.Info($"remote added: '{rc.Name}' -> {rc.Url} (tab {rc.Id})");
        return (rc, null);
    }

    public async Task<bool> RemoveAsync(string tabId)
    {
        lock (_gate)
        {
            var rc = _config.Remotes.FirstOrDefault(r => r.Id == tabId);
            if (rc == null) return false;
            // Only the config entry is removed under the lock; the collector is stopped, the tab
            // dropped and its broadcast closed afterwards. An unknown id returns false and touches
            // nothing.
            _config.Remotes.Remove(rc);
        }
        await StopTabAsync(tabId);
        _tabs.Remove(tabId);
        _broadcast.CloseTab(tabId);
        SaveConfig();
        AppLog.Info($"remote removed: tab {tabId}");
        return true;
    }

    public async Task<string?> RenameAsync(string tabId, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "name is empty";
        lock (_gate)
        {
            var rc = _config.Remotes.FirstOrDefault(r => r.Id == tabId);
            if (rc == null) return "unknown tab";
            rc.Name = name.Trim();
            // The live tab is renamed too; a tab missing from the registry is skipped.
            if (_tabs.TryGet(tabId, out var tab) && tab != null) tab.Name = rc.Name;
        }
        await Task.CompletedTask;
        SaveConfig();
        return null;
    }

    /// <summary>Меняет адрес удалённой вкладки: проверка, остановка опроса по старому, новый — по новому.</summary>
    public async Task<string?> UpdateUrlAsync(string tabId, string url, CancellationToken ct = default)
    {
        var norm = NormalizeUrl(url, out var error);
        if (norm == null) return error;
        var probe = await _probe(norm, ct);
        if (!probe.Ok) return probe.Detail;

        RemoteConfig rc;
        lock (_gate)
        {
            rc = _config.Remotes.FirstOrDefault(r => r.Id == tabId);
            if (rc == null) return "unknown tab";
            // Only the config changes here; the running collector built its source from the old
            // URL and keeps polling it until it is stopped below.
            rc.Url = norm;
        }

        // Between the stop and the restart the tab has no collector; the restart reads rc.Url,
        // which now holds the new address.
        await StopTabAsync(tabId);
        lock (_gate) StartLocked(rc);
        SaveConfig();
        AppLog.Info($"remote url changed: tab {tabId} -> {norm}");
        return null;
    }

    public void Reorder(IReadOnlyList<string> orderedIds)
    {
        lock (_gate)
        {
            // Requested ids keep their given order, unknown or repeated ids are skipped, and
            // remotes left out follow in config order; e.g. config a, b, c with request c, x, a
            // gives c, a, b.
            var known = _config.Remotes.ToDictionary(r => r.Id, r => r);
            var reordered = new List<RemoteConfig>();
            foreach (var id in orderedIds)
                if (known.TryGetValue(id, out var r)) { reordered.Add(r); known.Remove(id); }
            // Remotes created after the client last loaded the tab list are
            // appended at the end rather than lost.
            reordered.AddRange(known.Values);
            _config.Remotes.Clear();
            _config.Remotes.AddRange(reordered);
            _tabs.SetRemoteOrder(reordered.Select(r => r.Id).ToList());
        }
        SaveConfig();
    }

    public string? UrlOf(string tabId)
    {
        lock (_gate) return _config.Remotes.FirstOrDefault(r => r.Id == tabId)?.Url;
    }

    private void StartLocked(RemoteConfig rc)
    {
        // Caller must hold _gate; the tab keeps its current name when the config name is blank.
        var tab = _tabs.GetOrCreateRemote(rc.Id, rc.Name);
        tab.Name = string.IsNullOrWhiteSpace(rc.Name) ? tab.Name : rc.Name;
        var svc = new RemoteCollectorService(tab, _broadcast, rc, Alerts);
        _running[tab.Id] = svc;
        // Started with no token and not awaited; the collector is stopped later through
        // StopTabAsync.
        _ = svc.StartAsync(CancellationToken.None);
    }

    private async Task StopTabAsync(string tabId)
    {
        RemoteCollectorService? svc;
        // Removing under the lock means two concurrent stops of the same tab stop it only once.
        lock (_gate) _running.Remove(tabId, out svc);
        if (svc == null) return;
        try
        {
            // Gives the collector 5 seconds to stop; it is disposed even if stopping fails or
            // times out.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await svc.StopAsync(cts.Token);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"remote collector '{tabId}' stop failed: {ex.Message}");
        }
        svc.Dispose();
    }

    private string NextId() => NextRemoteId(_config.Remotes);

    /// <summary>Next remote-N id after the largest one in use. Reusing ids risks the browser
    /// restoring a deleted tab by its remembered id at a new position.</summary>
    internal static string NextRemoteId(IReadOnlyList<RemoteConfig> existing, int skipIndex = -1)
    {
        var max = 0;
        for (var i = 0; i < existing.Count; i++)
        {
            if (i == skipIndex) continue;
            var m = System.Text.RegularExpressions.Regex.Match(existing[i].Id ?? "", @"^remote-(\d+)$");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n)) max = Math.Max(max, n);
        }
        return $"remote-{max + 1}";
    }

    private void SaveConfig()
    {
        // Without a config path, changes stay in memory only.
        if (string.IsNullOrEmpty(_runtime.ConfigPath)) return;
        ConfigService.Save(_runtime.ConfigPath, _config);
    }

    /// <summary>Добавляет http:// если схема не указана; null + error при невалидном адресе.</summary>
    internal static string? NormalizeUrl(string? url, out string? error)
    {
        error = "";
        var s = (url ?? "").Trim();
        if (s.Length == 0) { error = "url is empty"; return null; }
        if (!s.Contains("://")) s = "http://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https")
            || string.IsNullOrEmpty(uri.Host))
        {
            error = "invalid url"; return null;
        }
        return uri.ToString().TrimEnd('/');
    }

    /// <summary>Проверяет, что по адресу — LHM с Web Server: /data.json похож на дерево сенсоров.</summary>
    public static async Task<ProbeResult> ProbeAsync(string baseUrl, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SystemMonitor/1.0");
            // Success needs a 2xx reply whose body contains the text Children; nothing else about
            // the JSON is checked.
            using var resp = await http.GetAsync(baseUrl + "/data.json", ct);
            if (!resp.IsSuccessStatusCode)
                return new ProbeResult(false, $"HTTP {(int)resp.StatusCode}");
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!body.Contains("Children"))
                return new ProbeResult(false, "ответ не похож на LHM /data.json (нет Children)");
            return new ProbeResult(true, "ok");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the 4-second client timeout lands here; a cancellation of ct itself falls to
            // the general handler and returns the exception type and message.
            return new ProbeResult(false, "таймаут 4 с");
        }
        catch (Exception ex)
        {
            return new ProbeResult(false, ex.GetType().Name + ": " + ex.Message);
        }
    }
}

/// <summary>
/// Detail holds ok or the reason shown to the caller.
/// </summary>
public sealed record ProbeResult(bool Ok, string Detail);
