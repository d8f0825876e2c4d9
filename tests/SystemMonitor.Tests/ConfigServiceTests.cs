/*
 * Checks that a truncated config file loads as defaults instead of failing, and that saving over
 * it writes a file that loads back with the added remote.
 */
using SystemMonitor.Configuration;

namespace SystemMonitor.Tests;

public sealed class ConfigServiceTests
{
    [Fact]
    public void Broken_file_gives_defaults_and_is_replaced()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sm-cfg").FullName, "config.json");
        File.WriteAllText(path, "{ \"Server\": { \"Port\": ");
        var cfg = ConfigService.Load(path);
        Assert.Equal(new AppConfig().Server.Port, cfg.Server.Port);

        cfg.Remotes.Add(new RemoteConfig { Id = "remote-1", Name = "Box", Url = "http://127.0.0.1:9" });
        ConfigService.Save(path, cfg);
        Assert.Equal("Box", ConfigService.Load(path).Remotes.Single().Name);
    }
}
