/*
 * Edits the server name, verbose flag and updates flag held by the shared ServiceConnectManager:
 * the constructor fills the controls from it, and Save checks the trimmed name, passes all three
 * values to ChangeSettings and closes the form only if that succeeds.
 */
namespace ZalvoTro.MonitorApp
{
	using ZalvoTro.Lib;
	using System;
	using System.Windows.Forms;

	public partial class SettingsForm : Form
	{
		private readonly ServiceConnectManager manager = ServiceConnectManager.Current;

		public SettingsForm()
		{
			InitializeComponent();
			// The values are those of the monitor's last refresh.
			NameTextBox.Text = manager.ServerName;
			VerboseCheckBox.Checked = manager.IsVerbose;
			UpdatesCheckBox.Checked = manager.IsUpdatesEnabled;
		}

		private async void SaveSettingsButton_Click(object sender, EventArgs e)
		{
			var name = NameTextBox.Text.Trim();
			if (!manager.IsServerNameValid(name))
			{
				MessageLabel.Text = "Invalid name. Use Latin letters, numbers, dashes, underscores or spaces only, 3-32 characters.";
				return;
			}

			// Disabled during the await so a second click cannot start another save; only the
			// failure path enables it again, since success closes the form.
			SaveSettingsButton.Enabled = false;
			try
			{
				await manager.ChangeSettings(name, VerboseCheckBox.Checked, UpdatesCheckBox.Checked);
			}
			catch (Exception ex)
			{
				MessageLabel.Text = "Failed to save the settings. " + ex.Message;
				SaveSettingsButton.Enabled = true;
				return;
			}
			Close();
		}

		private void CancelSettingsButton_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
