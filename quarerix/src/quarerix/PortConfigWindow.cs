/*
 * Presents a modal dialog for editing a host and three service ports. On Load, the ports are
 * filled from the shared AppSettings.Instance and the host from SettingsService.Load. The Validate
 * and OK buttons both run ValidateInputs first, and only after it passes do they call int.Parse.
 * Validate then probes each port with SettingsService.IsPortFree and reports the results. OK
 * rejects duplicate ports, copies the values into AppSettings.Instance and saves them. Reset only
 * refills the text boxes, so nothing persists until OK succeeds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using quarerix.UserConfig;

namespace quarerix
{
    /// <summary>
    /// 端口配置窗口
    /// </summary>
    public partial class PortConfigWindow : Form
    {
        /// <summary>
        /// Settings object returned by SettingsService.Load; this form reads only its host, for the
        /// host box.
        /// </summary>
        private AppSettings2 _tempConfig;

        public PortConfigWindow()
        {
            InitializeComponent();
        }

        #region 事件处理

        /// <summary>
        /// The local address fills both the bottom label and the window title.
        /// </summary>
        private void PortConfigWindow_Load(object sender, EventArgs e)
        {
            LoadConfigValues();
            var localIp = AppInfo.GetLocalIpAddress();
            lblCurrentAddress.Text = "当前局域网地址: " + localIp;
            this.Text = "端口配置 - " + localIp;
        }

        /// <summary>
        /// Ports come from the shared AppSettings.Instance, while the host comes from the
        /// separately loaded _tempConfig.
        /// </summary>
        private void LoadConfigValues()
        {
            var config = AppSettings.Instance;
            _tempConfig = SettingsService.Load();

            txtRemoteConfigHost.Text = _tempConfig.GetHost();
            txtSyncPort.Text = config.SyncServerPort.ToString();
            txtMCPPort.Text = config.McpServerPort.ToString();
            txtHttpPort.Text = config.HttpLogPort.ToString();
        }

        /// <summary>
        /// Duplicate ports are not checked here. Each port is probed independently, and the warning
        /// icon appears if any one of the three is not free.
        /// </summary>
        private void btnValidate_Click(object sender, EventArgs e)
        {
            if (!ValidateInputs())
                return;

            // int.Parse cannot throw here, because ValidateInputs has just parsed these same texts
            // with TryParse.
            int syncPort = int.Parse(txtSyncPort.Text);
            int mcpPort = int.Parse(txtMCPPort.Text);
            int httpPort = int.Parse(txtHttpPort.Text);

            bool isSyncFree = SettingsService.IsPortFree(syncPort);
            bool isMcpFree = SettingsService.IsPortFree(mcpPort);
            bool isHttpFree = SettingsService.IsPortFree(httpPort);

            MessageBox.Show(
                "端口验证结果:\n\n" +
                $"同步服务器端口 {syncPort}: {(isSyncFree ? "有效" : "无效")}\n" +
                $"MCP 服务器端口 {mcpPort}: {(isMcpFree ? "有效" : "无效")}\n" +
                $"HTTP 日志端口 {httpPort}: {(isHttpFree ? "有效" : "无效")}",
                "端口验证",
                MessageBoxButtons.OK,
                isSyncFree && isMcpFree && isHttpFree ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Only the text boxes change; AppSettings is not touched until OK, so Cancel after Reset
        /// keeps the earlier saved values.
        /// </summary>
        private void btnReset_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(
                "是否重置为默认端口配置?\n\n" +
                "同步服务器: 5050\n" +
                "MCP 服务器: 6060\n" +
                "HTTP 日志: 5051",
                "确认重置",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes)
            {
                txtRemoteConfigHost.Text = "127.0.0.1";
                txtSyncPort.Text = "5050";
                txtMCPPort.Text = "6060";
                txtHttpPort.Text = "5051";

                lblSaveStatus.Text = "已重置为默认配置";
                lblSaveStatus.ForeColor = Color.Blue;
            }
        }

        /// <summary>
        /// Steps run in order: validate the fields, reject duplicate ports, copy the values into
        /// AppSettings.Instance, then Save.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (!ValidateInputs())
                return;

            int syncPort = int.Parse(txtSyncPort.Text);
            int mcpPort = int.Parse(txtMCPPort.Text);
            int httpPort = int.Parse(txtHttpPort.Text);

            // Example: ports 5050, 6060 and 5050 give syncPort == httpPort, so the error is shown
            // and nothing is assigned or saved.
            if (syncPort == mcpPort || syncPort == httpPort || mcpPort == httpPort)
            {
                MessageBox.Show(
                    "不同服务的端口不能相同\n\n请确保所有端口号都是唯一的。",
                    "端口冲突",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            var config = AppSettings.Instance;
            // ValidateInputs rejects a whitespace-only host, so the trimmed host is non-empty.
            config.RemoteConfigHost = txtRemoteConfigHost.Text.Trim();
            config.SyncServerPort = syncPort;
            config.McpServerPort = mcpPort;
            config.HttpLogPort = httpPort;

            // After a successful save the dialog closes with OK only if the user answers Yes;
            // answering No leaves it open with the green status text.
            if (config.Save())
            {
                lblSaveStatus.Text = "配置已保存";
                lblSaveStatus.ForeColor = Color.Green;

                if (MessageBox.Show(
                    "配置已保存成功!\n\n" +
                    "注意: 更改端口需要重启 VBA 编辑器才能生效。是否现在重启?",
                    "保存成功",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            else
            {
                // The values assigned above stay on AppSettings.Instance in memory even though
                // Save returned false.
                lblSaveStatus.Text = "保存失败";
                lblSaveStatus.ForeColor = Color.Red;
                MessageBox.Show(
                    "配置保存失败。\n\n请检查应用程序目录的写入权限。",
                    "保存失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #endregion

        #region 输入验证

        /// <summary>
        /// Checks the host first, then for each port its parse and then its range, in sync, MCP,
        /// HTTP order. It stops at the first problem, shows a message and focuses that box. The
        /// range test is delegated to SettingsService.IsValidPort, and its error text states
        /// 1024-65535.
        /// </summary>
        private bool ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(txtRemoteConfigHost.Text))
            {
                MessageBox.Show("请输入配置中心IP。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtRemoteConfigHost.Focus();
                return false;
            }

            if (!int.TryParse(txtSyncPort.Text, out int syncPort))
            {
                MessageBox.Show("请输入有效的同步服务器端口号。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtSyncPort.Focus();
                return false;
            }

            if (!SettingsService.IsValidPort(syncPort))
            {
                MessageBox.Show("同步服务器端口范围: 1024-65535", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtSyncPort.Focus();
                return false;
            }

            if (!int.TryParse(txtMCPPort.Text, out int mcpPort))
            {
                MessageBox.Show("请输入有效的 MCP 服务器端口号。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtMCPPort.Focus();
                return false;
            }

            if (!SettingsService.IsValidPort(mcpPort))
            {
                MessageBox.Show("MCP 服务器端口范围: 1024-65535", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtMCPPort.Focus();
                return false;
            }

            if (!int.TryParse(txtHttpPort.Text, out int httpPort))
            {
                MessageBox.Show("请输入有效的 HTTP 日志端口号。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtHttpPort.Focus();
                return false;
            }

            if (!SettingsService.IsValidPort(httpPort))
            {
                MessageBox.Show("HTTP 日志端口范围: 1024-65535", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtHttpPort.Focus();
                return false;
            }

            return true;
        }

        #endregion

        #region 静态方法

        /// <summary>
        /// 显示配置窗口
        /// </summary>
        /// <returns>对话框结果</returns>
        public static DialogResult ShowConfigWindow()
        {
            // The using block disposes the form after ShowDialog returns. The result is OK only
            // through the confirmed save path, and Cancel through the Cancel button or by closing
            // the window.
            using (var form = new PortConfigWindow())
            {
                return form.ShowDialog();
            }
        }

        #endregion
    }
}
