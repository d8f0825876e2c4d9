/*
 * Tests the remote-monitoring feature against a small web server started here, which serves
 * /data.json built from an interpolated template whose CPU load the test changes while it runs.
 * InitializeAsync starts both the program's own host and this server. The tests then drive the
 * host over HTTP and WebSocket: probing URLs, adding a remote tab, reading its CPU and memory,
 * watching an alert fire and clear, and deleting the tab. One test checks the JSON parser
 * directly, and another checks that parallel AddAsync calls get distinct ids.
 */
using System.Net;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SystemMonitor.Configuration;
using SystemMonitor.Hardware;
using SystemMonitor.Services;

namespace SystemMonitor.Tests;

/// <summary>Remote tabs against a /data.json server made here, whose CPU load the test sets.</summary>
public sealed class RemoteTests : IAsyncLifetime
{
    private TestHost _host = null!;
    private WebApplication _remote = null!;
    /// <summary>
    /// Written by the test thread and read by the server's request handler, so it is volatile; the
    /// comma decimal matches the rest of the tree.
    /// </summary>
    private volatile string _cpuLoad = "90,5 %";

    /// <summary>
    /// In a $$ raw string, {{...}} interpolates and single braces stay literal JSON, so every
    /// request sees the current _cpuLoad.
    /// </summary>
    private string DataJson() => $$"""
        {"id":0,"Text":"Sensor","Min":"","Value":"","Max":"","ImageURL":"","Children":[
         {"id":1,"Text":"BOX","Min":"","Value":"","Max":"","ImageURL":"images_icon/computer.png","Children":[
          {"id":2,"Text":"Test CPU","Min":"","Value":"","Max":"","ImageURL":"images_icon/cpu.png","HardwareId":"/amdcpu/0","Children":[
           {"id":3,"Text":"Load","Min":"","Value":"","Max":"","ImageURL":"images/transparent.png","Children":[
            {"id":4,"Text":"CPU Total","Min":"1,0 %","Value":"{{_cpuLoad}}","Max":"99,0 %","SensorId":"/amdcpu/0/load/0","Type":"Load","ImageURL":"images/transparent.png","Children":[]},
            {"id":5,"Text":"CPU Core #1","Min":"1,0 %","Value":"{{_cpuLoad}}","Max":"99,0 %","SensorId":"/amdcpu/0/load/1","Type":"Load","ImageURL":"images/transparent.png","Children":[]}]}]},
          {"id":6,"Text":"Generic Memory","Min":"","Value":"","Max":"","ImageURL":"images_icon/ram.png","Children":[
           {"id":7,"Text":"Data","Min":"","Value":"","Max":"","ImageURL":"images/transparent.png","Children":[
            {"id":8,"Text":"Memory Used","Min":"","Value":"6,0 GB","Max":"","SensorId":"/ram/data/0","Type":"Data","ImageURL":"images/transparent.png","Children":[]},
            {"id":9,"Text":"Memory Available","Min":"","Value":"2048 MB","Max":"","SensorId":"/ram/data/1","Type":"Data","ImageURL":"images/transparent.png","Children":[]}]}]},
          {"id":10,"Text":"Disk","Min":"","Value":"","Max":"","ImageURL":"images_icon/hdd.png","HardwareId":"/nvme/0","Children":[
           {"id":11,"Text":"Throughput","Min":"","Value":"","Max":"","ImageURL":"images/transparent.png","Children":[
            {"id":12,"Text":"Read Rate","Min":"","Value":"1,5 MB/s","Max":"","SensorId":"/nvme/0/throughput/0","Type":"Throughput","ImageURL":"images/transparent.png","Children":[]}]}]}]}]}
        """;

    public async Task InitializeAsync()
    {
        _host = await TestHost.StartAsync();
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port; _remote.Urls then holds the bound address once
        // StartAsync has run.
        builder.WebHost.UseSetting("urls", "http://127.0.0.1:0");
        _remote = builder.Build();
        _remote.MapGet("/data.json", () => Results.Text(DataJson(), "application/json"));
        await _remote.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _remote.DisposeAsync();
    }

    /// <summary>
    /// Only valid after InitializeAsync has started the server.
    /// </summary>
    private string RemoteUrl => _remote.Urls.First();

    [Fact]
    public void Parse_reads_the_tree_whatever_the_locale_and_unit()
    {
        // Values use comma decimals and mixed units: "2048 MB" is expected as 2.0 and "1,5 MB/s"
        // as 1.5 × 1024 × 1024, while the RAM root takes "/ram" from its sensor ids.
        var roots = RemoteLhmSource.Parse(DataJson());
        var cpu = Assert.Single(roots, h => h.Type == "cpu");
        Assert.Equal("/amdcpu/0", cpu.Identifier);
        Assert.Equal(90.5, cpu.Sensors.Single(s => s.Name == "CPU Total").Value);
        var ram = Assert.Single(roots, h => h.Type == "memory");
        Assert.Equal("/ram", ram.Identifier);
        Assert.Equal(2.0, ram.Sensors.Single(s => s.Name == "Memory Available").Value);
        var disk = Assert.Single(roots, h => h.Type == "storage");
        Assert.Equal(1.5 * 1024 * 1024, disk.Sensors.Single().Value);
        // A root with no children yields no hardware.
        Assert.Empty(RemoteLhmSource.Parse("""{"Text":"Sensor","Children":[]}"""));
    }

    [Fact]
    public async Task Concurrent_adds_get_distinct_ids()
    {
        var cfg = new AppConfig();
        var tabs = new TabRegistry(cfg);
        // With two participants, each probe call blocks until the other add is also inside its
        // probe, so both adds always overlap.
        using var barrier = new Barrier(2);
        var manager = new RemoteManagerService(cfg, tabs, new BroadcastService(tabs), new RuntimeInfo(),
            (_, _) => { barrier.SignalAndWait(); return Task.FromResult(new ProbeResult(true, "ok")); });
        // 20 rounds of 2 adds give 40 remotes, all of which must have different ids.
        for (var i = 0; i < 20; i++)
            await Task.WhenAll(Task.Run(() => manager.AddAsync("a", "127.0.0.1:9")), Task.Run(() => manager.AddAsync("b", "127.0.0.1:9")));
        await manager.StopAsync(default);
        Assert.Equal(40, cfg.Remotes.Select(r => r.Id).Distinct().Count());
    }

    [Fact]
    public async Task Remote_tab_polls_alerts_and_closes_its_clients()
    {
        Assert.True((await _host.SendJsonAsync(HttpMethod.Post, "/api/remotes/test", new { url = RemoteUrl })).GetProperty("ok").GetBoolean());
        // Nothing listens on port 1, so the probe reports failure; an empty URL must still come
        // back with a non-empty detail.
        var closed = await _host.SendJsonAsync(HttpMethod.Post, "/api/remotes/test", new { url = "http://127.0.0.1:1" });
        Assert.False(closed.GetProperty("ok").GetBoolean());
        Assert.NotEqual("", (await _host.SendJsonAsync(HttpMethod.Post, "/api/remotes/test", new { url = "" })).GetProperty("detail").GetString());

        // With the threshold at 50, the served load of 90.5 raises this alert on any tab, the
        // remote one included.
        await _host.SendJsonAsync(HttpMethod.Post, "/api/alerts/rules", new { metric = "cpu.load", threshold = 50, tab = "*" });
        var added = await _host.SendJsonAsync(HttpMethod.Post, "/api/remotes", new { name = "Box", url = RemoteUrl });
        Assert.Equal("remote-1", added.GetProperty("id").GetString());
        Assert.Equal("remote-1", ConfigService.Load(_host.ConfigPath).Remotes.Single().Id);

        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/tabs")).EnumerateArray().Any(t => t.GetProperty("id").GetString() == "remote-1"
                && t.GetProperty("online").GetBoolean() && t.GetProperty("source").GetString() == "remote")));
        var cpu = await _host.GetJsonAsync("/api/cpu?tab=remote-1");
        Assert.Equal("Test CPU", cpu.GetProperty("name").GetString());
        Assert.Equal(90.5, cpu.GetProperty("load").GetDouble());
        // Expected total is used plus available: 6.0 GB + 2048 MB = 8.0 GB.
        Assert.Equal(8.0, (await _host.GetJsonAsync("/api/memory?tab=remote-1")).GetProperty("total_gb").GetDouble());

        // The "*" rule watches the remote too, and clears once its load drops.
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/alerts?tab=remote-1")).GetProperty("active").EnumerateArray()
                .Any(a => a.GetProperty("tab").GetString() == "remote-1")));
        // Dropping to 10 below the threshold of 50 should produce a "cleared" event on the next
        // poll.
        _cpuLoad = "10,0 %";
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/alerts")).GetProperty("events").EnumerateArray()
                .Any(e => e.GetProperty("tab").GetString() == "remote-1" && e.GetProperty("state").GetString() == "cleared")));

        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://{_host.BaseUri.Authority}/ws?tab=remote-1"), default);
        // Two messages are read so that more than one broadcast for the remote tab is seen.
        Assert.Equal("remote-1", (await LocalApiTests.ReceiveAsync(ws)).GetProperty("tab").GetString());
        Assert.Equal("remote-1", (await LocalApiTests.ReceiveAsync(ws)).GetProperty("tab").GetString());

        // Deleting the remote should make the server close sockets subscribed to its tab.
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.DeleteAsync("/api/remotes/remote-1")).StatusCode);
        Assert.True(await TestHost.WaitUntilAsync(async () =>
        {
            // A receive may throw once the socket is closed or aborted; that is expected here, and
            // the state below decides.
            try { await LocalApiTests.ReceiveAsync(ws); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            return ws.State is WebSocketState.Closed or WebSocketState.CloseReceived or WebSocketState.Aborted;
        }));
        Assert.Empty(ConfigService.Load(_host.ConfigPath).Remotes);
    }
}
