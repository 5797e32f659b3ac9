using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Asks for one line of text: a prompt, a text box with the starting text selected, OK and Cancel.
/// Enter is OK and Esc is Cancel.
/// </summary>
internal sealed class InputDialog : Form
{
    private readonly Label promptLabel;
    private readonly TextBox inputTextBox;

    public InputDialog()
    {
        Font = SystemFonts.MessageBoxFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 130);
        promptLabel = new Label { AutoSize = true, Location = new Point(12, 14) };
        inputTextBox = new TextBox
        {
            Location = new Point(12, 42),
            Size = new Size(396, 25),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Button okButton = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(232, 86), Size = new Size(84, 30) };
        Button cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(324, 86), Size = new Size(84, 30) };
        Controls.AddRange(new Control[] { promptLabel, inputTextBox, okButton, cancelButton });
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    public void Configure(string title, string prompt, string initialText)
    {
        Text = title;
        promptLabel.Text = prompt;
        inputTextBox.Text = initialText ?? string.Empty;
        inputTextBox.SelectAll();
        ActiveControl = inputTextBox;
    }

    public string GetInputText()
    {
        return inputTextBox.Text;
    }
}
