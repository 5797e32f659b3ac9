using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Progress window shown on the caller's UI thread during the start-AI and export jobs (the
/// ProgressWindow beside it runs on its own thread for the form export). It shows the file being
/// worked on, a status line and a bar; the caller pumps messages (Application.DoEvents) between
/// steps. A call from another thread is passed to the form's thread.
/// </summary>
internal sealed class ProgressForm : Form
{
    private readonly Label fileLabel;
    private readonly Label statusLabel;
    private readonly ProgressBar progressBar;

    public ProgressForm()
    {
        Text = "VBA编辑器助手";
        ClientSize = new Size(410, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        fileLabel = new Label { Left = 20, Top = 16, Width = 370, Height = 24, AutoEllipsis = true };
        statusLabel = new Label { Left = 20, Top = 46, Width = 370, Height = 30, AutoEllipsis = true };
        progressBar = new ProgressBar { Left = 20, Top = 86, Width = 370, Height = 20 };
        Controls.AddRange(new Control[] { fileLabel, statusLabel, progressBar });
        using (var stream = typeof(ProgressForm).Assembly.GetManifestResourceStream("quarerix.g.ico"))
            if (stream != null) Icon = new Icon(stream);
    }

    public void SetFileName(string fileName)
    {
        RunOnFormThread(() => fileLabel.Text = fileName ?? string.Empty);
    }

    /// <summary>
    /// The percentage is clamped to 0..100; the form is repainted at once, since the caller's
    /// work keeps the message loop busy.
    /// </summary>
    public void ShowProgress(string message, int percent)
    {
        RunOnFormThread(() =>
        {
            statusLabel.Text = message ?? string.Empty;
            progressBar.Value = Math.Max(0, Math.Min(100, percent));
            Refresh();
        });
    }

    private void RunOnFormThread(Action action)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            Invoke(action);
        }
        else
        {
            action();
        }
    }
}
