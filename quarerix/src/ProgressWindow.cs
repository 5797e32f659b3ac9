/*
 * Shows a small always-on-top progress dialog on its own background STA thread while the caller
 * keeps working. Show starts that thread and returns the instance at once. The caller then feeds
 * text and a percent through UpdateStatus and ends the dialog with MarkClosed. Those three fields
 * are the only state the threads share, and they are written and read through Volatile and
 * Interlocked. A 200 ms timer on the dialog thread polls them and eases the bar toward the
 * reported value.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal sealed class ProgressWindow
{
    private int _complete;
    private string _text = "";
    private int _progress = 5;

    public ProgressWindow() { }

    internal static ProgressWindow Show()
    {
        var tray = new ProgressWindow();
        // Marked as background so the dialog thread never keeps the process alive; WinForms needs
        // the STA apartment to be set before Start.
        var thread = new Thread(tray.Run) { IsBackground = true, Name = "" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tray;
    }

    internal void UpdateStatus(string text, int progress)
    {
        Volatile.Write(ref _text, text);
        Volatile.Write(ref _progress, progress);
    }

    internal void MarkClosed() => Interlocked.Exchange(ref _complete, 1);

    private void Run()
    {
        try
        {
            using (var form = new Form
            {
                Text = "",
                ClientSize = new Size(410, 150),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                ControlBox = false,
                TopMost = true,
                Font = new Font("", 9),
                BackColor = Color.White
            })
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                var label = new Label { Left = 20, Top = 20, Width = 370, Height = 30 };
                var progress = new ProgressBar { Left = 20, Top = 60, Width = 370, Height = 20 };
                var hint = new Label { Left = 20, Top = 94, Width = 370, Height = 44, ForeColor = Color.DimGray, Text = "" };
                form.Controls.AddRange(new Control[] { label, progress, hint });

                // The icon comes from an embedded resource, and a missing resource leaves the
                // form's default icon.
                using (var stream = typeof(quarerix.Connect).Assembly.GetManifestResourceStream("quarerix.g.ico"))
                    if (stream != null) form.Icon = new Icon(stream);

                var displayed = 5;
                var target = 0;
                timer.Tick += delegate
                {
                    // Completion closes the window at once, which ends this thread's message loop
                    // (Application.ExitThread would, on Mono, end the host's main loop instead).
                    if (Interlocked.CompareExchange(ref _complete, 0, 0) == 1) { target = 100; displayed = 100; timer.Stop(); form.Close(); return; }
                    int next = Volatile.Read(ref _progress);
                    // The target only ever rises and is capped at 98, so the bar never moves back
                    // and reaches 100 only on completion.
                    if (next > target) target = Math.Min(next, 98);
                    // Each tick closes about a third of the remaining gap, and at least 1: heading
                    // from 5 toward 50, the bar shows 5, 20, 30, 37 and so on.
                    if (displayed < target) displayed = Math.Min(100, displayed + (displayed < 98 ? (target - displayed + 2) / 3 : 1));
                    label.Text = Volatile.Read(ref _text);
                    progress.Value = displayed;
                };
                label.Text = Volatile.Read(ref _text);
                timer.Start();
                Application.Run(form);
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("" + ex.Message);
        }
    }
}
