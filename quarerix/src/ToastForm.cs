/*
 * Shows a brief notification window that never takes focus, sized to its message and centred over
 * an owner window or, without one, on the cursor's screen. ShowToast closes any toast still open,
 * shows the new one and keeps it in a static slot that is cleared when it closes or fails to show;
 * a timer started in OnShown closes it after three seconds.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class ToastForm : Form
{
    /// <summary>
    /// Close handlers clear this only if it still points at their own form, so a newer toast is not
    /// forgotten.
    /// </summary>
    private static ToastForm currentToast;
    private readonly Timer closeTimer = new Timer { Interval = 3000 };

    private ToastForm(string message, string title, IntPtr owner)
    {
        Text = title;
        Font = SystemFonts.MessageBoxFont;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;

        NativeRect parentWindowBounds;
        int clientWidth;
        Rectangle workingBounds = owner == IntPtr.Zero ? Screen.FromPoint(Cursor.Position).WorkingArea : Screen.FromHandle(owner).WorkingArea;
        // Screen width minus a 32 px margin, kept within 200 to 560; a 1920 px area gives 560, a
        // 180 px area gives 200.
        clientWidth = Math.Min(560, Math.Max(200, workingBounds.Width - 32));
        Size textSize = TextRenderer.MeasureText(message, Font, new Size(clientWidth - 32, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        // Text height plus 58 for padding and the footer, at least 100 and at most the working
        // height minus 64, so a long message stays within the working area.
        ClientSize = new Size(clientWidth, Math.Min(Math.Max(100, textSize.Height + 58), Math.Max(100, workingBounds.Height - 64)));

        Rectangle parentBounds = new Rectangle(workingBounds.Left, workingBounds.Top, workingBounds.Width, workingBounds.Height);
        // If GetWindowRect fails, the toast centres on the working area instead.
        if (owner != IntPtr.Zero && GetWindowRect(owner, out parentWindowBounds))
        {
            parentBounds = Rectangle.FromLTRB(parentWindowBounds.Left, parentWindowBounds.Top, parentWindowBounds.Right, parentWindowBounds.Bottom);
        }

        // Centres over parentBounds, then clamps each coordinate so the window stays inside the
        // working area even when the owner is partly off screen.
        Location = new Point(
            Math.Max(workingBounds.Left, Math.Min(workingBounds.Right - Width, parentBounds.Left + ((parentBounds.Width - Width) / 2))),
            Math.Max(workingBounds.Top, Math.Min(workingBounds.Bottom - Height, parentBounds.Top + ((parentBounds.Height - Height) / 2))));

        Controls.Add(new Label
        {
            Text = message,
            UseMnemonic = false,
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 14, 16, 8)
        });
        Controls.Add(new Label
        {
            Text = Strings.dkd(-281355782),
            UseMnemonic = false,
            Dock = DockStyle.Bottom,
            Height = 28,
            Padding = new Padding(16, 0, 16, 0),
            ForeColor = SystemColors.GrayText
        });

        closeTimer.Tick += OnTick;
    }

    internal static ToastForm ShowToast(string message, string title, IntPtr owner)
    {
        currentToast?.Close();
        // A stale or zero handle falls back to unowned placement.
        if (!IsWindow(owner))
        {
            owner = IntPtr.Zero;
        }

        ToastForm widget = new ToastForm(message, title, owner);
        currentToast = widget;
        widget.FormClosed += delegate {
            widget.Dispose();
            if (ReferenceEquals(currentToast, widget))
            {
                currentToast = null;
            }
        };
        try
        {
            if (owner == IntPtr.Zero)
            {
                widget.Show();
            }
            else
            {
                widget.Show(new WindowHandleWrapper(owner));
            }
        }
        catch
        {
            // A failed Show must not leave a disposed form as the current toast.
            widget.Dispose();
            if (ReferenceEquals(currentToast, widget))
            {
                currentToast = null;
            }

            throw;
        }

        return widget;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        closeTimer.Start();
    }

    protected override bool ShowWithoutActivation
    {
        get { return true; }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // 0x08000000 is WS_EX_NOACTIVATE and 0x80 is WS_EX_TOOLWINDOW, keeping the window from
            // taking focus and out of the taskbar and Alt+Tab.
            cp.ExStyle |= 0x08000000 | 0x00000080;
            return cp;
        }
    }

    protected override void WndProc(ref Message m)
    {
        const int WM_MOUSEACTIVATE = 0x0021;
        const int MA_NOACTIVATE = 3;
        // Answering MA_NOACTIVATE leaves focus where it was when the toast is clicked.
        if (m.Msg == WM_MOUSEACTIVATE)
        {
            m.Result = new IntPtr(MA_NOACTIVATE);
            return;
        }

        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            closeTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnTick(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Lets Show take a raw native handle as owner.
    /// </summary>
    private sealed class WindowHandleWrapper : IWin32Window
    {
        private readonly IntPtr handle;

        internal WindowHandleWrapper(IntPtr handle)
        {
            this.handle = handle;
        }

        public IntPtr Handle
        {
            get { return handle; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(IntPtr handle);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
}
