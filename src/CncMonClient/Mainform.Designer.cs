namespace CncMonClient
{
    partial class Mainform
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Mainform));
            this.tmrGST = new System.Windows.Forms.Timer(this.components);
            this.lblInstallation = new System.Windows.Forms.Label();
            this.lblActions = new System.Windows.Forms.Label();
            this.ilIcons = new System.Windows.Forms.ImageList(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnLogs = new System.Windows.Forms.Button();
            this.btnReload = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.tmrReload = new System.Windows.Forms.Timer(this.components);
            this.tmrSystem = new System.Windows.Forms.Timer(this.components);
            this.tmrRetryConnect = new System.Windows.Forms.Timer(this.components);
            this.lstLog = new System.Windows.Forms.ListBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pnlRight = new System.Windows.Forms.Panel();
            this.lvMachines = new DoubleBufferedListView();
            this.panel3 = new System.Windows.Forms.Panel();
            this.pbProgress = new SimpleProgressBar();
            this.pbIcon = new DoubleBufferedPictureBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.pnlRight.SuspendLayout();
            this.panel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // tmrGST
            // 
            this.tmrGST.Interval = 2000;
            this.tmrGST.Tick += new System.EventHandler(this.tmrGST_Tick);
            // 
            // lblInstallation
            // 
            this.lblInstallation.Dock = System.Windows.Forms.DockStyle.Left;
            this.lblInstallation.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblInstallation.Location = new System.Drawing.Point(0, 0);
            this.lblInstallation.Name = "lblInstallation";
            this.lblInstallation.Size = new System.Drawing.Size(281, 38);
            this.lblInstallation.TabIndex = 0;
            this.lblInstallation.Text = "1234-5678-9012-3456";
            this.lblInstallation.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblInstallation.Click += new System.EventHandler(this.lblInstallation_Click);
            // 
            // lblActions
            // 
            this.lblActions.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblActions.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.lblActions.Location = new System.Drawing.Point(0, 0);
            this.lblActions.Name = "lblActions";
            this.lblActions.Size = new System.Drawing.Size(707, 55);
            this.lblActions.TabIndex = 2;
            this.lblActions.Text = "?";
            this.lblActions.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ilIcons
            // 
            this.ilIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilIcons.ImageStream")));
            this.ilIcons.TransparentColor = System.Drawing.Color.Transparent;
            this.ilIcons.Images.SetKeyName(0, "download-network.png");
            this.ilIcons.Images.SetKeyName(1, "minus-network.png");
            this.ilIcons.Images.SetKeyName(2, "close-network.png");
            this.ilIcons.Images.SetKeyName(3, "check-network.png");
            this.ilIcons.Images.SetKeyName(4, "plus-network.png");
            this.ilIcons.Images.SetKeyName(5, "play-network.png");
            this.ilIcons.Images.SetKeyName(6, "help-network.png");
            this.ilIcons.Images.SetKeyName(7, "network-off.png");
            this.ilIcons.Images.SetKeyName(8, "network.png");
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnLogs);
            this.panel1.Controls.Add(this.btnReload);
            this.panel1.Controls.Add(this.button3);
            this.panel1.Controls.Add(this.button2);
            this.panel1.Controls.Add(this.button1);
            this.panel1.Controls.Add(this.lblInstallation);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(707, 38);
            this.panel1.TabIndex = 6;
            // 
            // btnLogs
            // 
            this.btnLogs.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnLogs.FlatAppearance.BorderSize = 0;
            this.btnLogs.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLogs.Image = global::CncMonClient.Properties.Resources.text_box_multiple_outline;
            this.btnLogs.Location = new System.Drawing.Point(367, 0);
            this.btnLogs.Name = "btnLogs";
            this.btnLogs.Size = new System.Drawing.Size(68, 38);
            this.btnLogs.TabIndex = 5;
            this.btnLogs.Text = " ";
            this.btnLogs.UseVisualStyleBackColor = true;
            this.btnLogs.Click += new System.EventHandler(this.btnLogs_Click);
            // 
            // btnReload
            // 
            this.btnReload.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnReload.FlatAppearance.BorderSize = 0;
            this.btnReload.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnReload.Image = global::CncMonClient.Properties.Resources.sync;
            this.btnReload.Location = new System.Drawing.Point(435, 0);
            this.btnReload.Name = "btnReload";
            this.btnReload.Size = new System.Drawing.Size(68, 38);
            this.btnReload.TabIndex = 4;
            this.btnReload.Text = " ";
            this.btnReload.UseVisualStyleBackColor = true;
            this.btnReload.Click += new System.EventHandler(this.btnReload_Click);
            // 
            // button3
            // 
            this.button3.Dock = System.Windows.Forms.DockStyle.Right;
            this.button3.FlatAppearance.BorderSize = 0;
            this.button3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button3.Image = global::CncMonClient.Properties.Resources.web;
            this.button3.Location = new System.Drawing.Point(503, 0);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(68, 38);
            this.button3.TabIndex = 3;
            this.button3.Text = " ";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button2
            // 
            this.button2.Dock = System.Windows.Forms.DockStyle.Right;
            this.button2.Enabled = false;
            this.button2.FlatAppearance.BorderSize = 0;
            this.button2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button2.Image = global::CncMonClient.Properties.Resources.bell;
            this.button2.Location = new System.Drawing.Point(571, 0);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(68, 38);
            this.button2.TabIndex = 2;
            this.button2.Text = " ";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.Dock = System.Windows.Forms.DockStyle.Right;
            this.button1.FlatAppearance.BorderSize = 0;
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button1.Image = global::CncMonClient.Properties.Resources.account;
            this.button1.Location = new System.Drawing.Point(639, 0);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(68, 38);
            this.button1.TabIndex = 1;
            this.button1.Text = " ";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // tmrReload
            // 
            this.tmrReload.Interval = 2000;
            this.tmrReload.Tick += new System.EventHandler(this.tmrReload_Tick);
            // 
            // tmrSystem
            // 
            this.tmrSystem.Interval = 30000;
            this.tmrSystem.Tick += new System.EventHandler(this.tmrSystem_Tick);
            // 
            // tmrRetryConnect
            // 
            this.tmrRetryConnect.Interval = 10000;
            this.tmrRetryConnect.Tick += new System.EventHandler(this.tmrRetryConnect_Tick);
            // 
            // lstLog
            // 
            this.lstLog.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lstLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lstLog.FormattingEnabled = true;
            this.lstLog.Location = new System.Drawing.Point(0, 117);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new System.Drawing.Size(557, 212);
            this.lstLog.TabIndex = 7;
            this.lstLog.Visible = false;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.SystemColors.MenuText;
            this.panel2.Controls.Add(this.lblActions);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 367);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(707, 55);
            this.panel2.TabIndex = 9;
            // 
            // pnlRight
            // 
            this.pnlRight.Controls.Add(this.lstLog);
            this.pnlRight.Controls.Add(this.lvMachines);
            this.pnlRight.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlRight.Location = new System.Drawing.Point(150, 38);
            this.pnlRight.Name = "pnlRight";
            this.pnlRight.Size = new System.Drawing.Size(557, 329);
            this.pnlRight.TabIndex = 11;
            // 
            // lvMachines
            // 
            this.lvMachines.BackColor = System.Drawing.SystemColors.ControlDark;
            this.lvMachines.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvMachines.HideSelection = false;
            this.lvMachines.LargeImageList = this.ilIcons;
            this.lvMachines.Location = new System.Drawing.Point(0, 0);
            this.lvMachines.Name = "lvMachines";
            this.lvMachines.Size = new System.Drawing.Size(557, 329);
            this.lvMachines.TabIndex = 4;
            this.lvMachines.UseCompatibleStateImageBehavior = false;
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.SystemColors.Control;
            this.panel3.Controls.Add(this.pbProgress);
            this.panel3.Controls.Add(this.pbIcon);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel3.Location = new System.Drawing.Point(0, 38);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(150, 329);
            this.panel3.TabIndex = 12;
            // 
            // pbProgress
            // 
            this.pbProgress.BorderColor = System.Drawing.Color.Green;
            this.pbProgress.BorderWidth = 1;
            this.pbProgress.Dock = System.Windows.Forms.DockStyle.Top;
            this.pbProgress.Location = new System.Drawing.Point(0, 150);
            this.pbProgress.Maximum = 100;
            this.pbProgress.Minimum = 0;
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
            this.pbProgress.ProgressBarColor = System.Drawing.Color.Green;
            this.pbProgress.Size = new System.Drawing.Size(150, 5);
            this.pbProgress.TabIndex = 8;
            this.pbProgress.Value = 100;
            // 
            // pbIcon
            // 
            this.pbIcon.Dock = System.Windows.Forms.DockStyle.Top;
            this.pbIcon.Location = new System.Drawing.Point(0, 0);
            this.pbIcon.Name = "pbIcon";
            this.pbIcon.Size = new System.Drawing.Size(150, 150);
            this.pbIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbIcon.TabIndex = 3;
            this.pbIcon.TabStop = false;
            this.pbIcon.DoubleClick += new System.EventHandler(this.pbIcon_DoubleClick);
            // 
            // Mainform
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.ClientSize = new System.Drawing.Size(707, 422);
            this.Controls.Add(this.pnlRight);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Mainform";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "CncMon VELRENIA";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Mainform_FormClosing);
            this.Load += new System.EventHandler(this.Mainform_Load);
            this.Shown += new System.EventHandler(this.Mainform_Shown);
            this.Resize += new System.EventHandler(this.Mainform_Resize);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.pnlRight.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbIcon)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Timer tmrGST;
        private System.Windows.Forms.Label lblInstallation;
        private System.Windows.Forms.Label lblActions;
        private System.Windows.Forms.ImageList ilIcons;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button btnReload;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Timer tmrReload;
        private System.Windows.Forms.Timer tmrSystem;
        private System.Windows.Forms.Timer tmrRetryConnect;
        private DoubleBufferedPictureBox pbIcon;
        private DoubleBufferedListView lvMachines;
        private System.Windows.Forms.ListBox lstLog;
        private SimpleProgressBar pbProgress;
        private System.Windows.Forms.Button btnLogs;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel pnlRight;
        private System.Windows.Forms.Panel panel3;
    }
}
