namespace Telmetra.Tray
{
    partial class MainForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.mnuTray = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.startBackupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pauseBackupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resumeBackupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.abortBackupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.closeTrayAppToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.aboutTelmetraToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusTimer = new System.Windows.Forms.Timer(this.components);
            this.mnuTray.SuspendLayout();
            this.SuspendLayout();
            // 
            // trayIcon
            // 
            this.trayIcon.ContextMenuStrip = this.mnuTray;
            this.trayIcon.Text = "Telmetra";
            this.trayIcon.Visible = true;
            this.trayIcon.BalloonTipClicked += new System.EventHandler(this.trayIcon_BalloonTipClicked);
            this.trayIcon.DoubleClick += new System.EventHandler(this.trayIcon_DoubleClick);
            // 
            // mnuTray
            // 
            this.mnuTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startBackupToolStripMenuItem,
            this.pauseBackupToolStripMenuItem,
            this.resumeBackupToolStripMenuItem,
            this.abortBackupToolStripMenuItem,
            this.toolStripMenuItem2,
            this.closeTrayAppToolStripMenuItem,
            this.toolStripMenuItem3,
            this.aboutTelmetraToolStripMenuItem});
            this.mnuTray.Name = "mnuTray";
            this.mnuTray.Size = new System.Drawing.Size(160, 148);
            this.mnuTray.Opening += new System.ComponentModel.CancelEventHandler(this.mnuTray_Opening);
            // 
            // startBackupToolStripMenuItem
            // 
            this.startBackupToolStripMenuItem.Name = "startBackupToolStripMenuItem";
            this.startBackupToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.startBackupToolStripMenuItem.Text = "Start Backup";
            this.startBackupToolStripMenuItem.Click += new System.EventHandler(this.startBackupToolStripMenuItem_Click);
            // 
            // pauseBackupToolStripMenuItem
            // 
            this.pauseBackupToolStripMenuItem.Name = "pauseBackupToolStripMenuItem";
            this.pauseBackupToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.pauseBackupToolStripMenuItem.Text = "Pause Backup";
            this.pauseBackupToolStripMenuItem.Click += new System.EventHandler(this.pauseBackupToolStripMenuItem_Click);
            // 
            // resumeBackupToolStripMenuItem
            // 
            this.resumeBackupToolStripMenuItem.Name = "resumeBackupToolStripMenuItem";
            this.resumeBackupToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.resumeBackupToolStripMenuItem.Text = "Resume Backup";
            this.resumeBackupToolStripMenuItem.Visible = false;
            this.resumeBackupToolStripMenuItem.Click += new System.EventHandler(this.resumeBackupToolStripMenuItem_Click);
            // 
            // abortBackupToolStripMenuItem
            // 
            this.abortBackupToolStripMenuItem.Name = "abortBackupToolStripMenuItem";
            this.abortBackupToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.abortBackupToolStripMenuItem.Text = "Abort Backup";
            this.abortBackupToolStripMenuItem.Click += new System.EventHandler(this.abortBackupToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(156, 6);
            // 
            // closeTrayAppToolStripMenuItem
            // 
            this.closeTrayAppToolStripMenuItem.Name = "closeTrayAppToolStripMenuItem";
            this.closeTrayAppToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.closeTrayAppToolStripMenuItem.Text = "Close Tray App";
            this.closeTrayAppToolStripMenuItem.Click += new System.EventHandler(this.closeTrayAppToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(156, 6);
            // 
            // aboutTelmetraToolStripMenuItem
            // 
            this.aboutTelmetraToolStripMenuItem.Name = "aboutTelmetraToolStripMenuItem";
            this.aboutTelmetraToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.aboutTelmetraToolStripMenuItem.Text = "About Telmetra ...";
            this.aboutTelmetraToolStripMenuItem.Click += new System.EventHandler(this.aboutTelmetraToolStripMenuItem_Click);
            // 
            // statusTimer
            // 
            this.statusTimer.Interval = 200;
            this.statusTimer.Tick += new System.EventHandler(this.statusTimer_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Telmetra";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.mnuTray.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.NotifyIcon trayIcon;
        private System.Windows.Forms.Timer statusTimer;
        private System.Windows.Forms.ContextMenuStrip mnuTray;
        private System.Windows.Forms.ToolStripMenuItem startBackupToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pauseBackupToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem resumeBackupToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem abortBackupToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem aboutTelmetraToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem closeTrayAppToolStripMenuItem;
    }
}
