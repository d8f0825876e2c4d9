using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SystemMonitor.Services;

/// <summary>
/// Off is the first member and is therefore the enum's default value.
/// </summary>
public enum StartMode
{
    Off,
    Agent,
    Gui,
    GuiConsole,
    GuiMinimized,
}

public sealed record AutoStartStatus(
    bool Enabled,
    AutoStartMode Mode,
    string? RegisteredPath,
    string ExePath,
    bool PathMatches);

/// <summary>
/// Start at logon. A Task Scheduler logon task with highest privileges is tried first: it starts
/// without a UAC prompt, but only an elevated process can create it. Otherwise a value under the
/// current user's Run key is written, which may bring a UAC prompt at logon.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutoStart
{
    private const string Name = "SystemMonitor";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly TimeSpan SchtasksTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The task wins over the Run value when both exist, since the task is what Enable prefers.
    /// </summary>
    public static AutoStartStatus Query()
    {
        var exe = Environment.ProcessPath ?? "";
        var mode = AutoStartMode.None;
        var command = TaskCommand();
        if (command is not null) mode = AutoStartMode.Task;
        else if ((command = RunValue()) is not null) mode = AutoStartMode.Registry;
        var registered = command is null ? null : ExeOf(command);
        return new AutoStartStatus(mode != AutoStartMode.None, mode, registered, exe,
            registered is not null && SamePath(registered, exe));
    }

    /// <summary>
    /// Error is null on success, whichever of the two ways worked.
    /// </summary>
    public static (AutoStartStatus Status, string? Error) Enable()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return (Query(), "не удалось определить путь к программе");

        // /IT: the task runs only in the logged-on user's session, where the tray can show.
        var (code, output) = Schtasks("/Create", "/TN", Name, "/TR", $"\"{exe}\"",
            "/SC", "ONLOGON", "/RL", "HIGHEST", "/IT", "/F");
        if (code == 0)
        {
            // A leftover Run value would start a second copy at logon.
            DeleteRunValue();
            return (Query(), null);
        }

        AppLog.Info($"autostart: scheduler task not created ({code}: {output}), using the Run key");
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            key.SetValue(Name, $"\"{exe}\"");
            return (Query(), null);
        }
        catch (Exception ex)
        {
            AppLog.Error("autostart: Run key not written", ex);
            return (Query(), $"задача планировщика не создана ({output}), ключ Run не записан ({ex.Message})");
        }
    }

    /// <summary>
    /// Removes both registrations; a missing one is not an error. Failures are only logged, so
    /// the caller re-reads the state with Query.
    /// </summary>
    public static void Disable()
    {
        if (TaskCommand() is not null)
        {
            var (code, output) = Schtasks("/Delete", "/TN", Name, "/F");
            if (code != 0) AppLog.Warn($"autostart: scheduler task not deleted ({code}: {output})");
        }
        DeleteRunValue();
    }

    /// <summary>
    /// The task's command from its XML definition, or null when there is no such task.
    /// </summary>
    private static string? TaskCommand()
    {
        var (code, output) = Schtasks("/Query", "/TN", Name, "/XML");
        if (code != 0) return null;
        var m = Regex.Match(output, "<Command>(.*?)</Command>", RegexOptions.Singleline);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
    }

    private static string? RunValue()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(Name) as string is { Length: > 0 } v ? v : null;
    }

    private static void DeleteRunValue()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch (Exception ex) { AppLog.Warn("autostart: Run value not deleted: " + ex.Message); }
    }

    /// <summary>
    /// The executable out of a registered command: the quoted part, or everything up to ".exe",
    /// or the whole text. Example: "\"C:\Tools\SystemMonitor.exe\" --tray" gives
    /// C:\Tools\SystemMonitor.exe.
    /// </summary>
    internal static string ExeOf(string command)
    {
        var c = Environment.ExpandEnvironmentVariables(command.Trim());
        if (c.StartsWith('"'))
        {
            var end = c.IndexOf('"', 1);
            return end > 0 ? c[1..end] : c[1..];
        }
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? c[..(exe + 4)] : c;
    }

    private static bool SamePath(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Runs schtasks.exe and returns its exit code with stdout and stderr joined; -1 when it cannot
    /// be started or does not finish within the timeout (it is then killed). Its output is in the
    /// console's OEM code page.
    /// </summary>
    private static (int Code, string Output) Schtasks(params string[] args)
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            var psi = new ProcessStartInfo("schtasks.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = oem,
                StandardErrorEncoding = oem,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return (-1, "schtasks.exe не запустился");
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(SchtasksTimeout))
            {
                try { p.Kill(); } catch { }
                return (-1, "schtasks.exe не ответил вовремя");
            }
            p.WaitForExit(); // lets the output readers finish
            return (p.ExitCode, (stdout.Result + " " + stderr.Result).Trim());
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
