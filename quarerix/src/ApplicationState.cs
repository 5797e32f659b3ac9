using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Health of the host application's windows, read from user32: whether a window still exists, is
/// shown and answers messages. The watchdog (Connect), ComponentExporter and StaleInstanceGuard ask
/// it. On a system without user32 each check throws; the callers' own handling decides.
/// </summary>
internal static class ApplicationState
{
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsHungAppWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// The host of this process is active: its main window exists and answers.
    /// </summary>
    internal static bool IsInstanceActive()
    {
        using (Process current = Process.GetCurrentProcess())
        {
            return IsWindowResponsive(current.MainWindowHandle);
        }
    }

    /// <summary>
    /// The process is an active instance: it runs and its main window exists and answers.
    /// </summary>
    internal static bool IsInstanceActive(int processId)
    {
        try
        {
            using (Process process = Process.GetProcessById(processId))
            {
                return !process.HasExited && IsWindowResponsive(process.MainWindowHandle);
            }
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The window answers and belongs to the process (0 = any process).
    /// </summary>
    internal static bool IsInstanceActive(IntPtr window, int processId)
    {
        if (!IsWindowResponsive(window))
        {
            return false;
        }
        uint owner;
        GetWindowThreadProcessId(window, out owner);
        return processId == 0 || owner == (uint)processId;
    }

    /// <summary>
    /// Any shown window of this process answers (a host whose main window is not yet known).
    /// </summary>
    internal static bool IsOwnWindowShownAndResponsive()
    {
        using (Process current = Process.GetCurrentProcess())
        {
            IntPtr window = current.MainWindowHandle;
            return window != IntPtr.Zero && IsWindowVisible(window) && !IsHungAppWindow(window);
        }
    }

    /// <summary>
    /// The handle names an existing window.
    /// </summary>
    internal static bool WindowExists(IntPtr window)
    {
        return window != IntPtr.Zero && IsWindow(window);
    }

    /// <summary>
    /// The window exists and is shown.
    /// </summary>
    internal static bool IsWindowShown(IntPtr window)
    {
        return WindowExists(window) && IsWindowVisible(window);
    }

    /// <summary>
    /// The window exists and answers messages (not hung).
    /// </summary>
    internal static bool IsWindowResponsive(IntPtr window)
    {
        return WindowExists(window) && !IsHungAppWindow(window);
    }
}
