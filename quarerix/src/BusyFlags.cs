using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Finds the modal prompts (message boxes, VBA error dialogs, InputBoxes) that a host process shows
/// while a macro runs, reads them into an ErrorPromptModel and answers them so the macro goes on.
/// Uses user32 only; on a system without it every scan throws, which the callers catch.
/// </summary>
internal static class BusyFlags
{
    private const uint WM_GETTEXT = 0x000D;
    private const uint WM_GETTEXTLENGTH = 0x000E;
    private const uint BM_CLICK = 0x00F5;

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint message, IntPtr wParam, StringBuilder text);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Set by the macro runner (Connect.RunPopupTestCase) for the whole run, so other watchers know
    /// that prompts are being collected.
    /// </summary>
    internal static volatile bool PopupWatcherRunning;

    /// <summary>
    /// True while the last scan saw a prompt of this process still open.
    /// </summary>
    internal static volatile bool PromptOpen;

    /// <summary>
    /// Whether this process shows a modal prompt now, that is, the host is blocked on it.
    /// </summary>
    internal static bool IsPromptOpen()
    {
        bool open = FindPrompt((uint)Process.GetCurrentProcess().Id) != IntPtr.Zero;
        PromptOpen = open;
        return open;
    }

    /// <summary>
    /// Reads the first open prompt of the process (0 = this process). Unless leaveOpen is set, it is
    /// answered with its first button (OK, or End on a VBA error dialog; OK keeps an InputBox's
    /// default text). Returns null when no prompt is open.
    /// </summary>
    internal static ErrorPromptModel ReadAndAnswerPrompt(uint processId, bool leaveOpen)
    {
        if (processId == 0)
        {
            processId = (uint)Process.GetCurrentProcess().Id;
        }
        IntPtr dialog = FindPrompt(processId);
        if (dialog == IntPtr.Zero)
        {
            PromptOpen = false;
            return null;
        }
        ErrorPromptModel prompt = new ErrorPromptModel();
        prompt.DetectedAt = DateTime.Now;
        prompt.Title = ReadText(dialog);
        List<IntPtr> buttons = new List<IntPtr>();
        StringBuilder message = new StringBuilder();
        EnumChildWindows(dialog, (child, unused) =>
        {
            string className = ReadClassName(child);
            if (string.Equals(className, "Button", StringComparison.OrdinalIgnoreCase) && IsWindowVisible(child))
            {
                buttons.Add(child);
                prompt.AvailableButtons.Add(ReadText(child).Replace("&", string.Empty));
            }
            else if (string.Equals(className, "Edit", StringComparison.OrdinalIgnoreCase))
            {
                prompt.IsInputBox = true;
            }
            else if (string.Equals(className, "Static", StringComparison.OrdinalIgnoreCase))
            {
                string text = ReadText(child);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    if (message.Length > 0)
                    {
                        message.AppendLine();
                    }
                    message.Append(text);
                }
            }
            return true;
        }, IntPtr.Zero);
        prompt.Message = message.ToString();
        if (!leaveOpen && buttons.Count > 0)
        {
            prompt.ClickedButton = prompt.AvailableButtons[0];
            SendMessage(buttons[0], BM_CLICK, IntPtr.Zero, IntPtr.Zero);
        }
        PromptOpen = leaveOpen;
        return prompt;
    }

    /// <summary>
    /// The first visible dialog-class (#32770) top-level window of the process. Where user32 is
    /// missing (Mono on Linux) no prompt window can be open, so none is found.
    /// </summary>
    private static IntPtr FindPrompt(uint processId)
    {
        IntPtr found = IntPtr.Zero;
        try
        {
            EnumWindows(IsPrompt, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
        {
            return IntPtr.Zero;
        }
        return found;

        bool IsPrompt(IntPtr window, IntPtr unused)
        {
            uint owner;
            GetWindowThreadProcessId(window, out owner);
            if (owner == processId && IsWindowVisible(window) && ReadClassName(window) == "#32770")
            {
                found = window;
                return false;
            }
            return true;
        }
    }

    private static string ReadClassName(IntPtr window)
    {
        StringBuilder name = new StringBuilder(256);
        GetClassName(window, name, name.Capacity);
        return name.ToString();
    }

    private static string ReadText(IntPtr window)
    {
        int length = SendMessage(window, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero).ToInt32();
        StringBuilder text = new StringBuilder(length + 1);
        SendMessage(window, WM_GETTEXT, new IntPtr(text.Capacity), text);
        return text.ToString();
    }
}
