/*
 * A dialog that lists the files in one folder, newest first, keeping only those whose extension is
 * in a configured set. The user can refresh the list, rename, delete, check or uncheck all, or
 * pass one file to a release handler supplied by the caller. Each list item stores its full path
 * in Tag, and every action reads paths from Tag rather than from the displayed name. On load the
 * form creates the folder if it is missing and fills the list; rename and delete refill it
 * afterwards. The status the release handler returns decides whether the form closes or is shown
 * again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal sealed class FileListForm : Form
{
    private readonly string rootFolder;
    private readonly string inputEncFolder;
    private readonly string exportFolder;
    private readonly string plainExtension;
    private readonly HashSet<string> sourceExtensions;
    /// <summary>
    /// Called with the export folder first and the source path second; only the Status of the
    /// result is read.
    /// </summary>
    private readonly System.Func<string, string, (ResultCode Status, bool AlreadyDecrypted)> releaseHandler;

    private System.ComponentModel.IContainer components;
    private TableLayoutPanel layoutPanel;
    private Label titleLabel;
    private Label folderLabel;
    private ListView fileListView;
    private ColumnHeader nameColumn;
    private ColumnHeader sizeColumn;
    private ColumnHeader modifiedColumn;
    private FlowLayoutPanel buttonPanel;
    private Button refreshButton;
    private Button releaseButton;
    private Button renameButton;
    private Button deleteButton;
    private Button toggleAllButton;
    private Button closeButton;

    public FileListForm(string rootFolder, string inputEncFolder, string exportFolderShown, string plainExtension, IEnumerable<string> sourceExtensions, Func<string, string, (ResultCode Status, bool AlreadyDecrypted)> releaseHandler)
    {
        this.rootFolder = rootFolder ?? string.Empty;
        this.inputEncFolder = inputEncFolder ?? string.Empty;
        // The value is trimmed, so a string of only spaces becomes empty, and release is then
        // refused.
        exportFolder = exportFolderShown?.Trim() ?? string.Empty;
        this.plainExtension = string.IsNullOrWhiteSpace(plainExtension) ? Strings.dkd(-281401647) : plainExtension.Trim();
        // Blank entries are dropped and the rest normalized before storing, with case-insensitive
        // comparison. An empty set means every non-blank extension is allowed.
        this.sourceExtensions = new HashSet<string>((sourceExtensions ?? Array.Empty<string>()).Where(e => !string.IsNullOrWhiteSpace(e)).Select(NormalizeExtension), StringComparer.OrdinalIgnoreCase);
        // A null handler fails here, at construction, rather than on the first release click.
        this.releaseHandler = releaseHandler ?? throw new ArgumentNullException(Strings.dkd(-281356925));
        InitializeComponent();
        // Replaces the title set in InitializeComponent with the same suffix, now prefixed by the
        // plain extension.
        Text = this.plainExtension + Strings.dkd(-281281033);
    }

    private void OnFormLoad(object sender, EventArgs e)
    {
        // With no root folder, the label shows a placeholder and RefreshList leaves the list
        // empty.
        if (string.IsNullOrEmpty(rootFolder))
        {
            folderLabel.Text = Strings.dkd(-281356938);
        }
        else
        {
            folderLabel.Text = rootFolder;
            // A failure to create the folder is swallowed; RefreshList then finds no folder and
            // shows nothing.
            try
            {
                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);
                }
            }
            catch
            {
            }
        }
        RefreshList();
    }

    private void OnRefreshClick(object sender, EventArgs e)
    {
        RefreshList();
    }

    private void OnCloseClick(object sender, EventArgs e)
    {
        Close();
    }

    private void OnReleaseClick(object sender, EventArgs e)
    {
        // Release needs a destination, so an empty export folder stops here before the selection
        // is looked at.
        if (string.IsNullOrEmpty(exportFolder))
        {
            MessageBox.Show(Strings.dkd(-281356953), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string sourcePath;
        string selectionError;
        if (!TryGetReleaseSource(out sourcePath, out selectionError))
        {
            MessageBox.Show(selectionError, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The list can be stale, so the file is checked again in case it was removed after the
        // last refresh.
        if (!File.Exists(sourcePath))
        {
            MessageBox.Show(Strings.dkd(-281356978), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Paths are resolved to full form before the check, so a path that points outside the root
        // folder is refused.
        if (!IsUnderFolder(sourcePath, rootFolder))
        {
            MessageBox.Show(Strings.dkd(-281357009), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult confirm = MessageBox.Show(
            Strings.dkd(-281357070) + plainExtension + Strings.dkd(-281288404) + exportFolder + Strings.dkd(-281357099) + sourcePath + Strings.dkd(-281288452),
            Strings.dkd(-281357108),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // The form stays hidden while the handler runs and is shown again only when the status is
        // not Success.
        Hide();
        (ResultCode Status, bool AlreadyDecrypted) releaseResult = releaseHandler(exportFolder, sourcePath);
        ResultCode status = releaseResult.Status;

        if (status == ResultCode.Success)
        {
            Close();
        }
        else if (status == ResultCode.DisabledByUser)
        {
            MessageBox.Show(Strings.dkd(-281288555) + plainExtension + Strings.dkd(-281288582), Strings.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Show();
        }
        else
        {
            MessageBox.Show(Strings.dkd(-281288595), Strings.dkd(-281298027), MessageBoxButtons.OK, MessageBoxIcon.Error);
            Show();
        }
    }

    /// <summary>
    /// Exactly one checked item wins. Two or more checked items are an error even when an item has
    /// focus. With none checked, the focused item's Tag is used, so focusing the second of three
    /// unchecked rows returns that row's path.
    /// </summary>
    private bool TryGetReleaseSource(out string sourcePath, out string error)
    {
        sourcePath = null;
        error = null;

        List<string> checkedPaths = GetCheckedFilePaths();
        if (checkedPaths.Count == 1)
        {
            sourcePath = checkedPaths[0];
            return true;
        }

        if (checkedPaths.Count > 1)
        {
            error = Strings.dkd(-281357143);
            return false;
        }

        if (fileListView.FocusedItem != null)
        {
            string focused = fileListView.FocusedItem.Tag as string;
            if (!string.IsNullOrEmpty(focused))
            {
                sourcePath = focused;
                return true;
            }
        }

        error = Strings.dkd(-281357188);
        return false;
    }

    private void OnRenameClick(object sender, EventArgs e)
    {
        List<string> checkedPaths = GetCheckedFilePaths();
        if (checkedPaths.Count == 0)
        {
            MessageBox.Show(Strings.dkd(-281357277), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (checkedPaths.Count > 1)
        {
            MessageBox.Show(Strings.dkd(-281356294), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string sourcePath = checkedPaths[0];
        string oldName = Path.GetFileName(sourcePath);

        using (InputDialog rename = new InputDialog())
        {
            rename.Configure(Strings.dkd(-281356337), Strings.dkd(-281356356), oldName);
            if (rename.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // GetFileName drops any folder part of the input, so the file cannot be renamed into a
            // subfolder.
            string newName = Path.GetFileName(rename.GetInputText().Trim());
            if (string.IsNullOrEmpty(newName))
            {
                MessageBox.Show(Strings.dkd(-281356403), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A name that differs only in case counts as unchanged, and no move is attempted.
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // RefreshList applies the same extension filter, so a renamed file with a disallowed
            // extension would drop out of the list.
            if (!IsAllowedExtension(Path.GetExtension(newName)))
            {
                MessageBox.Show(Strings.dkd(-281356424), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The destination is always built inside the root folder.
            string destPath = Path.Combine(rootFolder, newName);
            if (!IsUnderFolder(destPath, rootFolder))
            {
                MessageBox.Show(Strings.dkd(-281356479), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // An existing target is refused rather than overwritten.
            if (File.Exists(destPath))
            {
                MessageBox.Show(Strings.dkd(-281356486), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                File.Move(sourcePath, destPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Strings.dkd(-281356523) + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        RefreshList();
    }

    private void OnDeleteClick(object sender, EventArgs e)
    {
        List<string> checkedPaths = GetCheckedFilePaths();
        if (checkedPaths.Count == 0)
        {
            MessageBox.Show(Strings.dkd(-281356544), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DialogResult confirm = MessageBox.Show(
            string.Format(Strings.dkd(-281356571), checkedPaths.Count),
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // Each path is tried on its own, so one failure does not stop the rest; files that are
        // already gone are skipped without error.
        List<string> fails = new List<string>();
        foreach (string path in checkedPaths)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                fails.Add(Path.GetFileName(path) + Strings.dkd(-281329765) + ex.Message);
            }
        }

        if (fails.Count > 0)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(Strings.dkd(-281356636));
            sb.AppendLine();
            // At most eight failures are listed, plus one extra line when there are more; 11
            // failures show 8 entries and that line.
            foreach (string f in fails.Take(8))
            {
                sb.AppendLine(f);
            }
            if (fails.Count > 8)
            {
                sb.AppendLine(Strings.dkd(-281319402));
            }
            MessageBox.Show(sb.ToString(), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        RefreshList();
    }

    private void OnToggleAllClick(object sender, EventArgs e)
    {
        if (fileListView.Items.Count == 0)
        {
            return;
        }
        // If every item is checked, all become unchecked; otherwise all become checked, including
        // when only some were.
        bool all = fileListView.Items.Cast<ListViewItem>().All(i => i.Checked);
        foreach (ListViewItem item in fileListView.Items)
        {
            item.Checked = !all;
        }
    }

    /// <summary>
    /// Checked items whose Tag holds no path are skipped, so the count can be lower than the number
    /// of checked rows.
    /// </summary>
    private List<string> GetCheckedFilePaths()
    {
        List<string> list = new List<string>();
        foreach (ListViewItem item in fileListView.Items)
        {
            if (!item.Checked)
            {
                continue;
            }
            string path = item.Tag as string;
            if (!string.IsNullOrEmpty(path))
            {
                list.Add(path);
            }
        }
        return list;
    }

    private void RefreshList()
    {
        // Clearing first means a missing folder or a listing failure leaves the list empty instead
        // of showing stale rows.
        fileListView.Items.Clear();
        if (string.IsNullOrEmpty(rootFolder) || !Directory.Exists(rootFolder))
        {
            return;
        }

        string[] paths;
        try
        {
            paths = Directory.GetFiles(rootFolder);
        }
        catch
        {
            return;
        }

        List<(string Path, string Name, long Size, DateTime Modified)> entries = new List<(string Path, string Name, long Size, DateTime Modified)>();
        foreach (string p in paths)
        {
            // A file with no extension is never listed, even when the extension set is empty.
            if (!IsAllowedExtension(Path.GetExtension(p)))
            {
                continue;
            }
            // A file that cannot be read between the listing and FileInfo is skipped.
            try
            {
                FileInfo fi = new FileInfo(p);
                entries.Add((p, Path.GetFileName(p), fi.Length, fi.LastWriteTime));
            }
            catch
            {
            }
        }

        // Sorting by last write time, descending, puts the most recently changed files first.
        foreach ((string filePath, string name, long size, DateTime modified) in entries.OrderByDescending(e => e.Modified))
        {
            ListViewItem item = new ListViewItem(name);
            item.SubItems.Add(FormatSize(size));
            item.SubItems.Add(modified.ToString(Strings.dkd(-281305730)));
            item.Tag = filePath;
            fileListView.Items.Add(item);
        }
    }

    /// <summary>
    /// Values below 1024 use the byte format, values below 1024 KB use kilobytes, and anything
    /// larger uses megabytes. For example, 5,000 bytes gives k = 4.88 and takes the middle format.
    /// </summary>
    private static string FormatSize(long b)
    {
        if (b < 1024)
        {
            return string.Format(Strings.dkd(-281356655), b);
        }
        double k = b / 1024.0;
        if (k < 1024)
        {
            return string.Format(Strings.dkd(-281356667), k);
        }
        double m = k / 1024.0;
        return string.Format(Strings.dkd(-281356685), m);
    }

    /// <summary>
    /// When the set is empty, any non-blank extension passes. Otherwise the extension is normalized
    /// the same way as the stored set before the lookup.
    /// </summary>
    private bool IsAllowedExtension(string ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
        {
            return false;
        }
        if (sourceExtensions.Count == 0)
        {
            return true;
        }
        return sourceExtensions.Contains(NormalizeExtension(ext));
    }

    /// <summary>
    /// Trims the value, lowercases it and adds the prefix string when it is missing, so the same
    /// extension written with or without that prefix compares equal.
    /// </summary>
    private static string NormalizeExtension(string e)
    {
        if (string.IsNullOrWhiteSpace(e))
        {
            return string.Empty;
        }
        e = e.Trim();
        if (!e.StartsWith(Strings.dkd(-281341237), StringComparison.Ordinal))
        {
            return Strings.dkd(-281341237) + e.ToLowerInvariant();
        }
        return e.ToLowerInvariant();
    }

    /// <summary>
    /// Both paths are made absolute, and the folder gets a trailing separator before the prefix
    /// test. This stops a sibling folder whose name merely starts with the root's name from
    /// matching. The test ignores case, and any path error returns false.
    /// </summary>
    private static bool IsUnderFolder(string path, string folder)
    {
        try
        {
            string full = Path.GetFullPath(path);
            string dir = Path.GetFullPath(folder);
            if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                dir = dir + Path.DirectorySeparatorChar;
            }
            return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a four-row layout: the title, a folder label fixed at 22 pixels, the checkbox list
    /// taking the rest of the height, and the button row. Each button's Click is wired to its
    /// handler, and Load to OnFormLoad.
    /// </summary>
    private void InitializeComponent()
    {
        layoutPanel = new TableLayoutPanel();
        titleLabel = new Label();
        folderLabel = new Label();
        fileListView = new ListView();
        nameColumn = new ColumnHeader();
        sizeColumn = new ColumnHeader();
        modifiedColumn = new ColumnHeader();
        buttonPanel = new FlowLayoutPanel();
        refreshButton = new Button();
        releaseButton = new Button();
        renameButton = new Button();
        deleteButton = new Button();
        toggleAllButton = new Button();
        closeButton = new Button();
        layoutPanel.SuspendLayout();
        buttonPanel.SuspendLayout();
        SuspendLayout();
        
        layoutPanel.ColumnCount = 1;
        layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layoutPanel.Controls.Add(titleLabel, 0, 0);
        layoutPanel.Controls.Add(folderLabel, 0, 1);
        layoutPanel.Controls.Add(fileListView, 0, 2);
        layoutPanel.Controls.Add(buttonPanel, 0, 3);
        layoutPanel.Dock = DockStyle.Fill;
        layoutPanel.Location = new Point(0, 0);
        layoutPanel.Margin = new Padding(0);
        layoutPanel.Name = Strings.dkd(-281356703);
        layoutPanel.Padding = new Padding(10, 8, 10, 8);
        layoutPanel.RowCount = 4;
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layoutPanel.Size = new Size(684, 431);
        layoutPanel.TabIndex = 0;
        
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(13, 8);
        titleLabel.Name = Strings.dkd(-281356709);
        titleLabel.Size = new Size(68, 14);
        titleLabel.TabIndex = 0;
        titleLabel.Text = Strings.dkd(-281356747);
        
        folderLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        folderLabel.AutoEllipsis = true;
        folderLabel.Location = new Point(13, 30);
        folderLabel.Name = Strings.dkd(-281356766);
        folderLabel.Size = new Size(658, 18);
        folderLabel.TabIndex = 1;
        folderLabel.Text = Strings.dkd(-281344324);
        
        fileListView.CheckBoxes = true;
        fileListView.Columns.AddRange(new ColumnHeader[] { nameColumn, sizeColumn, modifiedColumn });
        fileListView.Dock = DockStyle.Fill;
        fileListView.FullRowSelect = true;
        fileListView.GridLines = true;
        fileListView.HideSelection = false;
        fileListView.Location = new Point(13, 54);
        fileListView.Margin = new Padding(3, 2, 3, 2);
        fileListView.Name = Strings.dkd(-281356781);
        fileListView.Size = new Size(658, 330);
        fileListView.TabIndex = 2;
        fileListView.UseCompatibleStateImageBehavior = false;
        fileListView.View = View.Details;
        
        nameColumn.Text = Strings.dkd(-281356789);
        nameColumn.Width = 360;
        sizeColumn.Text = Strings.dkd(-281357828);
        sizeColumn.Width = 80;
        modifiedColumn.Text = Strings.dkd(-281357853);
        modifiedColumn.Width = 160;
        
        buttonPanel.AutoSize = true;
        buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        buttonPanel.Controls.Add(refreshButton);
        buttonPanel.Controls.Add(releaseButton);
        buttonPanel.Controls.Add(renameButton);
        buttonPanel.Controls.Add(deleteButton);
        buttonPanel.Controls.Add(toggleAllButton);
        buttonPanel.Controls.Add(closeButton);
        buttonPanel.Dock = DockStyle.Fill;
        buttonPanel.Location = new Point(13, 390);
        buttonPanel.Margin = new Padding(3, 5, 3, 0);
        buttonPanel.Name = Strings.dkd(-281357870);
        buttonPanel.Size = new Size(658, 33);
        buttonPanel.TabIndex = 3;
        buttonPanel.WrapContents = false;
        
        refreshButton.AutoSize = true;
        refreshButton.Location = new Point(3, 2);
        refreshButton.Margin = new Padding(3, 2, 3, 2);
        refreshButton.Name = Strings.dkd(-281357888);
        refreshButton.Size = new Size(75, 28);
        refreshButton.TabIndex = 0;
        refreshButton.Text = Strings.dkd(-281357903);
        refreshButton.UseVisualStyleBackColor = true;
        refreshButton.Click += OnRefreshClick;
        
        releaseButton.AutoSize = true;
        releaseButton.Location = new Point(84, 2);
        releaseButton.Margin = new Padding(3, 2, 3, 2);
        releaseButton.Name = Strings.dkd(-281357916);
        releaseButton.Size = new Size(90, 28);
        releaseButton.TabIndex = 1;
        releaseButton.Text = Strings.dkd(-281357931);
        releaseButton.UseVisualStyleBackColor = true;
        releaseButton.Click += OnReleaseClick;
        
        renameButton.AutoSize = true;
        renameButton.Location = new Point(180, 2);
        renameButton.Margin = new Padding(3, 2, 3, 2);
        renameButton.Name = Strings.dkd(-281357948);
        renameButton.Size = new Size(75, 28);
        renameButton.TabIndex = 2;
        renameButton.Text = Strings.dkd(-281357964);
        renameButton.UseVisualStyleBackColor = true;
        renameButton.Click += OnRenameClick;
        
        deleteButton.AutoSize = true;
        deleteButton.Location = new Point(261, 2);
        deleteButton.Margin = new Padding(3, 2, 3, 2);
        deleteButton.Name = Strings.dkd(-281357959);
        deleteButton.Size = new Size(90, 28);
        deleteButton.TabIndex = 3;
        deleteButton.Text = Strings.dkd(-281357975);
        deleteButton.UseVisualStyleBackColor = true;
        deleteButton.Click += OnDeleteClick;
        
        toggleAllButton.AutoSize = true;
        toggleAllButton.Location = new Point(357, 2);
        toggleAllButton.Margin = new Padding(3, 2, 3, 2);
        toggleAllButton.Name = Strings.dkd(-281358010);
        toggleAllButton.Size = new Size(90, 28);
        toggleAllButton.TabIndex = 4;
        toggleAllButton.Text = Strings.dkd(-281358027);
        toggleAllButton.UseVisualStyleBackColor = true;
        toggleAllButton.Click += OnToggleAllClick;
        
        closeButton.AutoSize = true;
        closeButton.Location = new Point(453, 2);
        closeButton.Margin = new Padding(3, 2, 3, 2);
        closeButton.Name = Strings.dkd(-281309047);
        closeButton.Size = new Size(75, 28);
        closeButton.TabIndex = 5;
        closeButton.Text = Strings.dkd(-281336379);
        closeButton.UseVisualStyleBackColor = true;
        closeButton.Click += OnCloseClick;
        
        AutoScaleDimensions = new SizeF(7F, 14F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(684, 431);
        Controls.Add(layoutPanel);
        MinimizeBox = false;
        Name = Strings.dkd(-281358048);
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = Strings.dkd(-281281033);
        Load += OnFormLoad;
        
        layoutPanel.ResumeLayout(false);
        layoutPanel.PerformLayout();
        buttonPanel.ResumeLayout(false);
        buttonPanel.PerformLayout();
        ResumeLayout(false);
    }
}
