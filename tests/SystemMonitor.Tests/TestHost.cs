/*
 * Runs the program's real app on a free loopback port, with its config file in a new temp folder
 * unless a path is given. StartAsync loads the config, sets a 200 ms refresh interval, applies the
 * caller's changes and starts the app; the instance then wraps an HttpClient bound to the chosen
 * address. The helpers send and read JSON, and WaitUntilAsync lets tests poll for background
 * effects.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SystemMonitor.Configuration;
using SystemMonitor.Services;

namespace SystemMonitor.Tests;

/// <summary>The program's own host on a free loopback port, with its config in a temp folder.</summary>
public sealed class TestHost : IAsyncDisposable
{
    public WebApplication App { get; }
    public AppConfig Config { get; }
    public string ConfigPath { get; }
    public HttpClient Http { get; }
    public Uri BaseUri { get; }

    private TestHost(WebApplication app, AppConfig cfg, string configPath)
    {
        App = app;
        Config = cfg;
        ConfigPath = configPath;
        BaseUri = new Uri(app.Urls.First());
        // A 20 second timeout covers slow requests.
        Http = new HttpClient { BaseAddress = BaseUri, Timeout = TimeSpan.FromSeconds(20) };
    }

    public static async Task<TestHost> StartAsync(Action<AppConfig>? configure = null, string? configPath = null)
    {
        configPath ??= Path.Combine(Directory.CreateTempSubdirectory("sm-test").FullName, "config.json");
        var cfg = ConfigService.Load(configPath);
        // Set before configure runs, so a caller can still override it.
        cfg.Collector.RefreshIntervalMs = 200;
        configure?.Invoke(cfg);
        // Port 0 picks a free port; BaseUri later reads the bound address from app.Urls.
        var app = Program.BuildApp(cfg, new RuntimeInfo { ConfigPath = configPath }, "http://127.0.0.1:0");
        await app.StartAsync();
        return new TestHost(app, cfg, configPath);
    }

    public async Task<JsonElement> GetJsonAsync(string path)
    {
        var r = await Http.GetAsync(path);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<JsonElement> SendJsonAsync(HttpMethod method, string path, object body, int expectStatus = 200)
    {
        var r = await Http.SendAsync(new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) });
        // The status is asserted before the body is read, so error responses must still carry a
        // JSON body.
        Assert.Equal(expectStatus, (int)r.StatusCode);
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Polls until the condition holds or the time is up.</summary>
    public static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition, int seconds = 10)
    {
        // Checked every 100 ms until the deadline, with a default of 10 seconds.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (await condition()) return true;
            await Task.Delay(100);
        }
        // One last check after the deadline counts a condition that became true during the final
        // delay.
        return await condition();
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed first, then the app is stopped and disposed.
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
