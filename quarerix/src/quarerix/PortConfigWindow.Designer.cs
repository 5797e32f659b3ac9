namespace quarerix
{
    partial class PortConfigWindow
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblRemoteConfigHost = new System.Windows.Forms.Label();
            this.txtRemoteConfigHost = new System.Windows.Forms.TextBox();
            this.lblSyncPort = new System.Windows.Forms.Label();
            this.txtSyncPort = new System.Windows.Forms.TextBox();
            this.lblMCPPort = new System.Windows.Forms.Label();
            this.txtMCPPort = new System.Windows.Forms.TextBox();
            this.lblHttpPort = new System.Windows.Forms.Label();
            this.txtHttpPort = new System.Windows.Forms.TextBox();
            this.lblNetworkInfo = new System.Windows.Forms.Label();
            this.lblSaveStatus = new System.Windows.Forms.Label();
            this.lblCurrentAddress = new System.Windows.Forms.Label();
            this.btnValidate = new System.Windows.Forms.Button();
            this.btnReset = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // lblRemoteConfigHost
            //
            this.lblRemoteConfigHost.AutoSize = true;
            this.lblRemoteConfigHost.Location = new System.Drawing.Point(30, 30);
            this.lblRemoteConfigHost.Name = "lblRemoteConfigHost";
            this.lblRemoteConfigHost.Size = new System.Drawing.Size(127, 20);
            this.lblRemoteConfigHost.TabIndex = 0;
            this.lblRemoteConfigHost.Text = "配置中心IP:";
            this.lblRemoteConfigHost.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // txtRemoteConfigHost
            //
            this.txtRemoteConfigHost.Location = new System.Drawing.Point(180, 30);
            this.txtRemoteConfigHost.Name = "txtRemoteConfigHost";
            this.txtRemoteConfigHost.Size = new System.Drawing.Size(200, 27);
            this.txtRemoteConfigHost.TabIndex = 1;
            //
            // lblSyncPort
            //
            this.lblSyncPort.AutoSize = true;
            this.lblSyncPort.Location = new System.Drawing.Point(30, 75);
            this.lblSyncPort.Name = "lblSyncPort";
            this.lblSyncPort.Size = new System.Drawing.Size(127, 20);
            this.lblSyncPort.TabIndex = 2;
            this.lblSyncPort.Text = "同步服务器端口:";
            this.lblSyncPort.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // txtSyncPort
            //
            this.txtSyncPort.Location = new System.Drawing.Point(180, 75);
            this.txtSyncPort.Name = "txtSyncPort";
            this.txtSyncPort.Size = new System.Drawing.Size(200, 27);
            this.txtSyncPort.TabIndex = 3;
            //
            // lblMCPPort
            //
            this.lblMCPPort.AutoSize = true;
            this.lblMCPPort.Location = new System.Drawing.Point(30, 120);
            this.lblMCPPort.Name = "lblMCPPort";
            this.lblMCPPort.Size = new System.Drawing.Size(107, 20);
            this.lblMCPPort.TabIndex = 4;
            this.lblMCPPort.Text = "MCP 服务器端口:";
            this.lblMCPPort.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // txtMCPPort
            //
            this.txtMCPPort.Location = new System.Drawing.Point(180, 120);
            this.txtMCPPort.Name = "txtMCPPort";
            this.txtMCPPort.Size = new System.Drawing.Size(200, 27);
            this.txtMCPPort.TabIndex = 5;
            //
            // lblHttpPort
            //
            this.lblHttpPort.AutoSize = true;
            this.lblHttpPort.Location = new System.Drawing.Point(30, 165);
            this.lblHttpPort.Name = "lblHttpPort";
            this.lblHttpPort.Size = new System.Drawing.Size(103, 20);
            this.lblHttpPort.TabIndex = 6;
            this.lblHttpPort.Text = "HTTP 日志端口:";
            this.lblHttpPort.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // txtHttpPort
            //
            this.txtHttpPort.Location = new System.Drawing.Point(180, 165);
            this.txtHttpPort.Name = "txtHttpPort";
            this.txtHttpPort.Size = new System.Drawing.Size(200, 27);
            this.txtHttpPort.TabIndex = 7;
            //
            // lblNetworkInfo
            //
            this.lblNetworkInfo.AutoSize = true;
            this.lblNetworkInfo.Font = new System.Drawing.Font("Microsoft YaHei", 8.5F, System.Drawing.FontStyle.Italic);
            this.lblNetworkInfo.ForeColor = System.Drawing.Color.Gray;
            this.lblNetworkInfo.Location = new System.Drawing.Point(30, 210);
            this.lblNetworkInfo.Name = "lblNetworkInfo";
            this.lblNetworkInfo.Size = new System.Drawing.Size(281, 19);
            this.lblNetworkInfo.TabIndex = 8;
            this.lblNetworkInfo.Text = "默认端口: 5050/6060/5051";
            this.lblNetworkInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // lblSaveStatus
            //
            this.lblSaveStatus.AutoSize = true;
            this.lblSaveStatus.Location = new System.Drawing.Point(30, 245);
            this.lblSaveStatus.Name = "lblSaveStatus";
            this.lblSaveStatus.Size = new System.Drawing.Size(0, 20);
            this.lblSaveStatus.TabIndex = 9;
            this.lblSaveStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // lblCurrentAddress
            //
            this.lblCurrentAddress.AutoSize = true;
            this.lblCurrentAddress.Font = new System.Drawing.Font("Microsoft YaHei", 8.5F, System.Drawing.FontStyle.Italic);
            this.lblCurrentAddress.ForeColor = System.Drawing.Color.Gray;
            this.lblCurrentAddress.Location = new System.Drawing.Point(30, 315);
            this.lblCurrentAddress.Name = "lblCurrentAddress";
            this.lblCurrentAddress.Size = new System.Drawing.Size(56, 19);
            this.lblCurrentAddress.TabIndex = 14;
            this.lblCurrentAddress.Text = "加载中...";
            this.lblCurrentAddress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // btnValidate
            //
            this.btnValidate.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.btnValidate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnValidate.Location = new System.Drawing.Point(30, 280);
            this.btnValidate.Name = "btnValidate";
            this.btnValidate.Size = new System.Drawing.Size(85, 30);
            this.btnValidate.TabIndex = 10;
            this.btnValidate.Text = "验证端口";
            this.btnValidate.UseVisualStyleBackColor = false;
            this.btnValidate.Click += new System.EventHandler(this.btnValidate_Click);
            //
            // btnReset
            //
            this.btnReset.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.btnReset.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnReset.Location = new System.Drawing.Point(125, 280);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(85, 30);
            this.btnReset.TabIndex = 11;
            this.btnReset.Text = "重置端口";
            this.btnReset.UseVisualStyleBackColor = false;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            //
            // btnOK
            //
            this.btnOK.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
            this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnOK.ForeColor = System.Drawing.Color.White;
            this.btnOK.Location = new System.Drawing.Point(220, 280);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(85, 30);
            this.btnOK.TabIndex = 12;
            this.btnOK.Text = "确定";
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            //
            // btnCancel
            //
            this.btnCancel.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Location = new System.Drawing.Point(315, 280);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 30);
            this.btnCancel.TabIndex = 13;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            //
            // PortConfigWindow
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(434, 340);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnReset);
            this.Controls.Add(this.btnValidate);
            this.Controls.Add(this.lblCurrentAddress);
            this.Controls.Add(this.lblSaveStatus);
            this.Controls.Add(this.lblNetworkInfo);
            this.Controls.Add(this.txtHttpPort);
            this.Controls.Add(this.lblHttpPort);
            this.Controls.Add(this.txtMCPPort);
            this.Controls.Add(this.lblMCPPort);
            this.Controls.Add(this.txtSyncPort);
            this.Controls.Add(this.lblSyncPort);
            this.Controls.Add(this.txtRemoteConfigHost);
            this.Controls.Add(this.lblRemoteConfigHost);
            this.Font = new System.Drawing.Font("Microsoft YaHei", 9.5F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PortConfigWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "端口配置";
            this.Load += new System.EventHandler(this.PortConfigWindow_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label lblRemoteConfigHost;
        private System.Windows.Forms.TextBox txtRemoteConfigHost;
        private System.Windows.Forms.Label lblSyncPort;
        private System.Windows.Forms.TextBox txtSyncPort;
        private System.Windows.Forms.Label lblMCPPort;
        private System.Windows.Forms.TextBox txtMCPPort;
        private System.Windows.Forms.Label lblHttpPort;
        private System.Windows.Forms.TextBox txtHttpPort;
        private System.Windows.Forms.Label lblNetworkInfo;
        private System.Windows.Forms.Label lblSaveStatus;
        private System.Windows.Forms.Label lblCurrentAddress;
        private System.Windows.Forms.Button btnValidate;
        private System.Windows.Forms.Button btnReset;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
    }
}
