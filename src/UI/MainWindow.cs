using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SystemMonitor.Configuration;
using SystemMonitor.Services;

namespace SystemMonitor.UI;

/// <summary>
/// The dashboard in a window of its own. Closing it by the user only hides it; the program keeps
/// running in the tray. Runs on the tray's UI thread.
/// </summary>
internal sealed class MainWindow : Form
{
    private readonly AppConfig _cfg;
    private readonly string _url;
    private readonly Action _saveConfig;
    private readonly WebView2 _web;
    private bool _closingForReal;
    private bool _hiddenHintShown;

    /// <summary>Shows a tray balloon; set by the tray.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<string>? Balloon { get; set; }

    public MainWindow(AppConfig cfg, string url, Task serverReady, Action saveConfig, Icon icon)
    {
        _cfg = cfg;
        _url = url;
        _saveConfig = saveConfig;
        Text = cfg.Dashboard.Title;
        Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        // A broken config must not give a window too small to grab.
        ClientSize = new Size(Math.Max(cfg.Window.Width, 400), Math.Max(cfg.Window.Height, 300));

        _web = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_web);
        _ = NavigateWhenReadyAsync(serverReady);
    }

    /// <summary>
    /// Waits for the server, then for the browser engine, then opens the page. A failure is logged
    /// and shown in place of the page.
    /// </summary>
    private async Task NavigateWhenReadyAsync(Task serverReady)
    {
        try
        {
            await serverReady;
            // The default profile folder sits beside the executable, which may not be writable.
            var profile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SystemMonitor", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: profile);
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Navigate(_url);
        }
        catch (Exception ex)
        {
            AppLog.Error("window: dashboard not loaded", ex);
            if (IsDisposed) return;
            var label = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Не удалось открыть дашборд в окне: " + ex.Message
                       + Environment.NewLine + Environment.NewLine
                       + "Откройте его в браузере: " + _url,
            };
            Controls.Add(label);
            label.BringToFront();
        }
    }

    public void ShowWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Reloads the page; with reconnect opens the address anew, e.g. after the server restarted.
    /// Does nothing before the engine is ready, since the first navigation is still to come.
    /// </summary>
    public void ReloadUi(bool reconnect)
    {
        try
        {
            var core = _web.CoreWebView2;
            if (core is null) return;
            if (reconnect) core.Navigate(_url);
            else core.Reload();
        }
        catch (Exception ex)
        {
            AppLog.Error("window: reload failed", ex);
        }
    }

    /// <summary>Closes and disposes the window instead of hiding it (tray exit).</summary>
    public void CloseForReal()
    {
        _closingForReal = true;
        Close();
        if (!IsDisposed) Dispose();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only the user's close hides; exit and shutdown close for real.
        if (e.CloseReason == CloseReason.UserClosing && !_closingForReal)
        {
            e.Cancel = true;
            Hide();
            if (!_hiddenHintShown)
            {
                _hiddenHintShown = true;
                Balloon?.Invoke("Окно скрыто, программа продолжает работать в трее");
            }
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Remembers the size after the user resized the window. ResizeEnd also follows a move, which
    /// leaves the size as it was and is not saved.
    /// </summary>
    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        if (WindowState != FormWindowState.Normal) return;
        var size = ClientSize;
        if (size.Width == _cfg.Window.Width && size.Height == _cfg.Window.Height) return;
        _cfg.Window.Width = size.Width;
        _cfg.Window.Height = size.Height;
        try { _saveConfig(); }
        catch (Exception ex) { AppLog.Error("window: size not saved", ex); }
    }
}
