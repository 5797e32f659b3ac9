/*
 * A modal dialog that lets the user pick one of three SyncDirection values and set two
 * window-pinning preferences. The constructor fills the checkboxes from AppSettings or from the
 * caller's actualTraeTopMost, picks a default button from canImportFromTrae, and fills a hint
 * label when either capability flag is false. On Load, LayoutOptions stacks the checkboxes and
 * labels below the last button and grows the form if needed. Each button saves settings, records
 * choice and closes with DialogResult.OK, and the caller then reads GetSyncMode, IsTopMostChecked
 * and IsOverlayPinChecked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using quarerix.UserConfig;

namespace quarerix
{
    public class StartAiProgrammingChoiceForm : Form
    {
        /// <summary>
        /// Receives the new top-most state after each change that follows construction. It is null
        /// while no listener is registered, which is why it is invoked with ?.
        /// </summary>
        private Action<bool> traeAlwaysOnTopChanged;
        /// <summary>
        /// The CheckedChanged handler returns early while this is true. The handler is also
        /// attached only after the initial values are set.
        /// </summary>
        private bool suppressTraeTopMostEvents;

        public StartAiProgrammingChoiceForm(bool canImportFromTrae, bool canDirectOpen, string hostFileName, bool? actualTraeTopMost = null)
        {
            InitializeComponent();

            suppressTraeTopMostEvents = true;
            try
            {
                // A supplied actualTraeTopMost takes priority over the saved default, and null
                // falls back to AppSettings.
                traeAlwaysOnTopCheckBox.Checked = actualTraeTopMost ?? AppSettings.Instance.TraeDefaultTopMost;
                // This has its own try so that a failure while reading the pin setting keeps the
                // top-most value already set, and the pin box stays at its designer default.
                try
                {
                    traeOverlayPinButtonCheckBox.Checked = AppSettings.Instance.TraeOverlayPinButtonEnabled;
                }
                catch
                {
                }
            }
            finally
            {
                suppressTraeTopMostEvents = false;
            }
            // Attached after the initial values are set, so those assignments cannot trigger
            // SaveSettings or the listeners.
            traeAlwaysOnTopCheckBox.CheckedChanged += TraeAlwaysOnTopCheckBox_CheckedChanged;
            hostInfoLabel.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            actionHintLabel.TextAlign = System.Drawing.ContentAlignment.TopLeft;

            var toolTip = new ToolTip
            {
                AutoPopDelay = 20000,
                InitialDelay = 300,
                ReshowDelay = 100,
                ShowAlways = true
            };
            toolTip.SetToolTip(openFromVbaButton, "VBA 的存在前提，VBA 宿主上下文，以及点击后的处理过程都不会改变。");
            toolTip.SetToolTip(openFromTraeButton, "Trae 的存在前提，Trae 宿主上下文，以及执行后的传递过程都不会改变。");
            toolTip.SetToolTip(openWithoutSyncButton, "VBA 不一定存在，Trae 也不一定存在。\n\n- VBA 存在时：从 VBA 提取代码到 Trae；\n- VBA 存在不存在无所谓时：直接读取 Trae \n当前工作区默认尝试打开的文件（根据 Trae \n当前工作区上下文与文档文件特征判定）。");
            openFromVbaButton.Enabled = true;
            openFromTraeButton.Enabled = true;
            openWithoutSyncButton.Enabled = true;
            hostInfoLabel.Text = string.IsNullOrWhiteSpace(hostFileName)
                ? "正在编辑："
                : "正在编辑：" + hostFileName;

            // When canImportFromTrae is true, Enter and the initial focus go to
            // openFromTraeButton; otherwise they go to openFromVbaButton. choice is preset to
            // match.
            if (canImportFromTrae)
            {
                choice = SyncDirection.TraeSyncToVba;
                AcceptButton = openFromTraeButton;
                ActiveControl = openFromTraeButton;
            }
            else
            {
                choice = SyncDirection.VbaSyncToTrae;
                AcceptButton = openFromVbaButton;
                ActiveControl = openFromVbaButton;
            }

            // For example, if both flags are false the two reasons are joined with "；". If both
            // are true the label is hidden and LayoutOptions collapses it to zero height.
            bool showActionHint = !canImportFromTrae || !canDirectOpen;
            actionHintLabel.Visible = showActionHint;
            if (showActionHint)
            {
                var reasons = new System.Collections.Generic.List<string>();
                if (!canImportFromTrae)
                {
                    reasons.Add("VIP 权限不足，无法从 Trae 导出");
                }
                if (!canDirectOpen)
                {
                    reasons.Add("Trae 宿主上下文不可用，无法直接打开");
                }
                actionHintLabel.Text = string.Join("；", reasons);
            }

            Load += StartAiProgrammingChoiceForm_Load;
        }

        /// <summary>
        /// Reflects the clicked button only after the dialog has closed with OK; before that it
        /// holds the constructor's preset.
        /// </summary>
        internal SyncDirection GetSyncMode()
        {
            return choice;
        }

        private void SetSyncMode(SyncDirection mode)
        {
            choice = mode;
        }

        internal bool IsTopMostChecked()
        {
            return traeAlwaysOnTopCheckBox.Checked;
        }

        internal bool IsOverlayPinChecked()
        {
            return traeOverlayPinButtonCheckBox.Checked;
        }

        /// <summary>
        /// Lock-free add. Delegate.Combine builds a new delegate, and CompareExchange stores it
        /// only if the field still holds the snapshot. If another thread changed the field in
        /// between, the loop retries with the fresh value.
        /// </summary>
        internal void AddTopMostListener(Action<bool> listener)
        {
            Action<bool> action = traeAlwaysOnTopChanged;
            Action<bool> action2;
            do
            {
                action2 = action;
                Action<bool> value = (Action<bool>)Delegate.Combine(action2, listener);
                action = System.Threading.Interlocked.CompareExchange(ref traeAlwaysOnTopChanged, value, action2);
            }
            while ((object)action != action2);
        }

        /// <summary>
        /// Works like AddTopMostListener but uses Delegate.Remove. Removing a listener that is
        /// absent leaves the delegate unchanged, and removing the last one sets the field to null.
        /// </summary>
        internal void RemoveTopMostListener(Action<bool> listener)
        {
            Action<bool> action = traeAlwaysOnTopChanged;
            Action<bool> action2;
            do
            {
                action2 = action;
                Action<bool> value = (Action<bool>)Delegate.Remove(action2, listener);
                action = System.Threading.Interlocked.CompareExchange(ref traeAlwaysOnTopChanged, value, action2);
            }
            while ((object)action != action2);
        }

        private void StartAiProgrammingChoiceForm_Load(object sender, EventArgs e)
        {
            // Layout errors are swallowed, so the dialog still opens with whatever positions the
            // controls had.
            try
            {
                // Centres introLabel, clamped at 0 when the label is wider than the client area.
                // For example, (517 − 197) / 2 gives Left = 160.
                introLabel.Left = Math.Max(0, (ClientSize.Width - introLabel.Width) / 2);
                LayoutOptions();
            }
            catch
            {
            }
        }

        private void LayoutOptions()
        {
            // Controls are stacked top-down under openWithoutSyncButton. Each spans the client
            // width minus 24 px on each side and is never narrower than 80.
            traeAlwaysOnTopCheckBox.Top = openWithoutSyncButton.Bottom + 12;
            traeAlwaysOnTopCheckBox.Left = 24;
            traeAlwaysOnTopCheckBox.Width = Math.Max(80, ClientSize.Width - 48);

            traeOverlayPinButtonCheckBox.Top = traeAlwaysOnTopCheckBox.Bottom + 4;
            traeOverlayPinButtonCheckBox.Left = 24;
            traeOverlayPinButtonCheckBox.Width = Math.Max(80, ClientSize.Width - 48);

            // A hidden or blank hint gets zero height, and hostInfoLabel moves up under the pin
            // checkbox.
            if (!actionHintLabel.Visible || string.IsNullOrWhiteSpace(actionHintLabel.Text))
            {
                actionHintLabel.Height = 0;
                hostInfoLabel.Top = traeOverlayPinButtonCheckBox.Bottom + 16;
            }
            else
            {
                actionHintLabel.Top = traeOverlayPinButtonCheckBox.Bottom + 12;
                int textWidth = Math.Max(80, actionHintLabel.Width);
                // Measures the wrapped text at the label's current width with unbounded height.
                // The height used is at least 72: a 40 px measurement gives 72, and a 90 px one
                // gives 98.
                Size preferredSize = TextRenderer.MeasureText(
                    actionHintLabel.Text,
                    actionHintLabel.Font,
                    new Size(textWidth, int.MaxValue),
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                actionHintLabel.Height = Math.Max(72, preferredSize.Height + 8);
                hostInfoLabel.Top = actionHintLabel.Bottom + 12;
            }

            hostInfoLabel.Width = Math.Max(80, ClientSize.Width - 48);
            hostInfoLabel.Left = 24;

            // The form only grows to fit hostInfoLabel plus a 24 px margin; it is never shrunk.
            int desiredHeight = hostInfoLabel.Bottom + 24;
            if (ClientSize.Height < desiredHeight)
            {
                ClientSize = new Size(ClientSize.Width, desiredHeight);
            }
        }

        /// <summary>
        /// Exceptions from any of the three settings steps, including Save, are swallowed, so a
        /// settings failure cannot stop a button from closing the dialog.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                AppSettings.Instance.TraeDefaultTopMost = traeAlwaysOnTopCheckBox.Checked;
                AppSettings.Instance.TraeOverlayPinButtonEnabled = traeOverlayPinButtonCheckBox.Checked;
                AppSettings.Instance.Save();
            }
            catch
            {
            }
        }

        private void TraeAlwaysOnTopCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (suppressTraeTopMostEvents)
            {
                return;
            }

            SaveSettings();

            // Turning top-most on forces the pin box on. This runs after SaveSettings, so the
            // forced pin value is stored only by a later save, such as a button click.
            if (traeAlwaysOnTopCheckBox.Checked && !traeOverlayPinButtonCheckBox.Checked)
            {
                traeOverlayPinButtonCheckBox.Checked = true;
            }

            // An exception from a listener is swallowed here, and any listeners later in the
            // invocation list are not called.
            try
            {
                traeAlwaysOnTopChanged?.Invoke(traeAlwaysOnTopCheckBox.Checked);
            }
            catch
            {
            }
        }

        /// <summary>
        /// All three buttons follow the same order: save settings, set choice, set DialogResult.OK,
        /// then close.
        /// </summary>
        private void openFromVbaButton_Click(object sender, EventArgs e)
        {
            SaveSettings();

            choice = SyncDirection.VbaSyncToTrae;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void openFromTraeButton_Click(object sender, EventArgs e)
        {
            SaveSettings();

            choice = SyncDirection.TraeSyncToVba;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void openWithoutSyncButton_Click(object sender, EventArgs e)
        {
            SaveSettings();

            choice = SyncDirection.DirectOpen;
            DialogResult = DialogResult.OK;
            Close();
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
        /// These positions are only starting values. On Load, LayoutOptions repositions the
        /// checkboxes, actionHintLabel and hostInfoLabel, which both start at (32, 288).
        /// </summary>
        private void InitializeComponent()
        {
            this.introLabel = new System.Windows.Forms.Label();
            this.openFromVbaButton = new System.Windows.Forms.Button();
            this.openFromTraeButton = new System.Windows.Forms.Button();
            this.openWithoutSyncButton = new System.Windows.Forms.Button();
            this.traeAlwaysOnTopCheckBox = new System.Windows.Forms.CheckBox();
            this.traeOverlayPinButtonCheckBox = new System.Windows.Forms.CheckBox();
            this.actionHintLabel = new System.Windows.Forms.Label();
            this.hostInfoLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // introLabel
            // 
            this.introLabel.AutoSize = true;
            this.introLabel.Font = new System.Drawing.Font("Microsoft YaHei UI", 10.47273F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.introLabel.Location = new System.Drawing.Point(32, 9);
            this.introLabel.Name = "introLabel";
            this.introLabel.Size = new System.Drawing.Size(197, 24);
            this.introLabel.TabIndex = 0;
            this.introLabel.Text = "请选择你要启动的 AI 编程：";
            // 
            // openFromVbaButton
            // 
            this.openFromVbaButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.openFromVbaButton.Font = new System.Drawing.Font("Microsoft YaHei UI", 10.47273F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.openFromVbaButton.Location = new System.Drawing.Point(32, 50);
            this.openFromVbaButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.openFromVbaButton.Name = "openFromVbaButton";
            this.openFromVbaButton.Size = new System.Drawing.Size(458, 38);
            this.openFromVbaButton.TabIndex = 1;
            this.openFromVbaButton.Text = "启动 Vba_AI vip 版 (向 Trae 发送当前代码)";
            this.openFromVbaButton.UseVisualStyleBackColor = true;
            this.openFromVbaButton.Click += new System.EventHandler(this.openFromVbaButton_Click);
            // 
            // openFromTraeButton
            // 
            this.openFromTraeButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.openFromTraeButton.Font = new System.Drawing.Font("Microsoft YaHei UI", 10.47273F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.openFromTraeButton.Location = new System.Drawing.Point(32, 104);
            this.openFromTraeButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.openFromTraeButton.Name = "openFromTraeButton";
            this.openFromTraeButton.Size = new System.Drawing.Size(458, 38);
            this.openFromTraeButton.TabIndex = 2;
            this.openFromTraeButton.Text = "启动 Vba_AI vip 版 (从 Trae 导出到VBA)";
            this.openFromTraeButton.UseVisualStyleBackColor = true;
            this.openFromTraeButton.Click += new System.EventHandler(this.openFromTraeButton_Click);
            // 
            // openWithoutSyncButton
            // 
            this.openWithoutSyncButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.openWithoutSyncButton.Font = new System.Drawing.Font("Microsoft YaHei UI", 10.47273F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.openWithoutSyncButton.Location = new System.Drawing.Point(32, 158);
            this.openWithoutSyncButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.openWithoutSyncButton.Name = "openWithoutSyncButton";
            this.openWithoutSyncButton.Size = new System.Drawing.Size(458, 38);
            this.openWithoutSyncButton.TabIndex = 3;
            this.openWithoutSyncButton.Text = "启动 Vba_AI vip 版 (直接打开当前 Trae 工作区的 vba)";
            this.openWithoutSyncButton.UseVisualStyleBackColor = true;
            this.openWithoutSyncButton.Click += new System.EventHandler(this.openWithoutSyncButton_Click);
            // 
            // traeAlwaysOnTopCheckBox
            // 
            this.traeAlwaysOnTopCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.traeAlwaysOnTopCheckBox.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.traeAlwaysOnTopCheckBox.Location = new System.Drawing.Point(32, 215);
            this.traeAlwaysOnTopCheckBox.Name = "traeAlwaysOnTopCheckBox";
            this.traeAlwaysOnTopCheckBox.Size = new System.Drawing.Size(458, 26);
            this.traeAlwaysOnTopCheckBox.TabIndex = 4;
            this.traeAlwaysOnTopCheckBox.Text = "Trae 窗口始终在顶部（开启始终置顶按钮）";
            this.traeAlwaysOnTopCheckBox.UseVisualStyleBackColor = true;
            // 
            // traeOverlayPinButtonCheckBox
            // 
            this.traeOverlayPinButtonCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.traeOverlayPinButtonCheckBox.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.traeOverlayPinButtonCheckBox.Location = new System.Drawing.Point(32, 243);
            this.traeOverlayPinButtonCheckBox.Name = "traeOverlayPinButtonCheckBox";
            this.traeOverlayPinButtonCheckBox.Size = new System.Drawing.Size(458, 26);
            this.traeOverlayPinButtonCheckBox.TabIndex = 7;
            this.traeOverlayPinButtonCheckBox.Text = "仅显示始终置顶按钮；启动时不自动置顶";
            this.traeOverlayPinButtonCheckBox.UseVisualStyleBackColor = true;
            // 
            // actionHintLabel
            // 
            this.actionHintLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.actionHintLabel.Font = new System.Drawing.Font("Microsoft YaHei UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.actionHintLabel.ForeColor = System.Drawing.Color.DimGray;
            this.actionHintLabel.Location = new System.Drawing.Point(32, 288);
            this.actionHintLabel.Name = "actionHintLabel";
            this.actionHintLabel.Size = new System.Drawing.Size(462, 28);
            this.actionHintLabel.TabIndex = 5;
            // 
            // hostInfoLabel
            // 
            this.hostInfoLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.hostInfoLabel.AutoEllipsis = true;
            this.hostInfoLabel.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.hostInfoLabel.ForeColor = System.Drawing.Color.DimGray;
            this.hostInfoLabel.Location = new System.Drawing.Point(32, 288);
            this.hostInfoLabel.Name = "hostInfoLabel";
            this.hostInfoLabel.Size = new System.Drawing.Size(462, 44);
            this.hostInfoLabel.TabIndex = 6;
            this.hostInfoLabel.Text = "正在编辑：";
            // 
            // StartAiProgrammingChoiceForm
            // 
            this.AcceptButton = this.openFromVbaButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(110F, 110F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(517, 348);
            this.Controls.Add(this.hostInfoLabel);
            this.Controls.Add(this.actionHintLabel);
            this.Controls.Add(this.traeOverlayPinButtonCheckBox);
            this.Controls.Add(this.traeAlwaysOnTopCheckBox);
            this.Controls.Add(this.openWithoutSyncButton);
            this.Controls.Add(this.openFromTraeButton);
            this.Controls.Add(this.openFromVbaButton);
            this.Controls.Add(this.introLabel);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(456, 350);
            this.Name = "StartAiProgrammingChoiceForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "请选择你要启动的 AI 编程";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Overwritten by one branch or the other in the constructor.
        /// </summary>
        private SyncDirection choice = SyncDirection.TraeSyncToVba;
        private System.ComponentModel.IContainer components;
        private Label introLabel;
        private Button openFromVbaButton;
        private Button openFromTraeButton;
        private Button openWithoutSyncButton;
        private CheckBox traeAlwaysOnTopCheckBox;
        private CheckBox traeOverlayPinButtonCheckBox;
        private Label actionHintLabel;
        private Label hostInfoLabel;
    }
}
