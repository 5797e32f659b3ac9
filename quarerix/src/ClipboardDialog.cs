/*
 * Shows a given text in a fixed-size, read-only dialog with a button that puts the text on the
 * clipboard and an OK button that closes the dialog. The constructor builds the whole layout and
 * wires the copy button. CopyButton_Click copies the text, swaps the copy button's caption, and
 * uses a one-shot timer to restore the caption about 1.5 seconds later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class ClipboardDialog : Form
{
    private TextBox contentTextBox;

    private Button copyButton;

    private Button okButton;

    private Label hintLabel;

    public ClipboardDialog(string content)
    {
        AutoScaleDimensions = new SizeF(96f, 96f);
        // With Dpi scaling and a 96-dpi base, the 560x380 size and the fixed control sizes grow on
        // higher-DPI displays instead of staying at raw pixel values.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Strings.dkd(-281361868);
        Size = new Size(560, 380);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        hintLabel = new Label
        {
            Text = Strings.dkd(-281361879),
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(8, 8, 8, 0),
            Font = new Font(Strings.dkd(-281308805), 9f)
        };
        // Word wrap is off and both scroll bars are enabled, so long lines keep their original
        // breaks and are reached by scrolling sideways.
        contentTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Text = content,
            Font = new Font(Strings.dkd(-281358998), 10f),
            BackColor = Color.FromArgb(250, 250, 250),
            Dock = DockStyle.Fill
        };
        Panel panel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            Padding = new Padding(8, 6, 8, 6)
        };
        copyButton = new Button
        {
            Text = Strings.dkd(-281361831),
            Width = 120,
            Height = 30,
            Dock = DockStyle.Left
        };
        copyButton.Click += new System.EventHandler(CopyButton_Click);
        // Setting DialogResult to OK lets this button close the form when it is shown with
        // ShowDialog, without a click handler.
        okButton = new Button
        {
            Text = Strings.dkd(-281336379),
            Width = 80,
            Height = 30,
            Dock = DockStyle.Right,
            DialogResult = DialogResult.OK
        };
        panel.Controls.Add(copyButton);
        panel.Controls.Add(okButton);
        // The fill text box is added before the docked panel and label. WinForms lays out docked
        // controls from the last added to the first, so the text box gets only the space the
        // bottom panel and top label leave.
        Controls.Add(contentTextBox);
        Controls.Add(panel);
        Controls.Add(hintLabel);
        // Pressing Enter in the dialog clicks OK.
        AcceptButton = okButton;
    }

    private void CopyButton_Click(object sender, System.EventArgs e)
    {
        System.Windows.Forms.Clipboard.SetText(contentTextBox.Text);
        copyButton.Text = Strings.dkd(-281359011);
        // This is the Windows Forms timer, so Tick runs on the UI thread and may change the
        // button. Stopping it in its first tick makes it fire only once. A new timer is made on
        // each click.
        Timer timer = new Timer
        {
            Interval = 1500
        };
        timer.Tick += delegate
        {
            copyButton.Text = Strings.dkd(-281361831);
            timer.Stop();
        };
        timer.Start();
    }
}
