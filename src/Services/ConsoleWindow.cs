using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace SystemMonitor.Services;

/// <summary>
/// Управление окном журнала (консолью), когда программа работает в трее.
/// Консоль создаётся лениво — при первом открытии окна журнала; потоки
/// вывода перепривязываются к новому окну.
/// Кнопка «закрыть» окна отключается, чтобы её нажатие не убило
/// сервер — окно прячется, а закрытие программы идёт через меню трея.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ConsoleWindow
{
    // ATTACH_PARENT_PROCESS, то есть (DWORD)-1.
    private const uint AttachParentProcess = 0xFFFFFFFF;
    /// <summary>
    /// Values for ShowWindow and the system-menu command, passed to user32 as they are.
    /// </summary>
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    private const uint SC_CLOSE = 0xF060;
    private const uint MF_BYCOMMAND = 0;

    /// <summary>
    /// True whenever the process has a console window, whether it was attached from a terminal or
    /// allocated here.
    /// </summary>
    public static bool Exists => GetConsoleWindow() != IntPtr.Zero;

    /// <summary>
    /// Консоль видна — окно журнала на рабочем столе. В отличие от
    /// IsWindowVisible, видимым считается только то окно, которое мы сами
    /// показали.
    /// </summary>
    public static bool Visible { get; private set; }

    /// <summary>
    /// Подключает процесс к консоли родительского терминала (powershell/cmd),
    /// а если её нет — создаёт свою. Если вывод перенаправлен, консоль не
    /// подключается.
    /// </summary>
    public static void AttachToTerminal()
    {
        lock (Gate)
        {
            if (Exists)
            {
                Visible = true; // консоль уже есть у процесса
                return;
            }
            if (Console.IsOutputRedirected) return; // вывод перенаправлен — окно не нужно
            // The launching terminal's console is tried first, so output goes to that shell. If
            // both calls fail, nothing is rebound and Visible stays false.
            if (!AttachConsole(AttachParentProcess) && !AllocConsole()) return;
            // Console writers created before a console existed keep their old handles. Rebinding
            // points them at the new console.
            Rebind();
            Visible = true;
        }
    }

    public static bool Show()
    {
        lock (Gate)
        {
            if (!Exists)
            {
                // The console is created only on the first Show. The close button is removed and
                // the banner is written once, at creation.
                if (!AllocConsole()) return false;
                Rebind();
                // Closing a console window ends the process that owns it, so the close command is
                // removed from the window's menu.
                DisableCloseButton();
                Console.WriteLine("SystemMonitor — окно журнала. Закрывается через меню трея.");
            }
            var hwnd = GetConsoleWindow();
            if (hwnd == IntPtr.Zero) return false;
            ShowWindow(hwnd, SW_SHOW);
            SetForegroundWindow(hwnd);
            Visible = true;
            return true;
        }
    }

    public static void Hide()
    {
        lock (Gate)
        {
            var hwnd = GetConsoleWindow();
            if (hwnd != IntPtr.Zero) ShowWindow(hwnd, SW_HIDE);
            // Visible is cleared even when there is no window, so the next Toggle calls Show.
            Visible = false;
        }
    }

    /// <summary>
    /// Returns the new visibility: true after a successful Show, false after hiding or when Show
    /// fails.
    /// </summary>
    public static bool Toggle() => Visible ? HideReturningFalse() : Show();

    private static bool HideReturningFalse() { Hide(); return false; }

    private static void Rebind()
    {
        try
        {
            // AutoFlush makes each line appear at once instead of waiting in the writer's buffer.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch (Exception ex) { AppLog.Debug("console rebind failed: " + ex.Message); }
    }

    /// <summary>
    /// A failure is only logged, and the console keeps its close button.
    /// </summary>
    private static void DisableCloseButton()
    {
        try
        {
            var hwnd = GetConsoleWindow();
            if (hwnd == IntPtr.Zero) return;
            var menu = GetSystemMenu(hwnd, false);
            if (menu != IntPtr.Zero) DeleteMenu(menu, SC_CLOSE, MF_BYCOMMAND);
        }
        catch (Exception ex) { AppLog.Debug("cannot disable console close button: " + ex.Message); }
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool revert);
    [DllImport("user32.dll")]
    private static extern bool DeleteMenu(IntPtr hMenu, uint position, uint flags);

    private static readonly object Gate = new();
}
