namespace ZalvoTro.MonitorApp
{
	partial class RenveLorMainForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RenveLorMainForm));
			this.RefreshTimer = new System.Windows.Forms.Timer(this.components);
			this.FiltersDropdown = new System.Windows.Forms.ComboBox();
			this.filterGroupBox = new System.Windows.Forms.GroupBox();
			this.filterErrorPanel = new System.Windows.Forms.Panel();
			this.FilterLoadingImage = new System.Windows.Forms.PictureBox();
			this.FilterErrorMessage = new System.Windows.Forms.Label();
			this.MainLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
			this.SwitchAppTimer = new System.Windows.Forms.Timer(this.components);
			this.UpdatePanel = new System.Windows.Forms.Panel();
			this.RestartNowButton = new System.Windows.Forms.Button();
			this.UpdateInfoLabel = new System.Windows.Forms.Label();
			this.LoadingPanel = new System.Windows.Forms.Panel();
			this.MainErrorLabel = new System.Windows.Forms.Label();
			this.StartButton = new System.Windows.Forms.Button();
			this.mainWaitImage = new System.Windows.Forms.PictureBox();
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.OpenPortalMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.StopMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.SettingsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.AboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.ExitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.StatusStrip = new System.Windows.Forms.StatusStrip();
			this.DownloadingLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.DownloadingProgressBar = new System.Windows.Forms.ToolStripProgressBar();
			this.VerboseModeLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.WidthPanel = new System.Windows.Forms.Panel();
			this.filterGroupBox.SuspendLayout();
			this.filterErrorPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.FilterLoadingImage)).BeginInit();
			this.MainLayoutPanel.SuspendLayout();
			this.UpdatePanel.SuspendLayout();
			this.LoadingPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.mainWaitImage)).BeginInit();
			this.menuStrip1.SuspendLayout();
			this.StatusStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// RefreshTimer
			// 
			this.RefreshTimer.Enabled = true;
			this.RefreshTimer.Interval = 1000;
			this.RefreshTimer.Tick += new System.EventHandler(this.RefreshTimer_Tick);
			// 
			// FiltersDropdown
			// 
			this.FiltersDropdown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.FiltersDropdown.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FiltersDropdown.FormattingEnabled = true;
			this.FiltersDropdown.Location = new System.Drawing.Point(8, 8);
			this.FiltersDropdown.Name = "FiltersDropdown";
			this.FiltersDropdown.Size = new System.Drawing.Size(304, 24);
			this.FiltersDropdown.TabIndex = 5;
			this.FiltersDropdown.SelectedIndexChanged += new System.EventHandler(this.FiltersDropdown_SelectedIndexChanged);
			// 
			// filterGroupBox
			// 
			this.filterGroupBox.AutoSize = true;
			this.filterGroupBox.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.filterGroupBox.Controls.Add(this.filterErrorPanel);
			this.filterGroupBox.Location = new System.Drawing.Point(8, 38);
			this.filterGroupBox.MinimumSize = new System.Drawing.Size(304, 221);
			this.filterGroupBox.Name = "filterGroupBox";
			this.filterGroupBox.Size = new System.Drawing.Size(304, 221);
			this.filterGroupBox.TabIndex = 6;
			this.filterGroupBox.TabStop = false;
			this.filterGroupBox.Text = "ZalvoTro";
			// 
			// filterErrorPanel
			// 
			this.filterErrorPanel.Controls.Add(this.FilterLoadingImage);
			this.filterErrorPanel.Controls.Add(this.FilterErrorMessage);
			this.filterErrorPanel.Location = new System.Drawing.Point(9, 19);
			this.filterErrorPanel.Name = "filterErrorPanel";
			this.filterErrorPanel.Size = new System.Drawing.Size(289, 183);
			this.filterErrorPanel.TabIndex = 17;
			// 
			// FilterLoadingImage
			// 
			this.FilterLoadingImage.Image = ((System.Drawing.Image)(resources.GetObject("FilterLoadingImage.Image")));
			this.FilterLoadingImage.Location = new System.Drawing.Point(132, 148);
			this.FilterLoadingImage.Name = "FilterLoadingImage";
			this.FilterLoadingImage.Size = new System.Drawing.Size(24, 32);
			this.FilterLoadingImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.FilterLoadingImage.TabIndex = 8;
			this.FilterLoadingImage.TabStop = false;
			// 
			// FilterErrorMessage
			// 
			this.FilterErrorMessage.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FilterErrorMessage.ForeColor = System.Drawing.Color.Black;
			this.FilterErrorMessage.Location = new System.Drawing.Point(3, 4);
			this.FilterErrorMessage.Name = "FilterErrorMessage";
			this.FilterErrorMessage.Size = new System.Drawing.Size(283, 141);
			this.FilterErrorMessage.TabIndex = 0;
			this.FilterErrorMessage.Text = "Error message error, error and one more time error...";
			this.FilterErrorMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// MainLayoutPanel
			// 
			this.MainLayoutPanel.AutoSize = true;
			this.MainLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.MainLayoutPanel.BackColor = System.Drawing.SystemColors.Control;
			this.MainLayoutPanel.Controls.Add(this.FiltersDropdown);
			this.MainLayoutPanel.Controls.Add(this.filterGroupBox);
			this.MainLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.MainLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this.MainLayoutPanel.Location = new System.Drawing.Point(0, 65);
			this.MainLayoutPanel.Name = "MainLayoutPanel";
			this.MainLayoutPanel.Padding = new System.Windows.Forms.Padding(5);
			this.MainLayoutPanel.Size = new System.Drawing.Size(324, 267);
			this.MainLayoutPanel.TabIndex = 8;
			this.MainLayoutPanel.Visible = false;
			this.MainLayoutPanel.WrapContents = false;
			// 
			// SwitchAppTimer
			// 
			this.SwitchAppTimer.Enabled = true;
			this.SwitchAppTimer.Tick += new System.EventHandler(this.SwitchAppTimer_Tick);
			// 
			// UpdatePanel
			// 
			this.UpdatePanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
			this.UpdatePanel.Controls.Add(this.RestartNowButton);
			this.UpdatePanel.Controls.Add(this.UpdateInfoLabel);
			this.UpdatePanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.UpdatePanel.Location = new System.Drawing.Point(0, 24);
			this.UpdatePanel.Name = "UpdatePanel";
			this.UpdatePanel.Size = new System.Drawing.Size(324, 41);
			this.UpdatePanel.TabIndex = 16;
			this.UpdatePanel.Visible = false;
			// 
			// RestartNowButton
			// 
			this.RestartNowButton.Location = new System.Drawing.Point(239, 8);
			this.RestartNowButton.Name = "RestartNowButton";
			this.RestartNowButton.Size = new System.Drawing.Size(82, 23);
			this.RestartNowButton.TabIndex = 16;
			this.RestartNowButton.Text = "Restart now";
			this.RestartNowButton.UseVisualStyleBackColor = true;
			this.RestartNowButton.Click += new System.EventHandler(this.RestartNowButton_Click);
			// 
			// UpdateInfoLabel
			// 
			this.UpdateInfoLabel.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.UpdateInfoLabel.Location = new System.Drawing.Point(7, 4);
			this.UpdateInfoLabel.Name = "UpdateInfoLabel";
			this.UpdateInfoLabel.Size = new System.Drawing.Size(226, 31);
			this.UpdateInfoLabel.TabIndex = 0;
			this.UpdateInfoLabel.Text = "Update available. ZalvoTro will restart in 3:00.";
			// 
			// LoadingPanel
			// 
			this.LoadingPanel.Controls.Add(this.MainErrorLabel);
			this.LoadingPanel.Controls.Add(this.StartButton);
			this.LoadingPanel.Controls.Add(this.mainWaitImage);
			this.LoadingPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.LoadingPanel.Location = new System.Drawing.Point(0, 332);
			this.LoadingPanel.Name = "LoadingPanel";
			this.LoadingPanel.Size = new System.Drawing.Size(324, 153);
			this.LoadingPanel.TabIndex = 5;
			// 
			// MainErrorLabel
			// 
			this.MainErrorLabel.Font = new System.Drawing.Font("Courier New", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.MainErrorLabel.ForeColor = System.Drawing.SystemColors.Desktop;
			this.MainErrorLabel.Location = new System.Drawing.Point(15, 19);
			this.MainErrorLabel.Name = "MainErrorLabel";
			this.MainErrorLabel.Size = new System.Drawing.Size(295, 50);
			this.MainErrorLabel.TabIndex = 16;
			this.MainErrorLabel.Text = "Loading...";
			this.MainErrorLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// StartButton
			// 
			this.StartButton.Location = new System.Drawing.Point(125, 110);
			this.StartButton.Name = "StartButton";
			this.StartButton.Size = new System.Drawing.Size(75, 23);
			this.StartButton.TabIndex = 18;
			this.StartButton.Text = "Start";
			this.StartButton.UseVisualStyleBackColor = true;
			this.StartButton.Visible = false;
			this.StartButton.Click += new System.EventHandler(this.StartButton_Click);
			// 
			// mainWaitImage
			// 
			this.mainWaitImage.Image = ((System.Drawing.Image)(resources.GetObject("mainWaitImage.Image")));
			this.mainWaitImage.Location = new System.Drawing.Point(150, 72);
			this.mainWaitImage.Name = "mainWaitImage";
			this.mainWaitImage.Size = new System.Drawing.Size(24, 32);
			this.mainWaitImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.mainWaitImage.TabIndex = 17;
			this.mainWaitImage.TabStop = false;
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(324, 24);
			this.menuStrip1.TabIndex = 16;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.OpenPortalMenuItem,
            this.StopMenuItem,
            this.SettingsMenuItem,
            this.AboutMenuItem,
            this.toolStripSeparator1,
            this.ExitMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			this.fileToolStripMenuItem.Text = "&File";
			// 
			// OpenPortalMenuItem
			// 
			this.OpenPortalMenuItem.Name = "OpenPortalMenuItem";
			this.OpenPortalMenuItem.Size = new System.Drawing.Size(163, 22);
			this.OpenPortalMenuItem.Text = "Open User Portal";
			this.OpenPortalMenuItem.Click += new System.EventHandler(this.OpenPortalMenuItem_Click);
			// 
			// StopMenuItem
			// 
			this.StopMenuItem.Name = "StopMenuItem";
			this.StopMenuItem.Size = new System.Drawing.Size(163, 22);
			this.StopMenuItem.Text = "Stop";
			this.StopMenuItem.Click += new System.EventHandler(this.StopMenuItem_Click);
			// 
			// SettingsMenuItem
			// 
			this.SettingsMenuItem.Name = "SettingsMenuItem";
			this.SettingsMenuItem.Size = new System.Drawing.Size(163, 22);
			this.SettingsMenuItem.Text = "Settings";
			this.SettingsMenuItem.Click += new System.EventHandler(this.SettingsMenuItem_Click);
			// 
			// AboutMenuItem
			// 
			this.AboutMenuItem.Name = "AboutMenuItem";
			this.AboutMenuItem.Size = new System.Drawing.Size(163, 22);
			this.AboutMenuItem.Text = "About";
			this.AboutMenuItem.Click += new System.EventHandler(this.AboutMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(160, 6);
			// 
			// ExitMenuItem
			// 
			this.ExitMenuItem.Name = "ExitMenuItem";
			this.ExitMenuItem.Size = new System.Drawing.Size(163, 22);
			this.ExitMenuItem.Text = "Exit";
			this.ExitMenuItem.Click += new System.EventHandler(this.ExitMenuItem_Click);
			// 
			// StatusStrip
			// 
			this.StatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.DownloadingLabel,
            this.DownloadingProgressBar,
            this.VerboseModeLabel});
			this.StatusStrip.Location = new System.Drawing.Point(0, 567);
			this.StatusStrip.Name = "StatusStrip";
			this.StatusStrip.Size = new System.Drawing.Size(324, 22);
			this.StatusStrip.SizingGrip = false;
			this.StatusStrip.TabIndex = 0;
			this.StatusStrip.Text = "statusStrip1";
			// 
			// DownloadingLabel
			// 
			this.DownloadingLabel.Name = "DownloadingLabel";
			this.DownloadingLabel.Size = new System.Drawing.Size(78, 17);
			this.DownloadingLabel.Text = "Downloading";
			// 
			// DownloadingProgressBar
			// 
			this.DownloadingProgressBar.Name = "DownloadingProgressBar";
			this.DownloadingProgressBar.Size = new System.Drawing.Size(100, 16);
			this.DownloadingProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			// 
			// VerboseModeLabel
			// 
			this.VerboseModeLabel.ForeColor = System.Drawing.Color.Blue;
			this.VerboseModeLabel.Name = "VerboseModeLabel";
			this.VerboseModeLabel.Size = new System.Drawing.Size(129, 17);
			this.VerboseModeLabel.Spring = true;
			this.VerboseModeLabel.Text = "Verbose mode";
			this.VerboseModeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// WidthPanel
			// 
			// Holds the form's width where autosizing ignores docked controls.
			this.WidthPanel.Location = new System.Drawing.Point(0, 0);
			this.WidthPanel.Name = "WidthPanel";
			this.WidthPanel.Size = new System.Drawing.Size(324, 0);
			// 
			// RenveLorMainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.ClientSize = new System.Drawing.Size(324, 589);
			this.Controls.Add(this.StatusStrip);
			this.Controls.Add(this.LoadingPanel);
			this.Controls.Add(this.MainLayoutPanel);
			this.Controls.Add(this.UpdatePanel);
			this.Controls.Add(this.menuStrip1);
			this.Controls.Add(this.WidthPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip1;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(340, 39);
			this.Name = "RenveLorMainForm";
			this.ShowInTaskbar = false;
			this.Text = "RenveLor";
			this.TopMost = true;
			this.Resize += new System.EventHandler(this.RenveLorMainForm_Resize);
			this.filterGroupBox.ResumeLayout(false);
			this.filterErrorPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.FilterLoadingImage)).EndInit();
			this.MainLayoutPanel.ResumeLayout(false);
			this.MainLayoutPanel.PerformLayout();
			this.UpdatePanel.ResumeLayout(false);
			this.LoadingPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.mainWaitImage)).EndInit();
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.StatusStrip.ResumeLayout(false);
			this.StatusStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Timer RefreshTimer;
		private System.Windows.Forms.ComboBox FiltersDropdown;
		private System.Windows.Forms.GroupBox filterGroupBox;
		private System.Windows.Forms.Label FilterErrorMessage;
		private System.Windows.Forms.FlowLayoutPanel MainLayoutPanel;
		private System.Windows.Forms.Timer SwitchAppTimer;
		private System.Windows.Forms.Panel UpdatePanel;
		private System.Windows.Forms.Button RestartNowButton;
		private System.Windows.Forms.Label UpdateInfoLabel;
		private System.Windows.Forms.Panel LoadingPanel;
		private System.Windows.Forms.Panel filterErrorPanel;
		private System.Windows.Forms.PictureBox FilterLoadingImage;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem StopMenuItem;
		private System.Windows.Forms.ToolStripMenuItem OpenPortalMenuItem;
		private System.Windows.Forms.ToolStripMenuItem SettingsMenuItem;
		private System.Windows.Forms.ToolStripMenuItem AboutMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem ExitMenuItem;
		private System.Windows.Forms.StatusStrip StatusStrip;
		private System.Windows.Forms.ToolStripStatusLabel DownloadingLabel;
		private System.Windows.Forms.ToolStripProgressBar DownloadingProgressBar;
		private System.Windows.Forms.ToolStripStatusLabel VerboseModeLabel;
		private System.Windows.Forms.Label MainErrorLabel;
		private System.Windows.Forms.Button StartButton;
		private System.Windows.Forms.PictureBox mainWaitImage;
		private System.Windows.Forms.Panel WidthPanel;
	}
}
