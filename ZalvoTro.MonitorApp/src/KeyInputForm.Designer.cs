namespace ZalvoTro.MonitorApp
{
	partial class KeyInputForm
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
			this.InfoLabel = new System.Windows.Forms.Label();
			this.KeyLabel = new System.Windows.Forms.Label();
			this.KeyTextBox = new System.Windows.Forms.TextBox();
			this.NameLabel = new System.Windows.Forms.Label();
			this.NameTextBox = new System.Windows.Forms.TextBox();
			this.MessageLabel = new System.Windows.Forms.Label();
			this.RegisterButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// InfoLabel
			// 
			this.InfoLabel.Location = new System.Drawing.Point(12, 9);
			this.InfoLabel.Name = "InfoLabel";
			this.InfoLabel.Size = new System.Drawing.Size(320, 30);
			this.InfoLabel.TabIndex = 0;
			this.InfoLabel.Text = "Enter the Server Registration Key from the ZalvoTro.example portal and a name for this server.";
			// 
			// KeyLabel
			// 
			this.KeyLabel.AutoSize = true;
			this.KeyLabel.Location = new System.Drawing.Point(12, 48);
			this.KeyLabel.Name = "KeyLabel";
			this.KeyLabel.Size = new System.Drawing.Size(89, 13);
			this.KeyLabel.TabIndex = 1;
			this.KeyLabel.Text = "Registration key:";
			// 
			// KeyTextBox
			// 
			this.KeyTextBox.Location = new System.Drawing.Point(12, 64);
			this.KeyTextBox.Name = "KeyTextBox";
			this.KeyTextBox.Size = new System.Drawing.Size(320, 20);
			this.KeyTextBox.TabIndex = 2;
			// 
			// NameLabel
			// 
			this.NameLabel.AutoSize = true;
			this.NameLabel.Location = new System.Drawing.Point(12, 94);
			this.NameLabel.Name = "NameLabel";
			this.NameLabel.Size = new System.Drawing.Size(70, 13);
			this.NameLabel.TabIndex = 3;
			this.NameLabel.Text = "Server name:";
			// 
			// NameTextBox
			// 
			this.NameTextBox.Location = new System.Drawing.Point(12, 110);
			this.NameTextBox.Name = "NameTextBox";
			this.NameTextBox.Size = new System.Drawing.Size(320, 20);
			this.NameTextBox.TabIndex = 4;
			// 
			// MessageLabel
			// 
			this.MessageLabel.ForeColor = System.Drawing.Color.Red;
			this.MessageLabel.Location = new System.Drawing.Point(12, 138);
			this.MessageLabel.Name = "MessageLabel";
			this.MessageLabel.Size = new System.Drawing.Size(320, 30);
			this.MessageLabel.TabIndex = 5;
			// 
			// RegisterButton
			// 
			this.RegisterButton.Location = new System.Drawing.Point(257, 174);
			this.RegisterButton.Name = "RegisterButton";
			this.RegisterButton.Size = new System.Drawing.Size(75, 23);
			this.RegisterButton.TabIndex = 6;
			this.RegisterButton.Text = "Register";
			this.RegisterButton.UseVisualStyleBackColor = true;
			this.RegisterButton.Click += new System.EventHandler(this.RegisterButton_Click);
			// 
			// KeyInputForm
			// 
			this.AcceptButton = this.RegisterButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(344, 209);
			this.Controls.Add(this.RegisterButton);
			this.Controls.Add(this.MessageLabel);
			this.Controls.Add(this.NameTextBox);
			this.Controls.Add(this.NameLabel);
			this.Controls.Add(this.KeyTextBox);
			this.Controls.Add(this.KeyLabel);
			this.Controls.Add(this.InfoLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "KeyInputForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "RenveLor - Register server";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Label InfoLabel;
		private System.Windows.Forms.Label KeyLabel;
		private System.Windows.Forms.TextBox KeyTextBox;
		private System.Windows.Forms.Label NameLabel;
		private System.Windows.Forms.TextBox NameTextBox;
		private System.Windows.Forms.Label MessageLabel;
		private System.Windows.Forms.Button RegisterButton;
	}
}
