using SystemMonitor.Api;
using SystemMonitor.Configuration;
using SystemMonitor.Services;
#if WINDOWS
using System.Windows.Forms;
#endif

namespace SystemMonitor;

public static class Program
{
    public static void Main(string[] args)
    {
        var mode = ParseMode(args);
        var baseDir = AppContext.BaseDirectory;
        var configPath = Path.Combine(baseDir, "config.json");
        var cfg = ConfigService.Load(configPath);
        AppLog.Init(Path.Combine(baseDir, "logs"), cfg.Debug);
        if (mode == StartMode.GuiConsole && OperatingSystem.IsWindows()) ConsoleWindow.AttachToTerminal();

        var runtime = new RuntimeInfo { Elevated = Environment.IsPrivilegedProcess, ConfigPath = configPath };
        var app = BuildApp(cfg, runtime, $"http://localhost:{cfg.Server.Port}");
        AppLog.Info($"SystemMonitor starting: mode={mode}, url=http://localhost:{cfg.Server.Port}, elevated={runtime.Elevated}");
#if WINDOWS
        if (mode != StartMode.Agent)
        {
            RunWithTray(app, cfg, configPath, mode);
            return;
        }
#endif
        app.Run();
    }

    /// <summary>
    /// --agent runs the server alone (always so without the tray); on Windows the default starts
    /// the tray, --console also attaches the launching terminal, --minimized keeps the window hidden.
    /// </summary>
    internal static StartMode ParseMode(string[] args)
    {
#if WINDOWS
        if (args.Contains("--agent")) return StartMode.Agent;
        if (args.Contains("--console")) return StartMode.GuiConsole;
        if (args.Contains("--minimized")) return StartMode.GuiMinimized;
        return StartMode.Gui;
#else
        return StartMode.Agent;
#endif
    }

    /// <summary>The web host with every service registered and the API mapped.</summary>
    public static WebApplication BuildApp(AppConfig cfg, RuntimeInfo runtime, string url)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
        });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var tabs = new TabRegistry(cfg);
        tabs.GetOrCreateLocal();
        var services = builder.Services;
        services.AddSingleton(cfg);
        services.AddSingleton(runtime);
        services.AddSingleton(tabs);
        services.AddSingleton<BroadcastService>();
        services.AddSingleton<AlertService>();
        services.AddSingleton<SmartService>();
        services.AddSingleton<CollectorService>();
        services.AddHostedService(sp => sp.GetRequiredService<CollectorService>());
        services.AddSingleton(sp => new GameModeService(cfg, sp.GetRequiredService<CollectorService>()));
        services.AddHostedService(sp => sp.GetRequiredService<GameModeService>());
        services.AddSingleton(sp => new RemoteManagerService(cfg, tabs, sp.GetRequiredService<BroadcastService>(), runtime)
        {
            Alerts = sp.GetRequiredService<AlertService>(),
        });
        services.AddHostedService(sp => sp.GetRequiredService<RemoteManagerService>());

        var app = builder.Build();
        app.UseWebSockets();
        app.UseDefaultFiles();
        app.UseStaticFiles();
        ApiEndpoints.Map(app);
        return app;
    }

#if WINDOWS
    /// <summary>The server runs on this thread; the tray gets its own STA thread with a message loop.</summary>
    private static void RunWithTray(WebApplication app, AppConfig cfg, string configPath, StartMode mode)
    {
        var serverReady = app.StartAsync();
        var tray = new Thread(() =>
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // --minimized only skips the first show; the saved setting stays as it was.
            var showOnStart = cfg.Window.ShowOnStart;
            if (mode == StartMode.GuiMinimized) cfg.Window.ShowOnStart = false;
            var context = new TrayApplicationContext(new TrayOptions
            {
                Url = $"http://localhost:{cfg.Server.Port}/",
                ExitApp = app.Lifetime.StopApplication,
                Alerts = app.Services.GetRequiredService<AlertService>(),
                GameMode = app.Services.GetRequiredService<GameModeService>(),
                Config = cfg,
                ServerReady = serverReady,
                SaveConfig = () => ConfigService.Save(configPath, cfg),
            });
            cfg.Window.ShowOnStart = showOnStart;
            Application.Run(context);
        });
        tray.SetApartmentState(ApartmentState.STA);
        tray.Start();
        app.WaitForShutdown();
        // Stopped from outside the tray (e.g. Ctrl+C in the attached console): close the tray too.
        if (tray.IsAlive) Application.Exit();
        tray.Join();
    }
#endif
}
