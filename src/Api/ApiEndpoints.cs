/*
 * Maps the monitor's HTTP and WebSocket routes onto services taken from the app's container. The
 * tab registry, broadcast, remote manager and config are resolved once and shared by the handlers.
 * Other services are resolved per request. Read routes pick a tab from the `tab` query and
 * serialize that tab's bus snapshot, history or sensor list with shared JSON options. Write routes
 * delegate to services and turn an error string into a 400 and a false result into a 404. The
 * payload builders are static methods that serve both GET routes and the matching POST replies, so
 * a write returns the same shape a read does.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using SystemMonitor.Configuration;
using SystemMonitor.Models;
using SystemMonitor.Services;
using SystemMonitor.Monitoring;

namespace SystemMonitor.Api;

public static class ApiEndpoints
{
    /// <summary>
    /// Runs once at startup. GetRequiredService throws if a service isn't registered, so every
    /// service used here must already be in the container.
    /// </summary>
    public static void Map(WebApplication app)
    {
        var cfg = app.Services.GetRequiredService<AppConfig>();
        TabRegistry tabs = app.Services.GetRequiredService<TabRegistry>();
        BroadcastService broadcast = app.Services.GetRequiredService<BroadcastService>();
        RemoteManagerService remotes = app.Services.GetRequiredService<RemoteManagerService>();

        // `?tab=<id>` picks the tab; an empty or unknown id falls back to the local one.
        TabContext ResolveTab(HttpRequest req)
        {
            // A missing `tab` query yields an empty string, not null, which is why the empty check
            // covers both cases.
            string want = req.Query["tab"].ToString();
            // The `!` relies on a tab with id "local" being registered; every tab-scoped GET goes
            // through here.
            return tabs.Resolve(string.IsNullOrEmpty(want) ? "local" : want) ?? tabs.Resolve("local")!;
        }

        // Plain-text readiness probe.
        app.MapGet("/health", () => Results.Text("ok"));

        // ---- Tabs ----
        app.MapGet("/api/tabs", () => Results.Json(
            tabs.All().Select(t => new
            {
                id = t.Id, name = t.Name, kind = t.Kind,
                url = remotes.UrlOf(t.Id), source = t.Bus.Latest.Source, online = IsOnline(t),
            }), JsonOpts.Default));

        // ---- Remote management ----
        // Connectivity probe for a URL.
        app.MapPost("/api/remotes/test", async (RemoteReq req, CancellationToken ct) =>
        {
            // A failed probe still returns 200; the outcome travels in `ok` and `detail`.
            ProbeResult r = await remotes.TestUrlAsync(req.Url, ct);
            return Results.Json(new { ok = r.Ok, detail = r.Detail }, JsonOpts.Default);
        });
        // Add a remote; a rejected request comes back 400 with the reason.
        app.MapPost("/api/remotes", async (RemoteReq req, CancellationToken ct) =>
        {
            (RemoteConfig? added, string? error) = await remotes.AddAsync(req.Name, req.Url, ct);
            // When error is null, added is taken as non-null.
            return error != null ? Results.BadRequest(new { error })
                                 : Results.Json(new { id = added!.Id, name = added.Name, url = added.Url }, JsonOpts.Default);
        });
        // Remotes are tabs, so a false result is reported as an unknown tab.
        app.MapDelete("/api/remotes/{id}", async (string id) =>
        {
            bool removed = await remotes.RemoveAsync(id);
            return removed ? Results.Ok(new { ok = true }) : Results.NotFound(new { error = "unknown tab" });
        });
        // Rename and/or repoint, both fields optional.
        app.MapPatch("/api/remotes/{id}", async (string id, RemoteReq req, CancellationToken ct) =>
        {
            // Name is applied before Url and each step returns at once on error. For example,
            // {name:"Lab", url:"bad"} keeps the rename and still answers 400 from the URL step.
            if (!string.IsNullOrWhiteSpace(req.Name))
            {
                string? err = await remotes.RenameAsync(id, req.Name);
                if (err != null) return Results.BadRequest(new { error = err });
            }
            if (!string.IsNullOrWhiteSpace(req.Url))
            {
                string? err = await remotes.UpdateUrlAsync(id, req.Url, ct);
                if (err != null) return Results.BadRequest(new { error = err });
            }
            // A body with both fields blank or whitespace changes nothing and still returns ok.
            return Results.Json(new { ok = true }, JsonOpts.Default);
        });
        // The tab strip order — the client sends the full list of ids.
        app.MapPut("/api/remotes/order", (OrderReq req) =>
        {
            // A null Ids list becomes empty. Any exception from Reorder is logged and its message
            // goes back as a 400.
            try { remotes.Reorder(req.Ids ?? Array.Empty<string>()); return Results.Json(new { ok = true }, JsonOpts.Default); }
            catch (Exception ex) { AppLog.Error("reorder failed", ex); return Results.BadRequest(new { error = ex.Message }); }
        });

        // ---- Autostart ----
        app.MapGet("/api/autostart", () => Results.Json(AutoStartPayload(), JsonOpts.Default));
        // The response is rebuilt by re-querying autostart, not echoed from the request.
        app.MapPost("/api/autostart", (AutoStartReq req) =>
        {
            if (!OperatingSystem.IsWindows()) return Results.BadRequest(new { error = "autostart is windows-only" });
            if (req.Enabled)
            {
                // A null Error means Enable succeeded.
                string? err = AutoStart.Enable().Error;
                if (err != null) return Results.BadRequest(new { error = err });
            }
            else AutoStart.Disable();
            return Results.Json(AutoStartPayload(), JsonOpts.Default);
        });

        // ---- Alerts ----
        // Everything the alerts view needs: settings, rule list (with the "firing" flag resolved per
        // scope), running state and the recent log, resolved against the requested tab.
        app.MapGet("/api/alerts", (HttpRequest req) => Results.Json(AlertsPayload(app, req.Query["tab"].ToString()), JsonOpts.Default));
        // Create or replace a rule; a validation failure comes back 400 with the reason.
        app.MapPost("/api/alerts/rules", (AlertRule rule) =>
        {
            // AlertService is resolved per call from the root provider rather than captured in
            // Map.
            AlertService alerts = app.Services.GetRequiredService<AlertService>();
            (var saved, string? error) = alerts.Upsert(rule);
            return error != null ? Results.BadRequest(new { error }) : Results.Json(new { rule = saved }, JsonOpts.Default);
        });
        app.MapDelete("/api/alerts/rules/{id}", (string id) =>
        {
            AlertService alerts = app.Services.GetRequiredService<AlertService>();
            // A false return from Remove is reported as 404 with the id.
            return alerts.Remove(id) ? Results.Json(new { ok = true }, JsonOpts.Default) : Results.NotFound(new { error = $"unknown rule '{id}'" });
        });
        app.MapPost("/api/alerts/settings", (AlertSettingsReq req) =>
        {
            AlertService alerts = app.Services.GetRequiredService<AlertService>();
            // Both flags are nullable; how an absent flag is treated is decided inside
            // UpdateSettings.
            alerts.UpdateSettings(req.Enabled, req.Sound);
            // No tab is passed, so this reply resolves rule states and metrics against the local
            // tab.
            return Results.Json(AlertsPayload(app), JsonOpts.Default);
        });
        // Play a sound once as a preview.
        app.MapPost("/api/alerts/test", (AlertTestReq req) =>
        {
            // The sound is windows-only; a 200 here would claim a thing that didn't happen.
            if (!OperatingSystem.IsWindows()) return Results.BadRequest(new { error = "sound is windows-only" });
            // `req?` tolerates a null body; a null SoundFile is handed to TestSound as is.
            app.Services.GetRequiredService<AlertService>().TestSound(req?.SoundFile);
            return Results.Json(new { ok = true }, JsonOpts.Default);
        });

        // ---- Game Mode ----
        // The saved config plus the live state from the service.
        app.MapGet("/api/gamemode", () => Results.Json(GameModePayload(app), JsonOpts.Default));
        app.MapPost("/api/gamemode", (GameModeReq req) =>
        {
            GameModeService svc = app.Services.GetRequiredService<GameModeService>();
            RuntimeInfo runtime = app.Services.GetRequiredService<RuntimeInfo>();
            // Fields below change only when present in the request; absent fields leave the saved
            // value alone.
            GameModeConfig g = cfg.GameMode;
            if (req.Enabled is { } en) g.Enabled = en;
            if (req.Action is not null) g.Action = GameModeAction.Normalize(req.Action);
            // Out-of-range values are clamped rather than rejected: 0 becomes 1 and 120 becomes
            // 60.
            if (req.PollSeconds is { } p) g.PollSeconds = Math.Clamp(p, 1, 60);
            // Blank names are dropped and the rest normalized. Names equal ignoring case after
            // normalizing collapse to the first one seen.
            if (req.Processes is not null)
                g.Processes = req.Processes.Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(GameModeService.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Persist the non-manual settings only — a manual override is session state.
            if (!string.IsNullOrEmpty(runtime.ConfigPath))
                ConfigService.Save(runtime.ConfigPath, cfg);
            // An explicit Manual value sets the override. Otherwise the service re-evaluates
            // against the config just changed.
            if (req.Manual is { } man) svc.SetManual(man);
            else svc.Reevaluate();
            return Results.Json(GameModePayload(app), JsonOpts.Default);
        });
        // Config summary for the Settings page.
        app.MapGet("/api/config", () => Results.Json(ConfigPayload(app), JsonOpts.Default));

        // ---- Typed values, newest snapshot (optional tab-scoped) ----
        app.MapGet("/api/system", (HttpRequest req) => Results.Json(ResolveTab(req).Bus.Latest, JsonOpts.Default));
        // A null Cpu is sent as an empty snapshot object rather than JSON null; memory below does
        // the same.
        app.MapGet("/api/cpu", (HttpRequest req) => Results.Json(ResolveTab(req).Bus.Latest.Cpu ?? new CpuSnapshot(), JsonOpts.Default));
        // Gpus, storage, network and fans are passed straight through, with no null substitution.
        app.MapGet("/api/gpu", (HttpRequest req) => Results.Json(ResolveTab(req).Bus.Latest.Gpus, JsonOpts.Default));
        app.MapGet("/api/memory", (HttpRequest req) => Results.Json(ResolveTab(req).Bus.Latest.Memory ?? new MemorySnapshot(), JsonOpts.Default));
        app.MapGet("/api/storage", (HttpRequest req) => Results.Json(ResolveTab(req).Bus.Latest.Storage, JsonOpts.Default));
        app.MapGet("/api/network", (HttpRequest req) => Results.Json(ResolveTab(req).Bus.Latest.Network, JsonOpts.Default));
        app.MapGet("/api/fans", (HttpRequest req) => Results.Json(ResolveTab(req).Bus.Latest.Fans, JsonOpts.Default));

        // ---- SMART health detail ----
        app.MapGet("/api/storage/{tab}/{diskId}/smart",
            (string tab, string diskId, [FromQuery] bool? refresh) =>
            {
                // refresh defaults to false when the query omits it; a null lookup result becomes
                // a 404 naming both tab and disk.
                SmartService smart = app.Services.GetRequiredService<SmartService>();
                var r = smart.Get(tab, diskId, refresh ?? false);
                return r is null ? Results.NotFound(new { error = $"unknown disk '{diskId}' on tab '{tab}'" })
                                 : Results.Json(r, JsonOpts.Default);
            });

        // ---- History ----
        app.MapGet("/api/history", (HttpRequest req, [FromQuery] string? key, [FromQuery] int? minutes) =>
        {
            TabContext tab = ResolveTab(req);
            // The window defaults to the dashboard setting and is bounded to [1, history
            // duration]. With a 60-minute history, minutes=500 gives 60 and minutes=0 gives 1.
            int m = Math.Clamp(minutes ?? cfg.Dashboard.DefaultWindowMinutes, 1, cfg.History.DurationMinutes);
            if (!string.IsNullOrEmpty(key))
            {
                (string k, string unit, HistoryPoint[] pts)? s = tab.History.GetSeries(key, m);
                // With a key, only that series is looked up; an unknown key is a 404 rather than
                // an empty list.
                if (s is null) return Results.NotFound(new { error = $"unknown key '{key}'" });
                return Results.Json(new { minutes = m, series = new[] { SeriesDto(s.Value.k, s.Value.unit, s.Value.pts) } }, JsonOpts.Default);
            }
            // Without a key, every series in the window is returned, with units derived from each
            // key. Both branches put the result in a `series` array.
            var all = tab.History.SnapshotWindow(null, m);
            var list = all.Select(kv => SeriesDto(kv.Key, Units.ForMetricKey(kv.Key), kv.Value));
            return Results.Json(new { minutes = m, series = list }, JsonOpts.Default);
        });

        // ---- Diagnostics ----
        app.MapGet("/api/debug/tree", (HttpRequest req) => Results.Json(TreeScanner.ToDebugTree(ResolveTab(req).Bus.Tree), JsonOpts.Indented));
        // Reads the selected tab's flat sensor list and returns it indented for reading.
        app.MapGet("/api/debug/sensors", (HttpRequest req) =>
        {
            // Which component a value actually came from.
            var flat = ResolveTab(req).Bus.Flat.Select(s => new
            {
                hardware = s.Root.Name,
                hardwareType = s.Root.Type,
                component = s.Owner.Identifier == s.Root.Identifier ? "" : s.ChainText,
                name = s.Name, type = s.Type, value = s.Value,
                unit = Units.ForSensorType(s.Type), identifier = s.Sensor.Identifier,
            });
            // component is empty when the sensor's owner is the root hardware itself; otherwise it
            // carries the chain text.
            return Results.Json(flat, JsonOpts.Indented);
        });

        // ---- WebSocket ----
        // `?tab=<id>` picks the backend; an unknown tab is a 404.
        app.MapGet("/ws", async ctx =>
        {
            // Plain HTTP requests get a bare 400 with no body.
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            string? want = ctx.Request.Query["tab"].ToString();
            // Unlike ResolveTab, an unknown id here does not fall back to local.
            TabContext? tab = tabs.Resolve(string.IsNullOrEmpty(want) ? "local" : want);
            if (tab is null) { ctx.Response.StatusCode = 404; return; }

            // The `using` disposes the socket after the finally block has removed its
            // registration.
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            // Registration happens before the try, so the id exists for Remove even if the hello
            // send fails.
            broadcast.Register(socket, tab.Id, out Guid id);
            try
            {
                // The hello goes out before pumping starts. PumpUntilClosedAsync returns when the
                // socket closes.
                await broadcast.HelloAsync(socket, tab.Id, ctx.RequestAborted);
                // Cancellation and socket errors are treated as ordinary disconnects. Other
                // exceptions still pass through finally before propagating.
                await broadcast.PumpUntilClosedAsync(socket, id, ctx.RequestAborted);
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
            finally { broadcast.Remove(id, "endpoint exit"); }
        });
    }

    /// <summary>Local is always online; a remote needs an online snapshot from the last 10 seconds.</summary>
    internal static bool IsOnline(TabContext t)
        => t.Id == "local"
           || (t.Bus.Latest.Online && t.Bus.Latest.Timestamp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10);

    /// <summary>
    /// points holds the count and data holds [ts, value] pairs. Two samples give points=2 and
    /// data=[[ts1,v1],[ts2,v2]].
    /// </summary>
    public static object SeriesDto(string key, string unit, HistoryPoint[] points) => new
    {
        key,
        unit,
        points = points.Length,
        data = points.Select(p => new object[] { p.Ts, p.Value })
    };

    /// <summary>
    /// The non-Windows shape has no pathMatches field, so clients must tolerate its absence.
    /// </summary>
    public static object AutoStartPayload()
    {
        if (!OperatingSystem.IsWindows())
            return new { supported = false, enabled = false, mode = "none", registeredPath = (string?)null, exePath = "" };
        // The mode enum is lowercased for JSON, so its name must stay stable for clients.
        var st = AutoStart.Query();
        return new
        {
            supported = true,
            enabled = st.Enabled,
            mode = st.Mode.ToString().ToLowerInvariant(),
            registeredPath = st.RegisteredPath,
            exePath = st.ExePath,
            pathMatches = st.PathMatches,
        };
    }

    /// <summary>
    /// Mixes the saved game-mode settings with live state from the game-mode service and the
    /// collector. The action is normalized again on read.
    /// </summary>
    public static object GameModePayload(WebApplication app)
    {
        AppConfig cfg = app.Services.GetRequiredService<AppConfig>();
        GameModeService svc = app.Services.GetRequiredService<GameModeService>();
        CollectorService collector = app.Services.GetRequiredService<CollectorService>();
        return new
        {
            enabled = cfg.GameMode.Enabled,
            action = GameModeAction.Normalize(cfg.GameMode.Action),
            pollSeconds = cfg.GameMode.PollSeconds,
            processes = cfg.GameMode.Processes,
            active = svc.Active, trigger = svc.Trigger, manualOverride = svc.ManualOverride,
            driverSuspended = collector.DriverSuspended,
            paused = collector.Paused,
            sourceKind = collector.SourceKind,
        };
    }

    /// <summary>Everything the Alerts section needs in one response. <paramref name="tabId"/> selects
    /// the tab the rule states (and `*` rules) resolve against; `knownMetrics` is built from the same
    /// tab's live snapshot.</summary>
    public static object AlertsPayload(WebApplication app, string? tabId = null)
    {
        AlertService alerts = app.Services.GetRequiredService<AlertService>();
        TabRegistry tabs = app.Services.GetRequiredService<TabRegistry>();
        // Same fallback as ResolveTab. A rule whose Tab is "*" is checked as firing against this
        // tab, so rule "*" with tabId "pc2" asks IsActive("pc2", id).
        TabContext tab = tabs.Resolve(string.IsNullOrEmpty(tabId) ? "local" : tabId) ?? tabs.Resolve("local")!;
        return new
        {
            enabled = alerts.Settings.Enabled,
            sound = alerts.Settings.Sound,
            soundSupported = OperatingSystem.IsWindows(),
            // Which tab this snapshot was resolved against.
            tab = tab.Id,
            rules = alerts.Rules().Select(r => new
            {
                r.Id, r.Enabled, name = r.Name, tab = r.Tab, metric = r.Metric, condition = r.Condition,
                r.Threshold, forSeconds = r.ForSeconds, hysteresis = r.Hysteresis,
                r.Sound, soundFile = r.SoundFile, r.Notify, repeatSeconds = r.RepeatSeconds,
                firing = alerts.IsActive(r.Tab == "*" ? tab.Id : r.Tab, r.Id),
            }),
            active = alerts.Active(),
            events = alerts.RecentEvents(),
            knownMetrics = MetricKeys.Catalog(tab.Bus.Latest),
        };
    }

    public static object ConfigPayload(WebApplication app)
    {
        // The collector source reported is the local tab's latest Source when non-empty, else the
        // configured source. The version is major.minor.build, or null when the assembly has no
        // version.
        AppConfig cfg = app.Services.GetRequiredService<AppConfig>();
        TabRegistry tabs = app.Services.GetRequiredService<TabRegistry>();
        RuntimeInfo runtime = app.Services.GetRequiredService<RuntimeInfo>();
        RemoteManagerService remotes = app.Services.GetRequiredService<RemoteManagerService>();
        ThresholdsConfig th = cfg.Thresholds;
        return new
        {
            thresholds = th,
            dashboard = new { title = cfg.Dashboard.Title, defaultWindowMinutes = cfg.Dashboard.DefaultWindowMinutes },
            server = new { port = cfg.Server.Port },
            collector = new { refreshIntervalMs = cfg.Collector.RefreshIntervalMs, source = tabs.Resolve("local")?.Bus.Latest.Source is { Length: > 0 } l ? l : cfg.Collector.Source },
            tabs = tabs.All().Select(t => new { id = t.Id, name = t.Name, kind = t.Kind, url = remotes.UrlOf(t.Id), online = IsOnline(t) }),
            elevated = runtime.Elevated,
            gameMode = GameModePayload(app),
            version = typeof(ApiEndpoints).Assembly.GetName().Version?.ToString(3),
            libreHardwareMonitor = LibreHardwareLibVersion(),
            debug = cfg.Debug,
        };
    }

    /// <summary>LibreHardwareMonitor library version, for diagnostics — empty if the assembly can't be located.</summary>
    private static string LibreHardwareLibVersion()
    {
        // Only assemblies already loaded into the domain are searched. If the library isn't loaded
        // yet, or any lookup throws, the result is "".
        try
        {
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "LibreHardwareMonitorLib");
            return asm?.GetName().Version?.ToString(3) ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Shared by the test, add and patch routes; both fields may be null, and each route decides
    /// what to require.
    /// </summary>
    public sealed record RemoteReq(string? Name, string? Url);
    public sealed class AutoStartReq { public bool Enabled { get; set; } }
    /// <summary>
    /// Defaults to empty; the reorder route still guards against an explicit null.
    /// </summary>
    public sealed class OrderReq { public string[] Ids { get; set; } = Array.Empty<string>(); }
    /// <summary>
    /// Every field is nullable so an omitted field means "leave unchanged" in the POST handler.
    /// </summary>
    public sealed class GameModeReq
    {
        public bool? Enabled { get; set; }
        public bool? Manual { get; set; }
        public string? Action { get; set; }
        public int? PollSeconds { get; set; }
        public string[]? Processes { get; set; }
    }
    /// <summary>
    /// Both flags are nullable, so a partial update can send just one.
    /// </summary>
    public sealed class AlertSettingsReq { public bool? Enabled { get; set; } public bool? Sound { get; set; } }
    public sealed class AlertTestReq
    {
        public string? SoundFile { get; set; }
    }
}
