/*
 * Runs the tray icon and its context menu. A left click or the first menu item opens the
 * dashboard, either in the embedded window when config enables it or in the browser. The other
 * items toggle the log console, login autostart, alert sound and game mode, and their check marks
 * and tooltips are re-read from those services each time the menu opens. Alerts are moved to the
 * UI thread through a hidden control and shown as balloon tips, which the window can also raise
 * through its Balloon callback. Exit tears these pieces down before ending the message loop.
 */
using System.Drawing;
using System.Windows.Forms;
using SystemMonitor.Configuration;
using SystemMonitor.Models;
using SystemMonitor.Services;
using SystemMonitor.UI;

namespace SystemMonitor;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _consoleItem;
    private readonly ToolStripMenuItem _autoStartItem;
    private readonly ToolStripMenuItem _alertSoundItem;
    private readonly ToolStripMenuItem _gameModeItem;
    private readonly string _url;
    private readonly Action _exitApp;
    private readonly AlertService? _alerts;
    private readonly GameModeService? _gameMode;
    private readonly Control _sync;
    private readonly MainWindow? _window;
    /// <summary>
    /// Cached console visibility, set from ConsoleWindow at startup and from each Toggle result; it
    /// picks the console item's text.
    /// </summary>
    private bool _consoleVisible;

    public TrayApplicationContext(TrayOptions options)
    {
        _url = options.Url;
        _exitApp = options.ExitApp;
        _alerts = options.Alerts;
        _gameMode = options.GameMode;
        // Created on this (UI) thread so it is bound to the right message loop,
        // whatever thread raises alerts.
        _sync = new Control();
        // Forces the handle to exist now, because OnAlert drops balloons while IsHandleCreated is
        // false.
        _sync.CreateControl();

        // The window is built only when config enables it and a server-ready task was supplied;
        // otherwise _window stays null and dashboard actions fall back to the browser. A missing
        // SaveConfig becomes a no-op.
        if (options.Config is { Window.Enabled: true } cfg && options.ServerReady is not null)
        {
            _window = new MainWindow(cfg, _url, options.ServerReady, options.SaveConfig ?? (() => { }), AppIcon())
            {
                Balloon = Notify,
            };
            if (cfg.Window.ShowOnStart) _window.Show();
        }

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Открыть дашборд", null, (_, _) => OpenDashboard()) { Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
        // Browser and reload items appear only with the embedded window, because without it the
        // first item already opens the browser.
        if (_window is not null)
        {
            menu.Items.Add(new ToolStripMenuItem("Открыть в браузере", null, (_, _) => BrowserLauncher.Open(_url)));
            menu.Items.Add(new ToolStripMenuItem("Перезагрузить интерфейс", null, (_, _) => _window.ReloadUi(reconnect: true)));
        }
        _consoleVisible = ConsoleWindow.Visible;
        _consoleItem = new ToolStripMenuItem(_consoleVisible ? "Скрыть журнал" : "Показать журнал", null, (_, _) => ToggleConsole());
        menu.Items.Add(_consoleItem);
        menu.Items.Add(new ToolStripSeparator());
        // The click does not flip the check; RefreshAutoStartItem sets it afterwards from what
        // AutoStart.Query reports.
        _autoStartItem = new ToolStripMenuItem("Запускаться при входе в систему", null, (_, _) => ToggleAutoStart())
        {
            CheckOnClick = false,
        };
        menu.Items.Add(_autoStartItem);
        _alertSoundItem = new ToolStripMenuItem("Звук тревог", null, (_, _) => ToggleAlertSound());
        menu.Items.Add(_alertSoundItem);
        _gameModeItem = new ToolStripMenuItem("Игровой режим (без драйвера)", null, (_, _) => ToggleGameMode());
        menu.Items.Add(_gameModeItem);
        // Re-reading on Opening keeps the items current when these settings change outside this
        // menu.
        menu.Opening += (_, _) => { RefreshAutoStartItem(); RefreshAlertSoundItem(); RefreshGameModeItem(); };
        RefreshAutoStartItem();
        RefreshAlertSoundItem();
        RefreshGameModeItem();

        // Unsubscribed again in Exit.
        if (_alerts is not null) _alerts.Raised += OnAlert;

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Выход", null, (_, _) => Exit()));

        _icon = new NotifyIcon
        {
            Icon = AppIcon(),
            Text = "System Monitor",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) OpenDashboard();
        };
    }

    private void OpenDashboard()
    {
        if (_window is not null) _window.ShowWindow();
        else BrowserLauncher.Open(_url);
    }

    private void ToggleConsole()
    {
        _consoleVisible = ConsoleWindow.Toggle();
        _consoleItem.Text = _consoleVisible ? "Скрыть журнал" : "Показать журнал";
    }

    private void RefreshAutoStartItem()
    {
        try
        {
            var status = AutoStart.Query();
            _autoStartItem.Checked = status.Enabled;
            // When enabled, the tooltip names the registration mode and the path that was
            // registered.
            _autoStartItem.ToolTipText = status.Enabled
                ? (status.Mode == AutoStartMode.Task ? "Задача планировщика" : "Ключ Run (HKCU)") + ": " + status.RegisteredPath
                : "Сейчас выключен";
        }
        catch (Exception ex)
        {
            // On failure the item keeps its previous check state and tooltip.
            AppLog.Error("autostart query failed", ex);
        }
    }

    private void ToggleAutoStart()
    {
        try
        {
            var current = AutoStart.Query();
            // Decides from the live registration, not from the item's check mark.
            if (current.Enabled)
            {
                AutoStart.Disable();
                Notify("Автозапуск выключен");
            }
            else
            {
                var (status, error) = AutoStart.Enable();
                // Enable reports failure as a returned error string rather than throwing; a
                // non-null error gives a failure balloon.
                Notify(error is null
                    ? status.Mode == AutoStartMode.Task
                        ? "Автозапуск включён (задача планировщика, без запроса UAC)"
                        : "Автозапуск включён (ключ Run; при логине возможен запрос UAC)"
                    : "Не удалось включить автозапуск: " + error);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("autostart toggle failed", ex);
            Notify("Не удалось изменить автозапуск, подробности в логе");
        }
        // Runs after both success and failure so the check mark matches the actual state.
        RefreshAutoStartItem();
    }

    private void RefreshAlertSoundItem()
    {
        if (_alerts is null)
        {
            _alertSoundItem.Enabled = false;
            return;
        }
        // Sound shows as checked only while alerts as a whole are enabled; with alerts off the
        // item is greyed out.
        _alertSoundItem.Checked = _alerts.Settings.Sound && _alerts.Settings.Enabled;
        _alertSoundItem.Enabled = _alerts.Settings.Enabled;
        _alertSoundItem.ToolTipText = _alerts.Settings.Enabled ? $"Правил: {_alerts.Rules().Count}" : "Тревоги выключены в дашборде";
    }

    private void ToggleAlertSound()
    {
        if (_alerts is null) return;
        _alerts.UpdateSettings(sound: !_alerts.Settings.Sound);
        RefreshAlertSoundItem();
        // A test sound plays only when this toggle turned sound on.
        if (_alerts.Settings.Sound) _alerts.TestSound();
    }

    private void RefreshGameModeItem()
    {
        if (_gameMode is null)
        {
            _gameModeItem.Enabled = false;
            return;
        }
        _gameModeItem.Checked = _gameMode.Active;
        _gameModeItem.ToolTipText = _gameMode.Active
            ? "Включён (" + _gameMode.Trigger + "): драйверный источник выгружен, температуры CPU недоступны"
            : "Выгрузить источник с драйвером — для игр с анти-читом (Dota 2, CS2, EAC)";
    }

    private void ToggleGameMode()
    {
        if (_gameMode is null) return;
        // Flips the manual override; the balloon and check mark then follow Active, which is read
        // separately from the override.
        _gameMode.SetManual(!_gameMode.ManualOverride);
        RefreshGameModeItem();
        Notify(_gameMode.Active
            ? "Игровой режим включён: драйвер не используется, температуры CPU будут N/A"
            : "Игровой режим выключен: полный набор датчиков вернулся");
    }

    private void OnAlert(AlertEvent ev)
    {
        // Events not flagged for notification and "repeat" events never produce a balloon.
        if (!ev.Notify || ev.State == "repeat") return;
        // May be raised off the UI thread: hop to the UI thread before touching Win32.
        try
        {
            // Once Exit has disposed _sync the handle is gone and the balloon is dropped; any
            // BeginInvoke exception is only logged at debug level.
            if (_sync.IsHandleCreated) _sync.BeginInvoke(() => Notify(ev.Text));
        }
        catch (Exception ex)
        {
            AppLog.Debug("alert balloon skipped: " + ex.Message);
        }
    }

    private void Notify(string text)
    {
        try
        {
            _icon.BalloonTipTitle = "System Monitor";
            _icon.BalloonTipText = text;
            // The timeout argument is in milliseconds.
            _icon.ShowBalloonTip(4000);
        }
        catch
        {
            // tray balloon isn't critical
        }
    }

    private void Exit()
    {
        // Unhooking first stops new alerts from queueing work onto _sync, which is disposed a few
        // steps later.
        if (_alerts is not null) _alerts.Raised -= OnAlert;
        // Hiding the icon before exit keeps it from lingering in the notification area.
        _icon.Visible = false;
        _window?.CloseForReal();
        _sync.Dispose();
        // The host's exit callback runs before the WinForms message loop is ended.
        _exitApp();
        Application.Exit();
    }

    /// <summary>
    /// Uses the icon associated with the running executable, falling back to a drawn glyph when the
    /// path is empty, extraction returns null or throws; each call returns a new Icon, used for
    /// both tray and window.
    /// </summary>
    internal static Icon AppIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path))
            {
                var icon = Icon.ExtractAssociatedIcon(path);
                if (icon is not null) return icon;
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("tray icon from exe unavailable: " + ex.Message);
        }
        return MakeIcon();
    }

    // Fallback glyph: polyline on a dark square.
    private static Icon MakeIcon()
    {
        using var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(11, 14, 20));
        using var pen = new Pen(Color.FromArgb(34, 211, 238), 3f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
        };
        // Four points drawn with a 3-pixel round-capped pen on the 32x32 canvas.
        g.DrawLines(pen, new[] { new Point(4, 22), new Point(12, 12), new Point(18, 17), new Point(28, 6) });
        return Icon.FromHandle(bmp.GetHicon());
    }
}
