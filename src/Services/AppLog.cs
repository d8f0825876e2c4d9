namespace SystemMonitor.Services;

/// <summary>Logging with severity and optional file output. One-per-frame noise goes through Debug and is disabled by default.</summary>
public static class AppLog
{
    /// <summary>
    /// Once app.log exceeds this size it becomes app.old.log, replacing the previous one, so the
    /// two files stay around 8 MB in total.
    /// </summary>
    private const long MaxFileBytes = 4 * 1024 * 1024; // 4 MB per file, no rotation chain needed — two generations is enough

    private static readonly object Gate = new();
    private static string _logDir = "";

    /// <summary>Whether <see cref="Debug"/> messages are written; set by <see cref="Init"/>.</summary>
    public static bool DebugEnabled { get; private set; }

    public static void Init(string logDir, bool debug)
    {
        DebugEnabled = debug;
        try
        {
            Directory.CreateDirectory(logDir);
            // Set only after the directory exists; on failure the temp folder is tried, then
            // console-only.
            _logDir = logDir;
        }
        catch
        {
            // Logging must never take the app down — fall back to a temp dir, then to console-only.
            try
            {
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "system-monitor-logs"));
                _logDir = Path.Combine(Path.GetTempPath(), "system-monitor-logs");
            }
            catch { _logDir = ""; }
        }
    }

    public static void Debug(string msg)
    {
        if (DebugEnabled) Write("DBG", ConsoleColor.DarkGray, msg, null);
    }

    public static void Info(string msg) => Write("INF", ConsoleColor.Gray, msg, null);
    public static void Warn(string msg) => Write("WRN", ConsoleColor.Yellow, msg, null);
    public static void Error(string msg, Exception? ex = null) => Write("ERR", ConsoleColor.Red, msg, ex);

    private static void Write(string lvl, ConsoleColor color, string msg, Exception? ex)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{lvl}] {msg}";
        if (ex != null) line += Environment.NewLine + ex.ToString();

        // The lock keeps the colour change together with its line and serialises rotation across
        // threads.
        lock (Gate)
        {
            try
            {
                var prev = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine(line);
                Console.ForegroundColor = prev;
            }
            catch { /* no console attached */ }

            // An empty directory means console-only output.
            if (_logDir.Length == 0) return;
            try
            {
                string path = Path.Combine(_logDir, "app.log");
                if (File.Exists(path))
                {
                    var fi = new FileInfo(path);
                    // The size is checked before appending, so the file can exceed the cap by one
                    // line.
                    if (fi.Length > MaxFileBytes)
                    {
                        string old = Path.Combine(_logDir, "app.old.log");
                        // The old file is deleted first because File.Move without overwrite throws
                        // when the target exists.
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // Log-file write errors are silently ignored
            }
        }
    }
}
