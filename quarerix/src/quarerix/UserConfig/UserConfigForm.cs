/*
 * Lets the user edit the shared AppSettings.Instance through a PropertyGrid that is bound to the
 * live object, so every edit changes the settings immediately. A JSON snapshot is taken when the
 * form opens and again after each successful apply, and it is the restore point when changes are
 * discarded. isDirty tracks unsaved edits from the grid or from a reset. The OK, Apply and
 * close-with-Yes paths commit only when both Validate and Save return true. A settings-changed
 * subscription is added in the constructor and removed on FormClosed, and it refreshes the grid on
 * the UI thread.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace quarerix.UserConfig
{
    /// <summary>
    /// 用户配置窗体
    /// </summary>
    public class UserConfigForm : Form
    {
        private PropertyGrid propertyGrid;
        private TableLayoutPanel layoutPanel;
        private Button okButton;
        private Button cancelButton;
        private Button applyButton;
        private Button resetButton;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        /// <summary>
        /// Serialized snapshot that RestoreOriginalConfig reads back; because it is refreshed after
        /// each successful apply, discarding reverts to the last applied state, not to the state
        /// when the form opened.
        /// </summary>
        private string originalJson;
        /// <summary>
        /// Set by grid edits and by reset, and cleared only by a successful apply; it decides
        /// whether Cancel and FormClosing prompt the user.
        /// </summary>
        private bool isDirty;

        /// <summary>
        /// 初始化用户配置窗体
        /// </summary>
        public UserConfigForm()
        {
            InitializeComponent();
            Text = "VBA编辑器助手 [" + AppInfo.GetAssemblyVersion() + "]";
            // The snapshot is taken before the grid is bound, so it holds the settings as they
            // were before any edit made in this form.
            originalJson = JsonConvert.SerializeObject(AppSettings.Instance);
            propertyGrid.SelectedObject = AppSettings.Instance;
            AppSettings.AddSettingsChangedHandler(new EventHandler<SettingsEventArgs>(AppSettings_ValueChanged));
            UpdateStatus("配置已加载");
            isDirty = false;
        }

        /// <summary>
        /// 初始化窗体组件
        /// </summary>
        private void InitializeComponent()
        {
            propertyGrid = new PropertyGrid();
            layoutPanel = new TableLayoutPanel();
            okButton = new Button();
            cancelButton = new Button();
            applyButton = new Button();
            resetButton = new Button();
            statusStrip = new StatusStrip();
            statusLabel = new ToolStripStatusLabel();
            layoutPanel.SuspendLayout();
            statusStrip.SuspendLayout();
            SuspendLayout();
            Font font = new Font("Microsoft YaHei UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            propertyGrid.Dock = DockStyle.Fill;
            propertyGrid.Font = new Font("Microsoft YaHei UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            propertyGrid.Location = new Point(8, 8);
            propertyGrid.Name = "propertyGrid";
            propertyGrid.Size = new Size(700, 480);
            propertyGrid.TabIndex = 0;
            propertyGrid.LargeButtons = true;
            propertyGrid.PropertyValueChanged += PropertyGrid_PropertyValueChanged;
            layoutPanel.ColumnCount = 5;
            layoutPanel.RowCount = 1;
            layoutPanel.Dock = DockStyle.Bottom;
            layoutPanel.Name = "layoutPanel";
            layoutPanel.Padding = new Padding(8, 10, 8, 10);
            layoutPanel.TabIndex = 1;
            layoutPanel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            layoutPanel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            layoutPanel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            layoutPanel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            layoutPanel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            layoutPanel.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.AutoSize));
            resetButton.AutoSize = true;
            resetButton.Font = font;
            resetButton.MinimumSize = new Size(96, 40);
            resetButton.Name = "resetButton";
            resetButton.Text = "重置(&R)";
            resetButton.UseVisualStyleBackColor = true;
            resetButton.Click += ResetButton_Click;
            okButton.AutoSize = true;
            okButton.Font = font;
            okButton.MinimumSize = new Size(96, 40);
            okButton.Name = "okButton";
            okButton.Text = "确定(&O)";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += OkButton_Click;
            cancelButton.AutoSize = true;
            cancelButton.Font = font;
            cancelButton.MinimumSize = new Size(96, 40);
            cancelButton.Name = "cancelButton";
            cancelButton.Text = "取消(&C)";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += CancelButton_Click;
            applyButton.AutoSize = true;
            applyButton.Font = font;
            applyButton.MinimumSize = new Size(96, 40);
            applyButton.Name = "applyButton";
            applyButton.Text = "应用(&A)";
            applyButton.UseVisualStyleBackColor = true;
            applyButton.Enabled = false;
            applyButton.Click += ApplyButton_Click;
            layoutPanel.Controls.Add(resetButton, 0, 0);
            layoutPanel.Controls.Add(okButton, 2, 0);
            layoutPanel.Controls.Add(cancelButton, 3, 0);
            layoutPanel.Controls.Add(applyButton, 4, 0);
            statusStrip.ImageScalingSize = new Size(20, 20);
            statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel });
            statusStrip.Name = "statusStrip";
            statusStrip.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            statusStrip.TabIndex = 2;
            statusLabel.Name = "statusLabel";
            statusLabel.Spring = true;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.Text = "就绪";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 620);
            Controls.Add(propertyGrid);
            Controls.Add(layoutPanel);
            Controls.Add(statusStrip);
            Font = new Font("Microsoft YaHei UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            MinimumSize = new Size(560, 480);
            Name = "UserConfigForm";
            Padding = new Padding(8);
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "配置";
            FormClosing += UserConfigForm_FormClosing;
            FormClosed += UserConfigForm_FormClosed;
            layoutPanel.ResumeLayout(false);
            layoutPanel.PerformLayout();
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// 属性表格值改变事件处理
        /// </summary>
        private void PropertyGrid_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            isDirty = true;
            applyButton.Enabled = true;
            // The grid's own change event covers only edits made through it; changes made in code
            // have to set the dirty state themselves, as reset does.
            UpdateStatus("已修改: " + e.ChangedItem.Label + "。");
        }

        /// <summary>
        /// 配置值改变事件处理
        /// </summary>
        private void AppSettings_ValueChanged(object sender, SettingsEventArgs e)
        {
            // The event can still arrive after the form is disposed, and touching its grid then
            // would throw, so it is ignored.
            if (this.IsDisposed)
            {
                return;
            }

            // When raised off the UI thread, BeginInvoke queues the refresh on the form's thread
            // without blocking the code that raised the event.
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)RefreshProperties);
                return;
            }

            RefreshProperties();
        }

        /// <summary>
        /// 窗体关闭事件处理
        /// </summary>
        private void UserConfigForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // A new delegate over the same method and instance is built for removal, just as one
            // was built for adding in the constructor.
            AppSettings.RemoveSettingsChangedHandler(new EventHandler<SettingsEventArgs>(AppSettings_ValueChanged));
        }

        /// <summary>
        /// 确定按钮点击事件处理
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            if (isDirty)
            {
                if (AppSettings.Instance.Validate() && AppSettings.Instance.Save())
                {
                    // DialogResult is set to OK before Close so that FormClosing returns early
                    // instead of asking again.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                // 验证或保存失败时不关闭窗体，等待用户修正
            }
            else
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// 取消按钮点击事件处理
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            if (isDirty)
            {
                if (MessageBox.Show("是否放弃更改？", "询问", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Edits were written straight into the live instance, so they must be copied
                    // back from the snapshot before the form closes.
                    RestoreOriginalConfig();
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            }
            else
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        /// <summary>
        /// 应用按钮点击事件处理
        /// </summary>
        private void ApplyButton_Click(object sender, EventArgs e)
        {
            if (AppSettings.Instance.Validate() && AppSettings.Instance.Save())
            {
                isDirty = false;
                applyButton.Enabled = false;
                UpdateStatus("配置已应用");
                // Re-snapshotting here means a later Cancel or No keeps what was applied and
                // reverts only edits made since.
                originalJson = JsonConvert.SerializeObject(AppSettings.Instance);
            }
            // 验证或保存失败时不更新状态，保留dirty标志
        }

        /// <summary>
        /// 重置按钮点击事件处理
        /// </summary>
        private void ResetButton_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("确定要重置所有配置为默认值吗？此操作不可撤销。", "确认重置", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                AppSettings.Instance.Reset();
                // Reset changes the instance outside the grid, so the grid must be refreshed and
                // the dirty state set by hand.
                propertyGrid.Refresh();
                isDirty = true;
                applyButton.Enabled = true;
                UpdateStatus("已重置为默认值");
            }
        }

        /// <summary>
        /// 恢复原始配置
        /// </summary>
        private void RestoreOriginalConfig()
        {
            // If deserialization returns null, the live settings are left exactly as they are.
            // AppSettings has only a private constructor, so the snapshot is read the way Load reads the file.
            AppSettings appSettings = JsonConvert.DeserializeObject<AppSettings>(originalJson, new JsonSerializerSettings { ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor });
            if (appSettings != null)
            {
                // Only public writable properties marked JsonProperty are copied, matching what
                // the snapshot holds; values are copied onto the existing instance rather than
                // replacing it.
                PropertyInfo[] properties = typeof(AppSettings).GetProperties();
                foreach (PropertyInfo propertyInfo in properties)
                {
                    if (propertyInfo.CanWrite && propertyInfo.GetCustomAttribute<JsonPropertyAttribute>() != null)
                    {
                        object value = propertyInfo.GetValue(appSettings);
                        propertyInfo.SetValue(AppSettings.Instance, value);
                    }
                }
                propertyGrid.Refresh();
            }
        }

        /// <summary>
        /// 窗体关闭中事件处理
        /// </summary>
        private void UserConfigForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing with the window's close box after edits reaches the prompt with DialogResult
            // still None; OK paths have already committed and skip it.
            if (!isDirty || base.DialogResult == DialogResult.OK)
            {
                return;
            }

            switch (MessageBox.Show("配置已更改，是否保存？", "询问", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
            {
                case DialogResult.Yes:
                    if (AppSettings.Instance.Validate() && AppSettings.Instance.Save())
                    {
                        DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        // Cancelling the close keeps the form open with the edits intact so the
                        // user can correct them.
                        e.Cancel = true;
                    }
                    break;
                case DialogResult.No:
                    RestoreOriginalConfig();
                    DialogResult = DialogResult.Cancel;
                    break;
                case DialogResult.Cancel:
                    e.Cancel = true;
                    break;
            }
        }

        /// <summary>
        /// 更新状态栏
        /// </summary>
        private void UpdateStatus(string message)
        {
            // Prefixes the message with the current time on a 24-hour clock.
            statusLabel.Text = $"[{DateTime.Now:HH:mm:ss}] {message}";
        }

        /// <summary>
        /// 刷新属性显示
        /// </summary>
        private void RefreshProperties()
        {
            // The grid rereads values from the instance it is already bound to; isDirty is left
            // unchanged.
            propertyGrid.Refresh();
            UpdateStatus("配置已从文件重新加载");
        }
    }
}
