using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Logger = LogWriter;

namespace quarerix
{
    /// <summary>
    /// 自动更新窗口：显示更新说明，并提供下载安装、保存下载包与手动下载入口。
    /// </summary>
    public class AutoUpdaterForm : Form
    {
        private TextBox txtInfo;
        private ProgressBar progress;
        private Button btnEncDownload;
        private Button btnEncCopy;
        private Button btnEncManual;
        private Button btnEncCancel;
        private Button btnOk;
        private FlowLayoutPanel buttonPanel;
        private TableLayoutPanel layout;
        private Label lblTitle;
        private UpdateDownloader updateService;
        private UpdateManifest pendingManifest;

        public AutoUpdaterForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            txtInfo = new TextBox();
            progress = new ProgressBar();
            btnEncDownload = new Button();
            btnEncCopy = new Button();
            btnEncManual = new Button();
            btnEncCancel = new Button();
            btnOk = new Button();
            buttonPanel = new FlowLayoutPanel();
            layout = new TableLayoutPanel();
            lblTitle = new Label();
            layout.SuspendLayout();
            buttonPanel.SuspendLayout();
            SuspendLayout();
            // 
            // layout
            // 
            layout.ColumnCount = 1;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.Controls.Add(lblTitle, 0, 0);
            layout.Controls.Add(txtInfo, 0, 1);
            layout.Controls.Add(progress, 0, 2);
            layout.Controls.Add(buttonPanel, 0, 3);
            layout.Dock = DockStyle.Fill;
            layout.Location = new Point(12, 12);
            layout.Margin = new Padding(0);
            layout.Name = "layout";
            layout.RowCount = 4;
            layout.RowStyles.Add(new RowStyle());
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle());
            layout.RowStyles.Add(new RowStyle());
            layout.Size = new Size(656, 426);
            layout.TabIndex = 0;
            // 
            // lblTitle
            // 
            lblTitle.AutoEllipsis = true;
            lblTitle.AutoSize = true;
            lblTitle.Dock = DockStyle.Fill;
            lblTitle.Font = new Font("微软雅黑", 11F, FontStyle.Bold, GraphicsUnit.Point, 134);
            lblTitle.Location = new Point(0, 0);
            lblTitle.Margin = new Padding(0, 0, 0, 6);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(656, 26);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "检查更新";
            // 
            // txtInfo
            // 
            txtInfo.BackColor = SystemColors.Window;
            txtInfo.BorderStyle = BorderStyle.FixedSingle;
            txtInfo.Dock = DockStyle.Fill;
            txtInfo.Font = new Font("微软雅黑", 10F, FontStyle.Regular, GraphicsUnit.Point, 134);
            txtInfo.Location = new Point(0, 35);
            txtInfo.Margin = new Padding(0, 3, 0, 10);
            txtInfo.Multiline = true;
            txtInfo.Name = "txtInfo";
            txtInfo.ReadOnly = true;
            txtInfo.ScrollBars = ScrollBars.Vertical;
            txtInfo.Size = new Size(656, 302);
            txtInfo.TabIndex = 1;
            // 
            // progress
            // 
            progress.Dock = DockStyle.Fill;
            progress.Location = new Point(0, 347);
            progress.Margin = new Padding(0, 0, 0, 10);
            progress.Name = "progress";
            progress.Size = new Size(656, 24);
            progress.Style = ProgressBarStyle.Continuous;
            progress.TabIndex = 2;
            // 
            // btnEncDownload
            // 
            btnEncDownload.Location = new Point(331, 0);
            btnEncDownload.Margin = new Padding(8, 0, 0, 0);
            btnEncDownload.Name = "btnEncDownload";
            btnEncDownload.Size = new Size(104, 34);
            btnEncDownload.TabIndex = 0;
            btnEncDownload.Text = "加密下载";
            btnEncDownload.UseVisualStyleBackColor = true;
            btnEncDownload.Visible = false;
            btnEncDownload.Click += new EventHandler(btnEncDownload_Click);
            // 
            // btnEncCopy
            // 
            btnEncCopy.Location = new Point(443, 0);
            btnEncCopy.Margin = new Padding(8, 0, 0, 0);
            btnEncCopy.Name = "btnEncCopy";
            btnEncCopy.Size = new Size(112, 34);
            btnEncCopy.TabIndex = 1;
            btnEncCopy.Text = "复制下载链接并下载";
            btnEncCopy.UseVisualStyleBackColor = true;
            btnEncCopy.Visible = false;
            btnEncCopy.Click += new EventHandler(btnEncCopy_Click);
            // 
            // btnEncManual
            // 
            btnEncManual.Margin = new Padding(8, 0, 0, 0);
            btnEncManual.Name = "btnEncManual";
            btnEncManual.Size = new Size(162, 34);
            btnEncManual.TabIndex = 2;
            btnEncManual.Text = "查看下载地址";
            btnEncManual.UseVisualStyleBackColor = true;
            btnEncManual.Visible = false;
            btnEncManual.Click += new EventHandler(BtnEncManual_Click);
            // 
            // btnEncCancel
            // 
            btnEncCancel.Location = new Point(563, 0);
            btnEncCancel.Margin = new Padding(8, 0, 0, 0);
            btnEncCancel.Name = "btnEncCancel";
            btnEncCancel.Size = new Size(93, 34);
            btnEncCancel.TabIndex = 2;
            btnEncCancel.Text = "取消";
            btnEncCancel.UseVisualStyleBackColor = true;
            btnEncCancel.Visible = false;
            btnEncCancel.Click += new EventHandler(btnEncCancel_Click);
            // 
            // btnOk
            // 
            btnOk.Location = new Point(556, 0);
            btnOk.Margin = new Padding(8, 0, 0, 0);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(100, 34);
            btnOk.TabIndex = 3;
            btnOk.Text = "确定";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += new EventHandler(btnOk_Click);
            // 
            // buttonPanel
            // 
            buttonPanel.Controls.Add(btnOk);
            buttonPanel.Controls.Add(btnEncCancel);
            buttonPanel.Controls.Add(btnEncCopy);
            buttonPanel.Controls.Add(btnEncManual);
            buttonPanel.Controls.Add(btnEncDownload);
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Location = new Point(0, 381);
            buttonPanel.Margin = new Padding(0);
            buttonPanel.Name = "buttonPanel";
            buttonPanel.Size = new Size(656, 45);
            buttonPanel.TabIndex = 3;
            buttonPanel.WrapContents = false;
            // 
            // AutoUpdaterForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(680, 450);
            Controls.Add(layout);
            Font = new Font("微软雅黑", 10F, FontStyle.Regular, GraphicsUnit.Point, 134);
            FormBorderStyle = FormBorderStyle.Sizable;
            Margin = new Padding(4, 4, 4, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(560, 380);
            Name = "AutoUpdaterForm";
            Padding = new Padding(12);
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "VBA-YYDS 自动更新";
            layout.ResumeLayout(false);
            layout.PerformLayout();
            buttonPanel.ResumeLayout(false);
            ResumeLayout(false);
        }

        internal void SetUpdater(UpdateDownloader service)
        {
            this.updateService = service;
        }

        internal void ShowUpdateAvailable(UpdateManifest resolved, string currentVersion)
        {
            this.pendingManifest = resolved;
            this.lblTitle.Text = "发现自动更新 " + resolved.Version + "（当前 " + currentVersion + "）";
            string markdown = this.updateService.BuildChangeLog(resolved, 10);
            this.txtInfo.Text = "本窗口已从自动下载清单中选择可用下载内核。\r\n" + markdown;
            this.btnEncDownload.Visible = true;
            this.btnEncCopy.Visible = true;
            Uri browseUri;
            this.btnEncManual.Visible = UpdateDownloader.TryGetDownloadUri(
                resolved,
                out browseUri);
            this.btnEncCancel.Visible = true;
            this.btnOk.Visible = false;
        }

        public void ShowNoUpdate(string currentVersion)
        {
            this.lblTitle.Text = "当前已是最新版本 " + currentVersion;
            this.txtInfo.Text = "无需更新。";
            this.progress.Value = 100;
            this.btnEncDownload.Visible = false;
            this.btnEncCopy.Visible = false;
            this.btnEncManual.Visible = false;
            this.btnEncCancel.Visible = false;
            this.btnOk.Visible = true;
        }

        public void ShowChecking()
        {
            this.lblTitle.Text = "检查更新";
            this.txtInfo.Text = "正在从下载清单检查可用内核…";
            this.progress.Value = 0;
            this.btnOk.Visible = false;
            this.btnEncDownload.Visible = false;
            this.btnEncCopy.Visible = false;
            this.btnEncManual.Visible = false;
            this.btnEncCancel.Visible = false;
        }

        public void ShowError(string message)
        {
            this.lblTitle.Text = "更新检查失败";
            this.txtInfo.Text = message;
            this.progress.Value = 0;
            this.btnEncDownload.Visible = false;
            this.btnEncCopy.Visible = false;
            this.btnEncManual.Visible = false;
            this.btnEncCancel.Visible = false;
            this.btnOk.Visible = true;
        }

        public void UpdateProgress(int percent, string status)
        {
            this.progress.Value = percent;
            this.txtInfo.Text = status;
        }

        public void ShowDownloading()
        {
            this.lblTitle.Text = "正在下载新版本";
            this.txtInfo.Text = "下载将在后台进行，请勿关闭窗口。";
            this.progress.Value = 0;
            this.btnEncDownload.Visible = false;
            this.btnEncCopy.Visible = false;
            this.btnEncCancel.Visible = true;
            this.btnOk.Visible = false;
        }

        public void ShowExtracting()
        {
            this.txtInfo.Text = "正在安装更新并重启...";
        }

        private async void btnEncDownload_Click(object sender, EventArgs e)
        {
            if (this.updateService == null || this.pendingManifest == null) return;

            this.btnEncDownload.Enabled = false;
            this.btnEncCopy.Enabled = false;
            this.btnEncCancel.Enabled = false;

            string parseStage = "开始处理加密下载";
            string zip = null;

            try
            {
                this.updateService.AddProgressListener(new Action<int>(ReportPercent));
                this.updateService.AddProgressListener(new Action<string>(SetStatus));
                DownloadResult result = await this.updateService.DownloadAndInstallAsync(this.pendingManifest);
                if (result.Succeeded())
                {
                    zip = result.GetFilePath();
                    this.lblTitle.Text = "加密包已保存";
                    this.txtInfo.Text = result.GetMessage() + "\r\n即将启动安装程序…";
                    this.progress.Value = 100;
                    await Task.Delay(1000);
                    parseStage = "启动安装程序";
                    this.updateService.OpenInstaller(result.GetFilePath());
                    this.Close();
                }
                else
                {
                    this.lblTitle.Text = "加密包下载失败";
                    this.txtInfo.Text = result.GetMessage();
                    this.btnEncDownload.Visible = false;
                    this.btnEncCopy.Visible = false;
                    this.btnEncCancel.Visible = false;
                    this.btnOk.Visible = true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(string.Format(
                    "[加密下载] 处理失败，stage={0}，HResult={1}，exception={2}",
                    parseStage,
                    ex.HResult,
                    ex));
                this.lblTitle.Text = "加密包下载失败";
                this.txtInfo.Text = string.Format(
                        "处理加密下载失败：\r\n阶段：{0}\r\n" +
                        "原始异常：{1}\r\nHResult：{2}",
                        parseStage,
                        ex.Message,
                        ex.HResult)
                    + (zip == null ? string.Empty : "\r\n加密包：" + zip)
                    + "\r\n详细信息已写入日志。";
                this.btnEncDownload.Visible = false;
                this.btnEncCopy.Visible = false;
                this.btnEncCancel.Visible = false;
                this.btnOk.Visible = true;
            }
        }

        private void BtnEncManual_Click(object sender, EventArgs e)
        {
            string browseUrl;
            bool clipboardWriteable = false;
            Uri browseUri;
            if (!UpdateDownloader.TryGetDownloadUri(
                    this.pendingManifest,
                    out browseUri))
            {
                this.txtInfo.Text = "当前下载清单缺少可用的手动下载地址。";
                return;
            }

            browseUrl = browseUri.AbsoluteUri;

            // 无法访问剪贴板时只记录日志，不影响浏览器打开
            try
            {
                Clipboard.SetText(browseUrl);
                clipboardWriteable = true;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(string.Format(
                    "[手动下载] 地址复制失败：HResult={0}, {1}",
                    ex.HResult,
                    ex));
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = browseUrl,
                    UseShellExecute = true
                });
                this.txtInfo.Text = (clipboardWriteable ? "下载地址已复制到剪贴板，并" : "尝试")
                    + "在浏览器中打开下载地址：\r\n"
                    + browseUrl;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(string.Format(
                    "[手动下载] 浏览器打开失败：HResult={0}, {1}",
                    ex.HResult,
                    ex));
                this.txtInfo.Text =
                    "无法打开浏览器：" + ex.Message
                    + (clipboardWriteable ? "。已尝试复制下载地址：\r\n" : "。请手动复制以下地址：\r\n")
                    + "在浏览器中打开下载地址：\r\n"
                    + browseUrl;
            }
        }

        private async void btnEncCopy_Click(object sender, EventArgs e)
        {
            if (this.updateService == null || this.pendingManifest == null) return;

            // 弹出文件夹选择窗口
            string targetFolder;
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                folderDialog.Description = "选择加密包保存目录";
                folderDialog.ShowNewFolderButton = true;
                if (folderDialog.ShowDialog(this) != DialogResult.OK) return;
                targetFolder = folderDialog.SelectedPath;
            }

            this.btnEncDownload.Enabled = false;
            this.btnEncCopy.Enabled = false;
            this.btnEncCancel.Enabled = false;

            try
            {
                this.updateService.AddProgressListener(new Action<int>(SetPercent));
                this.updateService.AddProgressListener(new Action<string>(ReportStatus));
                this.ShowDownloading();

                DownloadResult result = await this.updateService.DownloadAndInstallAsync(this.pendingManifest);
                if (result.Succeeded())
                {
                    // 将加密包复制到所选文件夹
                    string destPath = Path.Combine(targetFolder, Path.GetFileName(result.GetFilePath()));
                    File.Copy(result.GetFilePath(), destPath, true);
                    this.lblTitle.Text = "加密包已保存";
                    this.txtInfo.Text = "加密包已保存到：\r\n" + destPath;
                    this.progress.Value = 100;
                    await Task.Delay(800);
                    // 打开保存目录
                    Process.Start("explorer.exe", targetFolder);
                    this.Close();
                }
                else
                {
                    this.lblTitle.Text = "加密包下载失败";
                    this.txtInfo.Text = result.GetMessage();
                    this.btnEncDownload.Visible = false;
                    this.btnEncCopy.Visible = false;
                    this.btnEncCancel.Visible = false;
                    this.btnOk.Visible = true;
                }
            }
            catch (Exception ex)
            {
                this.lblTitle.Text = "加密包下载失败";
                this.txtInfo.Text = ex.Message;
                this.btnEncDownload.Enabled = true;
                this.btnEncCopy.Enabled = true;
                this.btnEncCancel.Enabled = true;
            }
        }

        private void btnEncCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void ReportPercent(int percent)
        {
            this.Invoke(new Action(delegate {
                this.progress.Value = percent;
            }));
        }

        private void SetStatus(string message)
        {
            this.Invoke(new Action(delegate {
                this.txtInfo.Text = message;
            }));
        }

        private void SetPercent(int percent)
        {
            this.Invoke(new Action(delegate {
                UpdateProgress(percent, "正在下载加密包...");
            }));
        }

        private void ReportStatus(string message)
        {
            this.Invoke(new Action(delegate {
                this.txtInfo.Text = message;
            }));
        }
    }
}
