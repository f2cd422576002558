/*
 * Runs a tray-resident status window over the shared ServiceConnectManager. The designer's
 * one-second RefreshTimer calls RefreshMan, which mirrors the manager's state into menu
 * enablement, tray icon, title, a status-or-main layout, the filter dropdown, per-filter rows and
 * an update banner. Closing only hides the window unless needExit is set first; the Exit menu, the
 * updater launch and a global mutex owned by another process set it. A second timer watches named
 * mutexes so other processes can ask for the window or an exit. Filter details go into at most
 * MAX_PAR_COUNT reusable label rows kept in Rows, which RefreshFilter rewrites in order and clears
 * after the last used one.
 */
namespace ZalvoTro.MonitorApp
{
	using ZalvoTro.Lib;
	using ZalvoTro.MonitorApp.Properties;
	using Microsoft.Win32;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Security.Principal;
	using System.Security.Permissions;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Forms;

	public partial class RenveLorMainForm : Form
	{
		private const string DASHBOARD_URL = "https://beta.zalvotro.example/UserPortal/Dashboard";

		private readonly NotifyIcon notifyIcon;
		private readonly ContextMenu menu;
		private readonly MenuItem MenuStopService;
		private readonly MenuItem MenuSettings;
		private readonly ServiceConnectManager manager;
		/// <summary>
		/// Read by OnClosing: while false, a close only hides the window, so each exit path sets it
		/// before calling Close or Application.Exit.
		/// </summary>
		private bool needExit;
		/// <summary>
		/// Non-null only while the key window is open, because its FormClosed handler clears it;
		/// RefreshMan reads a non-null value as a key window that is no longer needed.
		/// </summary>
		private KeyInputForm keyInputForm;
		/// <summary>
		/// Keeps at most one settings window; cleared by that window's FormClosed handler.
		/// </summary>
		private SettingsForm settingsForm;

		/// <summary>
		/// Cap on filter rows: stats, plus one title row and the rule actions. SetRow and ClearRow
		/// ignore indexes at or past it, so extra entries are not shown.
		/// </summary>
		private const int MAX_PAR_COUNT = 12;

		public RenveLorMainForm()
		{
			InitializeComponent();
			UpdatePanel.Visible = false;
			// Puts the message panel at the front of the group box, so when shown it covers stat
			// rows left over from an earlier refresh.
			filterErrorPanel.BringToFront();

			// The tray icon is created inside this container, which the Dispose override disposes.
			components = new Container();
			menu = new ContextMenu();
			// Shows the pending icon until the first refresh picks one.
			notifyIcon = new NotifyIcon(components) { Icon = IconPending };
			manager = ServiceConnectManager.Current;

			MenuStopService = new MenuItem("Stop", StopService);
			MenuSettings = new MenuItem("Settings", ShowSettings);

			menu.MenuItems.Add(new MenuItem("Open", OnOpenMonitor));
			menu.MenuItems.Add(MenuStopService);
			menu.MenuItems.Add(MenuSettings);
			menu.MenuItems.Add(new MenuItem("About", ShowAboutInfo));
			menu.MenuItems.Add(new MenuItem("Exit", ExitMonitor));

			notifyIcon.ContextMenu = menu;
			notifyIcon.Text = "RenveLor";
			notifyIcon.Visible = true;
			// A click on the tray icon takes the same path as the Open item, so it shows the key
			// window instead while a key is still needed.
			notifyIcon.Click += OnOpenMonitor;

			// Manual placement lets RenveLorMainForm_Resize pin the window to the primary screen's
			// bottom-right corner.
			StartPosition = FormStartPosition.Manual;
			TopMost = true;
			ShowInTaskbar = false;

			// Refreshes at once rather than waiting for the first timer tick; RefreshMan is async
			// void, so the constructor returns before it completes.
			RefreshMan();
		}

		/// <summary>
		/// Lists one version per line; Aggregate needs at least one version string, as it throws on
		/// an empty sequence.
		/// </summary>
		private void ShowAboutInfo(object sender, EventArgs e) =>
			MessageBox.Show(
				"ZalvoTro\r\nCopyright © ZalvoTro.example, 2022\r\n\n" +
				ServiceConnectManager.GetVersions().Aggregate((a, b) => a + "\r\n" + b),
				"About ZalvoTro",
				MessageBoxButtons.OK,
				MessageBoxIcon.Information);

		/// <summary>
		/// Closes only this window, not the service; needExit is set so OnClosing lets the close
		/// through.
		/// </summary>
		private void ExitMonitor(object sender, EventArgs e)
		{
			if (MessageBox.Show("Are you sure want to exit the RenveLor? (this doesn't stop filtering)",
				"Confirm exit", MessageBoxButtons.OKCancel) == DialogResult.OK)
			{
				needExit = true;
				Close();
			}
		}

		/// <summary>
		/// Replaces the update banner and main panel with the status panel. Start is re-enabled on
		/// every call, undoing the disable in StartButton_Click.
		/// </summary>
		private void ShowLoadingLayout(string message, bool showWaitingWheel, bool showStartButton)
		{
			UpdatePanel.Visible = false;
			MainLayoutPanel.Visible = false;
			LoadingPanel.Visible = true;
			MainErrorLabel.Text = message;
			mainWaitImage.Visible = showWaitingWheel;
			StartButton.Visible = showStartButton;
			StartButton.Enabled = true;
		}

		private void ShowMainLayout()
		{
			MainLayoutPanel.Visible = true;
			LoadingPanel.Visible = false;
		}

		/// <summary>
		/// Closes the key and settings windows and pauses the timer, so no refresh replaces the
		/// stopping message. The finally block resumes the timer whether the stop succeeded or
		/// threw; Refresh there only repaints, and the next tick shows the new status.
		/// </summary>
		private async void StopService(object sender, EventArgs e)
		{
			// Only Yes goes on; No and Cancel both leave the service running.
			if (MessageBox.Show("Would you like to stop the ZalvoTro Service? All filters will be stopped.",
				"RenveLor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation) != DialogResult.Yes)
			{
				return;
			}

			keyInputForm?.Close();
			settingsForm?.Close();
			RefreshTimer.Enabled = false;
			try
			{
				ShowLoadingLayout("Stopping ZalvoTro service...", showWaitingWheel: true, showStartButton: false);
				await manager.StopService();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Failed to stop the service. " + ex.Message, "Failed", MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
			finally
			{
				RefreshTimer.Enabled = true;
				Refresh();
			}
		}

		private void ShowSettings(object sender, EventArgs e)
		{
			if (settingsForm == null)
			{
				settingsForm = new SettingsForm();
				settingsForm.FormClosed += (_sender, _e) => settingsForm = null;
				settingsForm.Show();
			}
			else
			{
				settingsForm.Activate();
			}
		}

		/// <summary>
		/// Opens the key window once, or brings the open one forward; the constructor flag tells it
		/// whether the current status reports a wrong key.
		/// </summary>
		private void ShowEnterKey()
		{
			if (keyInputForm == null)
			{
				keyInputForm = new KeyInputForm(manager.Status == ClientStatus.ErrorWrongKey);
				keyInputForm.FormClosed += (s, e) => keyInputForm = null;
				// After a key is submitted, waits 1.5 s on a pool thread and then uses Invoke to
				// call OnOpenMonitor on the UI thread; if a key is still needed then, that shows
				// the key window again.
				keyInputForm.KeySubmitted += (s, e) =>
				{
					Task.Run(async () =>
					{
						await Task.Delay(1500);

						Action act = () => OnOpenMonitor(null, null);
						Invoke(act);
					});
				};
				keyInputForm.Show();
				keyInputForm.Activate();
			}
			else
			{
				keyInputForm.Activate();
			}
		}

		private void OnOpenMonitor(object Sender, EventArgs e)
		{
			if (manager.IsNeedToEnterKey)
			{
				ShowEnterKey();
				return;
			}

			if (WindowState == FormWindowState.Minimized)
			{
				WindowState = FormWindowState.Normal;
			}
			Visible = true;
			Activate();
		}

		/// <summary>
		/// Cancels every close unless needExit is set, turning the close box into hide.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (needExit)
			{
				return;
			}
			e.Cancel = true;
			Visible = false;
		}

		private void RefreshTimer_Tick(object sender, EventArgs e)
		{
			RefreshMan();
		}

		/// <summary>
		/// Compares by count first, then names in order; a null Filters counts as empty. Example:
		/// dropdown [A, B] against filters [A, C] passes the count check and returns true at the
		/// second name.
		/// </summary>
		private bool IsFiltersListChanged()
		{
			if (FiltersDropdown.Items.Count != (manager.Filters?.Count() ?? 0))
			{
				return true;
			}

			var i = 0;
			foreach (var f in manager.Filters ?? Enumerable.Empty<IpbPipeResponseFilter>())
			{
				if (FiltersDropdown.Items[i++] as string != f.Name)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Success maps to null, but RefreshMan only calls this for other statuses.
		/// </summary>
		private string GetStatusMessage(ClientStatus status)
		{
			switch (status)
			{
				case ClientStatus.Success:
					return null;
				case ClientStatus.PendingServiceConnecting:
					return "Connecting...";
				case ClientStatus.PendingServerConnecting:
					return "Connecting to the Server...";
				case ClientStatus.PendingUnkown:
					return "Service status is unknown";
				case ClientStatus.ErrorServiceNotInstalled:
					return "The Service is not installed";
				case ClientStatus.ErrorServiceNotRunning:
					return "The Service is not running";
				case ClientStatus.ErrorServiceConnectionFailed:
					return "Service connection failed";
				case ClientStatus.ErrorServerConnectionFailed:
					return "Server connection failed";
				case ClientStatus.ErrorAccessDenied:
					return "Access denied";
				case ClientStatus.ErrorPaymentDue:
					return "The service payment due. Please pay on ZalvoTro.example portal.";
				default:
					return "Unknown status";
			}
		}

		/// <summary>
		/// Each step reads the manager after the await, so menus, icon and layout all reflect the
		/// same refresh. A needed key or a non-Success status returns early, leaving filter rows
		/// and the update banner as they were.
		/// </summary>
		private async void RefreshMan()
		{
			await manager.Refresh();

			MenuStopService.Enabled = manager.CanStopService;
			StopMenuItem.Enabled = MenuStopService.Enabled;
			MenuSettings.Enabled = manager.CanChangeSettings;
			SettingsMenuItem.Enabled = MenuSettings.Enabled;

			// Settings stay disabled whatever CanChangeSettings says; the key window opens here
			// only if the monitor was showing.
			if (manager.IsNeedToEnterKey)
			{
				MenuSettings.Enabled = false;
				SettingsMenuItem.Enabled = false;
				SetIcon(IconPending);
				if (Visible)
				{
					Visible = false;
					ShowEnterKey();
				}
				return;
			}

			// Reaching here with the key window still open means a key was accepted, so it is
			// closed and the monitor shown.
			if (keyInputForm != null)
			{
				keyInputForm.Close();
				OnOpenMonitor(null, null);
			}

			VerboseModeLabel.Visible = manager.IsVerbose;
			DownloadingLabel.Visible = manager.IsDataDownloading;
			DownloadingProgressBar.Visible = manager.IsDataDownloading;
			Text = string.IsNullOrEmpty(manager.ServerName)
				? "RenveLor"
				: $"RenveLor ({manager.ServerName})";

			if (manager.Status != ClientStatus.Success)
			{
				// Any status other than Success replaces the main layout. The wait wheel shows only
				// when the status is not an error, and Start shows only when the service can be
				// started.
				ShowLoadingLayout(GetStatusMessage(manager.Status), !manager.IsError, manager.CanStartService);
				SetIcon(manager.IsError ? IconError : IconPending);
				return;
			}

			SetIcon(IconOk);
			ShowMainLayout();

			// List of filters
			if (IsFiltersListChanged())
			{
				// The selection is kept by name across the rebuild; if that name is gone, the
				// first filter is selected.
				var selName = FiltersDropdown.SelectedItem as string;
				FiltersDropdown.Items.Clear();
				var i = 0;
				foreach (var f in manager.Filters)
				{
					FiltersDropdown.Items.Add(f.Name);
					if (f.Name == selName)
					{
						FiltersDropdown.SelectedIndex = i;
					}
					i++;
				}

				if ((FiltersDropdown.SelectedIndex == -1) && (manager.Filters.Count() > 0))
				{
					FiltersDropdown.SelectedIndex = 0;
				}
			}

			// Hidden when there are zero or one filters, as there is nothing to choose.
			FiltersDropdown.Visible = FiltersDropdown.Items.Count > 1;

			RefreshFilter();

			// A value of zero or more is seconds to restart, -2 means the update failed, and other
			// negatives hide the banner. Example: 185 gives 185/60 = 3 and 185%60 = 5, shown as
			// "3:05".
			var restartTimer = manager.UpdateRestartTime;
			UpdatePanel.Visible = (restartTimer >= 0) || (restartTimer == -2);
			if (restartTimer >= 0)
			{
				UpdateInfoLabel.Text = $"Update available. ZalvoTro will restart in {restartTimer / 60}:{restartTimer % 60:00}.";
				RestartNowButton.Text = "Restart now";
				RestartNowButton.Enabled = true;
				UpdatePanel.BackColor = Color.FromArgb(192, 192, 255);
				// At zero the updater is launched and this app exits.
				if (restartTimer == 0)
				{
					StartUpdateUI();
				}
			}
			else if (restartTimer == -2)
			{
				UpdateInfoLabel.Text = $"Update failed. Error code: {manager.UpdateErrorCode}.";
				RestartNowButton.Text = "Try again";
				RestartNowButton.Enabled = true;
				UpdatePanel.BackColor = Color.FromArgb(255, 192, 192);
			}
		}

		/// <summary>
		/// If starting the updater throws, an error box is shown and the monitor keeps running.
		/// </summary>
		private void StartUpdateUI()
		{
			try
			{
				Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ZalvoTroUD.exe"),
					"ibp--show-upd");
				// Set first, so that OnClosing lets the exit go through instead of hiding.
				needExit = true;
				Application.Exit();
			}
			catch
			{
				MessageBox.Show("Failed to display update flow.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void UserPortalLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) =>
			Process.Start(DASHBOARD_URL);

		/// <summary>
		/// Each row label is 140x22 and sits directly in the group box.
		/// </summary>
		private Label AddStatLabel(int x, int y, ContentAlignment alignment)
		{
			var l = new Label { Location = new Point(x, y), Size = new Size(140, 22), TextAlign = alignment };
			filterGroupBox.Controls.Add(l);
			return l;
		}

		private readonly Icon IconPending = Resources.logo;
		private readonly Icon IconOk = Resources.logo_ok;
		private readonly Icon IconError = Resources.logo_error;

		// Made once and shared by the rows, as the rows are set on every refresh.
		private readonly Font TitleFont = new Font(DefaultFont, FontStyle.Bold);
		private readonly Font RuleActionFont = new Font(DefaultFont, FontStyle.Italic);

		/// <summary>
		/// Assigns only on change, since this runs on every tick with the same three icon
		/// instances.
		/// </summary>
		private void SetIcon(Icon icon)
		{
			if (notifyIcon.Icon != icon)
			{
				notifyIcon.Icon = icon;
			}
		}

		private enum RowType
		{
			Stat,
			Title,
			RuleAction
		}

		private class RowInfo
		{
			public RowType Type;

			public Label NameLabel;
			public Label ValueLabel;
		}

		/// <summary>
		/// Slot i is drawn at y = (i + 1) * 22; each slot keeps its type so labels are reused while
		/// the type stays the same.
		/// </summary>
		private readonly RowInfo[] Rows = new RowInfo[MAX_PAR_COUNT];

		private void ClearRow(int index)
		{
			if (index >= MAX_PAR_COUNT)
			{
				return;
			}
			var row = Rows[index];
			if (row == null)
			{
				return;
			}
			if (row.NameLabel != null)
			{
				filterGroupBox.Controls.Remove(row.NameLabel);
				row.NameLabel.Dispose();
				row.NameLabel = null;
			}

			if (row.ValueLabel != null)
			{
				filterGroupBox.Controls.Remove(row.ValueLabel);
				row.ValueLabel.Dispose();
				row.ValueLabel = null;
			}
		}

		/// <summary>
		/// Returns the existing row when its type matches; otherwise its labels are removed and
		/// disposed and a fresh row is stored. Returns null past the cap, and callers then draw
		/// nothing.
		/// </summary>
		private RowInfo SetRow(int index, RowType type)
		{
			if (index >= MAX_PAR_COUNT)
			{
				return null;
			}

			var row = Rows[index];
			if (row?.Type != type)
			{
				ClearRow(index);
				row = null;
			}

			if (row == null)
			{
				row = new RowInfo { Type = type };
				Rows[index] = row;
			}

			return row;
		}

		private void SetStatRow(int index, string name, string value)
		{
			var row = SetRow(index, RowType.Stat);
			if (row == null)
			{
				return;
			}


			if (row.NameLabel == null)
			{
				// Example: index 0 sits at y 22 and index 3 at y 88; names start at x 8 and values
				// at x 153.
				row.NameLabel = AddStatLabel(8, (index + 1) * 22, ContentAlignment.MiddleLeft);
			}

			row.NameLabel.Text = name;

			if (row.ValueLabel == null)
			{
				row.ValueLabel = AddStatLabel(153, (index + 1) * 22, ContentAlignment.MiddleRight);
			}

			row.ValueLabel.Text = value;
		}

		private void SetTitleRow(int index, string name)
		{
			var row = SetRow(index, RowType.Title);
			if (row == null)
			{
				return;
			}

			if (row.NameLabel == null)
			{
				row.NameLabel = AddStatLabel(8, (index + 1) * 22, ContentAlignment.MiddleLeft);
			}

			row.NameLabel.Text = name;
			row.NameLabel.Font = TitleFont;
		}

		private void SetRuleActionRow(int index, string name, string value)
		{
			var row = SetRow(index, RowType.RuleAction);
			if (row == null)
			{
				return;
			}

			if (row.NameLabel == null)
			{
				// Indented to x 16 so actions sit under their title row.
				row.NameLabel = AddStatLabel(16, (index + 1) * 22, ContentAlignment.MiddleLeft);
			}

			row.NameLabel.Text = name;
			row.NameLabel.Font = RuleActionFont;

			if (row.ValueLabel == null)
			{
				row.ValueLabel = AddStatLabel(153, (index + 1) * 22, ContentAlignment.MiddleRight);
			}

			row.ValueLabel.Text = value;
		}

		/// <summary>
		/// Shows one of three messages (no matching filter, filter error, still loading) and stops;
		/// otherwise it hides the message and fills rows.
		/// </summary>
		private void RefreshFilter()
		{
			var selectedName = FiltersDropdown.SelectedItem as string;
			var filter = manager.Filters?.FirstOrDefault(x => x.Name == selectedName);
			if (filter == null)
			{
				filterGroupBox.Text = "No rules";
				FilterErrorMessage.Text = "No Rules. Set Rules on the ZalvoTro.example portal under Servers menu.";
				FilterErrorMessage.ForeColor = Color.Black;
				FilterLoadingImage.Visible = false;
				filterErrorPanel.Visible = true;
				return;
			}

			filterGroupBox.Text = filter.Name;
			if (filter.ErrorMessage != null)
			{
				FilterErrorMessage.Text = filter.ErrorMessage;
				FilterErrorMessage.ForeColor = Color.Red;
				FilterLoadingImage.Visible = false;
				filterErrorPanel.Visible = true;
				return;
			}

			if (filter.IsLoading)
			{
				FilterErrorMessage.Text = "Installing filters...";
				FilterErrorMessage.ForeColor = Color.Black;
				FilterLoadingImage.Visible = true;
				filterErrorPanel.Visible = true;
				return;
			}

			filterErrorPanel.Visible = false;

			// Example: 3 stats and 2 rule actions fill rows 0 to 2 with stats, row 3 with the
			// title and rows 4 and 5 with actions, then clear rows 6 to 11.
			var pos = 0;
			while (pos < (filter.Stats?.Count ?? 0))
			{
				SetStatRow(pos, filter.Stats[pos].Key, filter.Stats[pos].Value);
				pos++;
			}

			if ((filter.RuleActions?.Count ?? 0) > 0)
			{
				SetTitleRow(pos++, "Rule actions:");
				foreach (var rule in filter.RuleActions)
				{
					SetRuleActionRow(pos++, rule.Key, rule.Value);
				}
			}

			while (pos < MAX_PAR_COUNT)
			{
				ClearRow(pos);
				pos++;
			}
		}

		private void FiltersDropdown_SelectedIndexChanged(object sender, EventArgs e)
		{
			RefreshFilter();
		}

		/// <summary>
		/// Another process owning the local switch mutex asks for the window; one owning the global
		/// exit mutex asks for an exit. WaitOne(0) does not block, and when this process gets the
		/// mutex it releases it at once. The timer has no Interval set, so it ticks at the WinForms
		/// default of 100 ms.
		/// </summary>
		private void SwitchAppTimer_Tick(object sender, EventArgs e)
		{
			using (var mtx = new Mutex(false, @"Local\" + Program.SWITCH_APP_GUID))
			{
				if (!mtx.WaitOne(0))
				{
					OnOpenMonitor(null, null);
				}
				else
				{
					mtx.ReleaseMutex();
				}
			}

			using (var mtx = new Mutex(false, @"Global\" + Program.EXIT_GUID))
			{
				if (!mtx.WaitOne(0))
				{
					needExit = true;
					Close();
				}
				else
				{
					mtx.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// The timer is paused so no refresh overwrites the starting message. After the start there
		/// is a 2 s wait, and the timer then resumes even if the start threw; Refresh only
		/// repaints.
		/// </summary>
		private async void StartButton_Click(object sender, EventArgs e)
		{
			RefreshTimer.Enabled = false;
			try
			{
				MainErrorLabel.Text = "Starting ZalvoTro service...";
				MainErrorLabel.Visible = true;
				mainWaitImage.Visible = true;
				StartButton.Enabled = false;
				SetIcon(IconPending);
				await manager.StartService();
				await Task.Delay(2000); // waiting for two seconds after starting the service.
			}
			catch (Exception ex)
			{
				MessageBox.Show("Failed to start the service. " + ex.Message, "Failed", MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
			finally
			{
				RefreshTimer.Enabled = true;
				Refresh();
			}
		}

		/// <summary>
		/// Serves both "Restart now" and "Try again"; the next tick re-enables it while the banner
		/// is still up.
		/// </summary>
		private async void RestartNowButton_Click(object sender, EventArgs e)
		{
			RestartNowButton.Enabled = false;
			await manager.UpdateNow();
			if (manager.UpdateRestartTime >= 0)
			{
				StartUpdateUI();
			}
		}

		/// <summary>
		/// Keeps the window in the working area's bottom-right corner. Example: right 1920, bottom
		/// 1040 and a 340x600 window give location (1580, 440).
		/// </summary>
		private void RenveLorMainForm_Resize(object sender, EventArgs e)
		{
			var area = Screen.PrimaryScreen.WorkingArea;
			Action anchor = () => Location = new Point(area.Right - Width, area.Bottom - Height);
			// Mono puts the window back where it was once the resize's handlers have run, so the move waits.
			if (IsHandleCreated) BeginInvoke(anchor); else anchor();
		}

		/// <summary>
		/// The form's File menu items forward to the same handlers as the tray menu.
		/// </summary>
		private void OpenPortalMenuItem_Click(object sender, EventArgs e) => Process.Start(DASHBOARD_URL);
		private void StopMenuItem_Click(object sender, EventArgs e) => StopService(sender, e);
		private void SettingsMenuItem_Click(object sender, EventArgs e) => ShowSettings(sender, e);
		private void AboutMenuItem_Click(object sender, EventArgs e) => ShowAboutInfo(sender, e);
		private void ExitMenuItem_Click(object sender, EventArgs e) => ExitMonitor(sender, e);
	}
}
