using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using quarerix.UserConfig;

/// <summary>
/// The Trae editor window that shows the project's workspace: finds it by title (and process), reads
/// and applies its geometry (TraeProjectWindowState) and pins it on top. The window last found is
/// kept, so TryGetWindowState and ApplyWindowState act on it. Uses user32 only; on a system without
/// it the lookups end in their failure result.
/// </summary>
internal static class WindowInterop
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOPMOST = 0x00000008;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const int SW_RESTORE = 9;

    private static readonly IntPtr TopmostHandle = new IntPtr(-1);
    private static readonly IntPtr NotTopmostHandle = new IntPtr(-2);

    private static IntPtr currentWindow = IntPtr.Zero;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowPlacement
    {
        public int Length;
        public int Flags;
        public int ShowCmd;
        public NativePoint MinPosition;
        public NativePoint MaxPosition;
        public NativeRect NormalPosition;
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetWindowPlacement(IntPtr hWnd, ref WindowPlacement placement);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPlacement(IntPtr hWnd, ref WindowPlacement placement);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// The window exists and its title names the editor and, when fileName is given, the project
    /// (its name without extension, ignoring case).
    /// </summary>
    internal static bool MatchesWindowTitle(IntPtr window, string fileName)
    {
        if (window == IntPtr.Zero || !IsWindow(window))
        {
            return false;
        }
        return TitleMatches(ReadTitle(window), fileName);
    }

    /// <summary>
    /// Reads the window's geometry, show state and topmost flag; the window becomes the current one.
    /// </summary>
    internal static bool ReadWindowState(IntPtr window, out TraeProjectWindowState state, out string error)
    {
        state = null;
        error = null;
        if (window == IntPtr.Zero || !IsWindow(window))
        {
            error = "window not found";
            return false;
        }
        WindowPlacement placement = new WindowPlacement();
        placement.Length = Marshal.SizeOf(typeof(WindowPlacement));
        if (!GetWindowPlacement(window, ref placement))
        {
            error = "window placement not readable";
            return false;
        }
        state = new TraeProjectWindowState
        {
            Left = placement.NormalPosition.Left,
            Top = placement.NormalPosition.Top,
            Right = placement.NormalPosition.Right,
            Bottom = placement.NormalPosition.Bottom,
            ShowCmd = placement.ShowCmd,
            TopMost = (GetWindowLong(window, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0
        };
        currentWindow = window;
        return true;
    }

    /// <summary>
    /// Finds the editor window showing the project (of the given process, or of any editor process
    /// when processId is 0) and reads its state.
    /// </summary>
    internal static bool TryGetWindowStateByTitle(string fileName, int processId, out TraeProjectWindowState state, out string error)
    {
        state = null;
        IntPtr window = FindWindow(fileName, processId);
        if (window == IntPtr.Zero)
        {
            error = "window not found";
            return false;
        }
        return ReadWindowState(window, out state, out error);
    }

    /// <summary>
    /// Reads the state of the window found last.
    /// </summary>
    internal static bool TryGetWindowState(out TraeProjectWindowState state, out string error)
    {
        return ReadWindowState(currentWindow, out state, out error);
    }

    /// <summary>
    /// Gives the window found last the saved geometry, show state and topmost flag.
    /// </summary>
    internal static bool ApplyWindowState(TraeProjectWindowState state, out string error)
    {
        error = null;
        IntPtr window = currentWindow;
        if (state == null || window == IntPtr.Zero || !IsWindow(window))
        {
            error = "window not found";
            return false;
        }
        WindowPlacement placement = new WindowPlacement();
        placement.Length = Marshal.SizeOf(typeof(WindowPlacement));
        GetWindowPlacement(window, ref placement);
        placement.ShowCmd = state.ShowCmd;
        placement.NormalPosition = new NativeRect { Left = state.Left, Top = state.Top, Right = state.Right, Bottom = state.Bottom };
        if (!SetWindowPlacement(window, ref placement))
        {
            error = "window placement not applied";
            return false;
        }
        SetWindowPos(window, state.TopMost ? TopmostHandle : NotTopmostHandle, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        return true;
    }

    /// <summary>
    /// Pins (topmost, restored and brought to the front) or unpins the editor window of the project.
    /// The result holds success and, on success, the window handle, the new topmost flag and the
    /// title; on failure a message.
    /// </summary>
    internal static Dictionary<string, object> ActivateWindow(bool pin, string fileName, int processId)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        IntPtr window = FindWindow(fileName, processId);
        if (window == IntPtr.Zero)
        {
            result[Strings.dkd(-281345495)] = false;
            result[Strings.dkd(-281342616)] = "window not found";
            return result;
        }
        currentWindow = window;
        bool changed = SetWindowPos(window, pin ? TopmostHandle : NotTopmostHandle, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        if (!changed)
        {
            result[Strings.dkd(-281345495)] = false;
            result[Strings.dkd(-281342616)] = "SetWindowPos failed: " + Marshal.GetLastWin32Error();
            return result;
        }
        if (pin)
        {
            ShowWindow(window, SW_RESTORE);
            SetForegroundWindow(window);
        }
        result[Strings.dkd(-281345495)] = true;
        result[Strings.dkd(-281297179)] = window.ToInt64();
        result[Strings.dkd(-281297176)] = pin;
        result[Strings.dkd(-281297190)] = ReadTitle(window);
        return result;
    }

    private static IntPtr FindWindow(string fileName, int processId)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return IntPtr.Zero;
        }
        IntPtr found = IntPtr.Zero;
        EnumWindows((window, unused) =>
        {
            if (!IsWindowVisible(window) || !TitleMatches(ReadTitle(window), fileName))
            {
                return true;
            }
            uint owner;
            GetWindowThreadProcessId(window, out owner);
            if (processId > 0 ? owner == (uint)processId : IsEditorProcess((int)owner))
            {
                found = window;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    private static bool TitleMatches(string title, string fileName)
    {
        if (string.IsNullOrEmpty(title) || title.IndexOf("Trae", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return true;
        }
        string name = Path.GetFileNameWithoutExtension(fileName);
        return title.IndexOf(string.IsNullOrEmpty(name) ? fileName : name, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsEditorProcess(int processId)
    {
        try
        {
            using (Process process = Process.GetProcessById(processId))
            {
                return process.ProcessName.IndexOf("trae", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static string ReadTitle(IntPtr window)
    {
        StringBuilder title = new StringBuilder(512);
        GetWindowText(window, title, title.Capacity);
        return title.ToString();
    }
}
