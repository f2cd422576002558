namespace ZalvoTro.MonitorApp
{
	partial class SettingsForm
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
			this.NameLabel = new System.Windows.Forms.Label();
			this.NameTextBox = new System.Windows.Forms.TextBox();
			this.VerboseCheckBox = new System.Windows.Forms.CheckBox();
			this.UpdatesCheckBox = new System.Windows.Forms.CheckBox();
			this.MessageLabel = new System.Windows.Forms.Label();
			this.SaveSettingsButton = new System.Windows.Forms.Button();
			this.CancelSettingsButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// NameLabel
			// 
			this.NameLabel.AutoSize = true;
			this.NameLabel.Location = new System.Drawing.Point(12, 9);
			this.NameLabel.Name = "NameLabel";
			this.NameLabel.Size = new System.Drawing.Size(70, 13);
			this.NameLabel.TabIndex = 0;
			this.NameLabel.Text = "Server name:";
			// 
			// NameTextBox
			// 
			this.NameTextBox.Location = new System.Drawing.Point(12, 25);
			this.NameTextBox.Name = "NameTextBox";
			this.NameTextBox.Size = new System.Drawing.Size(320, 20);
			this.NameTextBox.TabIndex = 1;
			// 
			// VerboseCheckBox
			// 
			this.VerboseCheckBox.AutoSize = true;
			this.VerboseCheckBox.Location = new System.Drawing.Point(12, 55);
			this.VerboseCheckBox.Name = "VerboseCheckBox";
			this.VerboseCheckBox.Size = new System.Drawing.Size(91, 17);
			this.VerboseCheckBox.TabIndex = 2;
			this.VerboseCheckBox.Text = "Verbose mode";
			this.VerboseCheckBox.UseVisualStyleBackColor = true;
			// 
			// UpdatesCheckBox
			// 
			this.UpdatesCheckBox.AutoSize = true;
			this.UpdatesCheckBox.Location = new System.Drawing.Point(12, 78);
			this.UpdatesCheckBox.Name = "UpdatesCheckBox";
			this.UpdatesCheckBox.Size = new System.Drawing.Size(112, 17);
			this.UpdatesCheckBox.TabIndex = 3;
			this.UpdatesCheckBox.Text = "Automatic updates";
			this.UpdatesCheckBox.UseVisualStyleBackColor = true;
			// 
			// MessageLabel
			// 
			this.MessageLabel.ForeColor = System.Drawing.Color.Red;
			this.MessageLabel.Location = new System.Drawing.Point(12, 101);
			this.MessageLabel.Name = "MessageLabel";
			this.MessageLabel.Size = new System.Drawing.Size(320, 30);
			this.MessageLabel.TabIndex = 4;
			// 
			// SaveSettingsButton
			// 
			this.SaveSettingsButton.Location = new System.Drawing.Point(176, 137);
			this.SaveSettingsButton.Name = "SaveSettingsButton";
			this.SaveSettingsButton.Size = new System.Drawing.Size(75, 23);
			this.SaveSettingsButton.TabIndex = 5;
			this.SaveSettingsButton.Text = "Save";
			this.SaveSettingsButton.UseVisualStyleBackColor = true;
			this.SaveSettingsButton.Click += new System.EventHandler(this.SaveSettingsButton_Click);
			// 
			// CancelSettingsButton
			// 
			this.CancelSettingsButton.Location = new System.Drawing.Point(257, 137);
			this.CancelSettingsButton.Name = "CancelSettingsButton";
			this.CancelSettingsButton.Size = new System.Drawing.Size(75, 23);
			this.CancelSettingsButton.TabIndex = 6;
			this.CancelSettingsButton.Text = "Cancel";
			this.CancelSettingsButton.UseVisualStyleBackColor = true;
			this.CancelSettingsButton.Click += new System.EventHandler(this.CancelSettingsButton_Click);
			// 
			// SettingsForm
			// 
			this.AcceptButton = this.SaveSettingsButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.CancelSettingsButton;
			this.ClientSize = new System.Drawing.Size(344, 172);
			this.Controls.Add(this.CancelSettingsButton);
			this.Controls.Add(this.SaveSettingsButton);
			this.Controls.Add(this.MessageLabel);
			this.Controls.Add(this.UpdatesCheckBox);
			this.Controls.Add(this.VerboseCheckBox);
			this.Controls.Add(this.NameTextBox);
			this.Controls.Add(this.NameLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingsForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "RenveLor Settings";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Label NameLabel;
		private System.Windows.Forms.TextBox NameTextBox;
		private System.Windows.Forms.CheckBox VerboseCheckBox;
		private System.Windows.Forms.CheckBox UpdatesCheckBox;
		private System.Windows.Forms.Label MessageLabel;
		private System.Windows.Forms.Button SaveSettingsButton;
		private System.Windows.Forms.Button CancelSettingsButton;
	}
}
