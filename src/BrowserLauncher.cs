/*
 * Asks the Windows shell to open a URL in its default handler, logging the outcome; failures
 * become warnings instead of exceptions.
 */
using System.Diagnostics;
using SystemMonitor.Services;

namespace SystemMonitor;

/// <summary>Opens the dashboard URL in the default browser.</summary>
public static class BrowserLauncher
{
    public static void Open(string url)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            // UseShellExecute lets the shell resolve the URL's registered handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            AppLog.Info($"browser opened: {url}");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"cannot open browser: {ex.Message}");
        }
    }
}
