/*
 * Starts the whole program through TestHost and drives game mode through /api/gamemode in three
 * ways. A manual pause stops sampling, the default action suspends the hardware source, and the
 * process watcher switches game mode on while a listed program runs. xUnit creates a new instance,
 * and so a new host with a one-second poll, for each test. The process test copies /bin/sleep and
 * sets Unix file modes, so it needs a Linux-like system.
 */
using System.Diagnostics;
using System.Text.Json;
using SystemMonitor.Configuration;

namespace SystemMonitor.Tests;

/// <summary>Game mode through the API, the watcher and the collector's switches.</summary>
public sealed class GameModeTests : IAsyncLifetime
{
    private TestHost _host = null!;

    public async Task InitializeAsync() => _host = await TestHost.StartAsync(c => c.GameMode.PollSeconds = 1);

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private Task<JsonElement> PostAsync(object body) => _host.SendJsonAsync(HttpMethod.Post, "/api/gamemode", body);

    private async Task<long> TimestampAsync() => (await _host.GetJsonAsync("/api/system")).GetProperty("timestamp").GetInt64();

    [Fact]
    public async Task Pause_stops_sampling_until_manual_off()
    {
        var gm = await PostAsync(new { action = "pause", manual = true });
        Assert.True(gm.GetProperty("paused").GetBoolean());
        Assert.Equal("manual", gm.GetProperty("trigger").GetString());
        // The snapshot timestamp is read twice, 1.5 seconds apart; while paused it must not
        // change.
        var frozen = await TimestampAsync();
        await Task.Delay(1500);
        Assert.Equal(frozen, await TimestampAsync());

        // Turning manual off without naming an action ends the pause, and sampling resumes with a
        // newer timestamp.
        gm = await PostAsync(new { manual = false });
        Assert.False(gm.GetProperty("paused").GetBoolean());
        Assert.True(await TestHost.WaitUntilAsync(async () => await TimestampAsync() > frozen));
    }

    [Fact]
    public async Task Default_action_suspends_the_driver_source()
    {
        // Waits until the collector has opened its source, so there is something to suspend.
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/gamemode")).GetProperty("source_kind").GetString() == "embedded"));
        // An unknown action falls back to SuspendDriver. That closes the source, so both game mode
        // and the snapshots then report "none".
        var gm = await PostAsync(new { action = "whatever", manual = true });
        Assert.Equal(GameModeAction.SuspendDriver, gm.GetProperty("action").GetString());
        Assert.True(gm.GetProperty("driver_suspended").GetBoolean());
        Assert.Equal("none", gm.GetProperty("source_kind").GetString());
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            (await _host.GetJsonAsync("/api/system")).GetProperty("source").GetString() == "none"));

        // Switching off reopens the same kind of source.
        gm = await PostAsync(new { manual = false });
        Assert.False(gm.GetProperty("driver_suspended").GetBoolean());
        Assert.Equal("embedded", gm.GetProperty("source_kind").GetString());
    }

    [Fact]
    public async Task Running_process_turns_it_on_and_the_list_is_saved()
    {
        // A copy of sleep under a name no other process has.
        var game = $"game{Random.Shared.Next(100000)}";
        // The file name becomes the process name the watcher sees, so it has to match the saved
        // list entry.
        var exe = Path.Combine(Directory.CreateTempSubdirectory("sm-game").FullName, game);
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // The ".exe" suffix is dropped and the blank entry removed before saving, as the next line
        // reads back from the config file.
        await PostAsync(new { processes = new[] { game + ".exe", " " } });
        Assert.Equal([game], ConfigService.Load(_host.ConfigPath).GameMode.Processes);

        // Sleeps far longer than the test runs. It is killed in finally, so a failed assertion
        // leaves no process behind.
        using var sleep = Process.Start(exe, "600");
        try
        {
            Assert.True(await TestHost.WaitUntilAsync(async () =>
                (await _host.GetJsonAsync("/api/gamemode")).GetProperty("active").GetBoolean()));
            Assert.Equal(game, (await _host.GetJsonAsync("/api/gamemode")).GetProperty("trigger").GetString());
        }
        finally
        {
            sleep.Kill();
            sleep.WaitForExit();
        }
        // Once the process is gone, the watcher switches game mode off again.
        Assert.True(await TestHost.WaitUntilAsync(async () =>
            !(await _host.GetJsonAsync("/api/gamemode")).GetProperty("active").GetBoolean()));
    }
}
