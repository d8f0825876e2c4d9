/*
 * Runs the program in-process through TestHost and checks the local tab over HTTP and WebSocket.
 * It covers the health and config summary, the dashboard page, snapshots and history, the /ws
 * stream, alert rules and settings, SMART reports and autostart. xUnit creates a new instance, and
 * so a new host and config file, for each test. InitializeAsync holds each test back until a
 * sample with loads exists.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SystemMonitor.Configuration;
using SystemMonitor.Services;

namespace SystemMonitor.Tests;

/// <summary>The local tab's jobs through the running program: collection, history, /ws, alerts, config.</summary>
public sealed class LocalApiTests : IAsyncLifetime
{
    private TestHost _host = null!;

    public async Task InitializeAsync()
    {
        _host = await TestHost.StartAsync();
        // Loads come from deltas, so wait for a sample that has them.
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/cpu")).GetProperty("load").ValueKind == JsonValueKind.Number));
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Fact]
    public async Task Start_serves_health_and_config_summary()
    {
        Assert.Equal("ok", await _host.Http.GetStringAsync("/health"));
        var cfg = await _host.GetJsonAsync("/api/config");
        // Every top-level section of the config summary must be present; the key is passed along
        // as the failure message.
        foreach (var key in new[] { "thresholds", "dashboard", "server", "collector", "tabs", "elevated", "game_mode", "version" })
            Assert.True(cfg.TryGetProperty(key, out _), key);
        // The local collector runs on the embedded hardware source, the one game mode suspends.
        Assert.Equal("embedded", cfg.GetProperty("collector").GetProperty("source").GetString());
        Assert.True(cfg.GetProperty("thresholds").GetProperty("cpu_temperature").GetProperty("critical").GetDouble() > 0);
    }

    [Fact]
    public async Task Root_serves_the_dashboard_page()
    {
        var r = await _host.Http.GetAsync("/");
        Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
        // Identifies the served page as the dashboard by a string it contains.
        Assert.Contains("/api/alerts/rules", await r.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Local_collection_fills_snapshot_history_and_debug()
    {
        var cpu = await _host.GetJsonAsync("/api/cpu");
        Assert.InRange(cpu.GetProperty("load").GetDouble(), 0, 100);
        // There is one per-core entry per logical processor, which holds while the hardware layer
        // gives a load sensor for each logical CPU.
        Assert.Equal(Environment.ProcessorCount, cpu.GetProperty("per_core").GetArrayLength());
        var mem = await _host.GetJsonAsync("/api/memory");
        // Used memory below total shows the memory section was filled from real values.
        Assert.True(mem.GetProperty("total_gb").GetDouble() > mem.GetProperty("used_gb").GetDouble());

        // Waiting for a newer timestamp shows that sampling continues, not just that one sample
        // exists.
        var first = (await _host.GetJsonAsync("/api/system")).GetProperty("timestamp").GetInt64();
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/system")).GetProperty("timestamp").GetInt64() > first));

        var series = (await _host.GetJsonAsync("/api/history?key=cpu.load&minutes=5")).GetProperty("series");
        Assert.Equal("cpu.load", series[0].GetProperty("key").GetString());
        Assert.True(series[0].GetProperty("points").GetInt32() > 0);
        // An unknown key gives 404 rather than an empty series.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync("/api/history?key=nope")).StatusCode);
        // Without a key every series keeps to the asked window too.
        var history = _host.App.Services.GetRequiredService<TabRegistry>().Resolve("local")!.History;
        // Adds a point 120 seconds old under a made-up key. Asked for the last minute, that series
        // is still listed but has 0 points.
        history.Append("test.load", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 120, 1);
        var all = (await _host.GetJsonAsync("/api/history?minutes=1")).GetProperty("series").EnumerateArray();
        Assert.Equal(0, all.Single(s => s.GetProperty("key").GetString() == "test.load").GetProperty("points").GetInt32());

        var sensors = await _host.GetJsonAsync("/api/debug/sensors");
        // The debug list shows raw sensor names as the hardware layer gives them, such as "CPU
        // Total".
        Assert.Contains(sensors.EnumerateArray(), s => s.GetProperty("name").GetString() == "CPU Total");
    }

    [Fact]
    public async Task Ws_sends_hello_then_each_sample_of_its_tab()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://{_host.BaseUri.Authority}/ws"), default);
        // The first message is hello and the next is a snapshot of the local tab, which is what
        // /ws serves when no tab is given.
        var hello = await ReceiveAsync(ws);
        Assert.Equal("hello", hello.GetProperty("type").GetString());
        var next = await ReceiveAsync(ws);
        Assert.Equal("snapshot", next.GetProperty("type").GetString());
        Assert.Equal("local", next.GetProperty("tab").GetString());
        Assert.True(next.GetProperty("data").GetProperty("cpu").GetProperty("per_core").GetArrayLength() > 0);

        using var unknown = new ClientWebSocket();
        // Needed so that HttpStatusCode holds the status of the refused handshake.
        unknown.Options.CollectHttpResponseDetails = true;
        // An unknown tab makes the server refuse the upgrade with 404, so ConnectAsync throws.
        await Assert.ThrowsAsync<WebSocketException>(() =>
            unknown.ConnectAsync(new Uri($"ws://{_host.BaseUri.Authority}/ws?tab=nope"), default));
        Assert.Equal(HttpStatusCode.NotFound, unknown.HttpStatusCode);
        // A plain GET without an upgrade is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.Http.GetAsync("/ws")).StatusCode);
    }

    [Fact]
    public async Task Alert_rule_fires_clears_and_is_saved()
    {
        // Threshold -1 with above makes any load fire at once, since loads never go below 0.
        var rule = (await _host.SendJsonAsync(HttpMethod.Post, "/api/alerts/rules",
            new { metric = "cpu.load", condition = "above", threshold = -1 })).GetProperty("rule");
        var id = rule.GetProperty("id").GetString();
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/alerts")).GetProperty("active").GetArrayLength() == 1));
        var alerts = await _host.GetJsonAsync("/api/alerts");
        // The rule shows as firing and the event list starts with its fired event. The config file
        // now holds the metric, so the rule was saved.
        Assert.True(alerts.GetProperty("rules")[0].GetProperty("firing").GetBoolean());
        Assert.Equal("fired", alerts.GetProperty("events")[0].GetProperty("state").GetString());
        Assert.Contains("\"cpu.load\"", await File.ReadAllTextAsync(_host.ConfigPath));

        // Posting with the same id edits the rule rather than adding a new one.
        await _host.SendJsonAsync(HttpMethod.Post, "/api/alerts/rules", new { id, metric = "cpu.load", threshold = 1000 });
        // An edited rule starts afresh; with a threshold no load reaches, it stays quiet.
        await Task.Delay(600);
        alerts = await _host.GetJsonAsync("/api/alerts");
        Assert.Empty(alerts.GetProperty("active").EnumerateArray());
        Assert.False(alerts.GetProperty("rules")[0].GetProperty("firing").GetBoolean());

        // A blank metric is refused with 400.
        await _host.SendJsonAsync(HttpMethod.Post, "/api/alerts/rules", new { metric = " " }, 400);
        // Deleting an unknown id gives 404, while the real id gives 200.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.DeleteAsync("/api/alerts/rules/nope")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.DeleteAsync($"/api/alerts/rules/{id}")).StatusCode);
    }

    [Fact]
    public async Task Alerts_switched_off_empty_active()
    {
        // Any memory load is above -1, so this rule fires on the next sample.
        await _host.SendJsonAsync(HttpMethod.Post, "/api/alerts/rules", new { metric = "memory.load", threshold = -1 });
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/alerts")).GetProperty("active").GetArrayLength() > 0));
        // The settings call answers with the alert state, whose active list is already empty.
        var after = await _host.SendJsonAsync(HttpMethod.Post, "/api/alerts/settings", new { enabled = false });
        Assert.Empty(after.GetProperty("active").EnumerateArray());
        // Half a second later nothing has fired again, and the switch has been written to the
        // config file.
        await Task.Delay(500);
        Assert.Empty((await _host.GetJsonAsync("/api/alerts")).GetProperty("active").EnumerateArray());
        Assert.False(ConfigService.Load(_host.ConfigPath).Alerts.Enabled);
    }

    [Fact]
    public async Task Smart_and_autostart_answer_here()
    {
        // Gives 404 both for an unknown disk on a known tab and for an unknown tab.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync("/api/storage/local/nope/smart")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync("/api/storage/nope/x/smart")).StatusCode);
        var disks = (await _host.GetJsonAsync("/api/storage")).EnumerateArray().ToList();
        Assert.NotEmpty(disks);
        foreach (var disk in disks)
        {
            // Each disk listed by /api/storage has a report under the local tab. On this machine
            // the report is built from sensors and lists at least one.
            var report = await _host.GetJsonAsync($"/api/storage/local/{disk.GetProperty("id").GetString()}/smart?refresh=true");
            Assert.Equal("sensors", report.GetProperty("source").GetString());
            Assert.NotEmpty(report.GetProperty("sensors").EnumerateArray());
        }

        // Autostart is reported as unsupported here, and switching it on is refused with 400 and a
        // fixed message.
        Assert.False((await _host.GetJsonAsync("/api/autostart")).GetProperty("supported").GetBoolean());
        var err = await _host.SendJsonAsync(HttpMethod.Post, "/api/autostart", new { enabled = true }, 400);
        Assert.Equal("autostart is windows-only", err.GetProperty("error").GetString());
    }

    internal static async Task<JsonElement> ReceiveAsync(ClientWebSocket ws)
    {
        // Gives up after ten seconds, so a silent server fails the test instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[1 << 16];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        // A message can arrive in several frames, so they are gathered until EndOfMessage before
        // parsing.
        do
        {
            r = await ws.ReceiveAsync(buffer, cts.Token);
            ms.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        // A close message yields a default JsonElement, whose ValueKind is Undefined, instead of a
        // parse error.
        if (r.MessageType == WebSocketMessageType.Close) return default;
        return JsonDocument.Parse(Encoding.UTF8.GetString(ms.ToArray())).RootElement;
    }
}
