namespace ZalvoTro.MonitorApp
{
	using ZalvoTro.Lib;
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public partial class KeyInputForm : Form
	{
		/// <summary>
		/// Raised once a key has been sent to the service. The form stays open; the monitor
		/// closes it when the service no longer asks for a key.
		/// </summary>
		public event EventHandler KeySubmitted;

		public KeyInputForm(bool keyRefused)
		{
			InitializeComponent();
			if (keyRefused)
			{
				ShowMessage("The server declined the last key. A new registration is required.", Color.Red);
			}
		}

		private void ShowMessage(string message, Color color)
		{
			MessageLabel.Text = message;
			MessageLabel.ForeColor = color;
		}

		private async void RegisterButton_Click(object sender, EventArgs e)
		{
			var manager = ServiceConnectManager.Current;
			var key = KeyTextBox.Text.Trim();
			var name = NameTextBox.Text.Trim();

			// The same checks as the command line tool makes before registering.
			if (key.Length < 5 || key.Length > 50)
			{
				ShowMessage("Invalid key.", Color.Red);
				return;
			}
			if (!manager.IsServerNameValid(name))
			{
				ShowMessage("Invalid name. Use Latin letters, numbers, dashes, underscores or spaces only, 3-32 characters.", Color.Red);
				return;
			}

			ShowMessage("Registering your server. Please wait...", Color.Black);
			RegisterButton.Enabled = false;
			try
			{
				await manager.RegisterServer(key, name);
			}
			catch (Exception ex)
			{
				ShowMessage("Registration failed. " + ex.Message, Color.Red);
				return;
			}
			finally
			{
				RegisterButton.Enabled = true;
			}

			KeySubmitted?.Invoke(this, EventArgs.Empty);
		}
	}
}
