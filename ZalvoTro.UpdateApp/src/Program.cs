/*
 * Replaces a Windows service's files with those in an "update" folder beside the executable, then
 * restarts the service. Main runs only with the single expected argument. It checks the folder and
 * the service, stops the service and waits for it, copies each file with retries, and starts the
 * service again. Log and EndLog share the static writer, so they only work inside Main's using
 * block.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace ZalvoTro.UpdateApp
{
	class Program
	{
		const string SERVICE_NAME = "ZalvoTro";
		const string DRIVER_FILE = "ZalvoTroDriver.sys";

		static StreamWriter log;

		/// <summary>
		/// Appends each nested exception's message, outermost first, joined by " &lt;- ".
		/// </summary>
		static void Log(string message, Exception ex = null)
		{
			if (ex != null)
			{
				message += ' ' + ex.Message;

				while (ex.InnerException != null)
				{
					message += " <- " + ex.InnerException.Message;
					ex = ex.InnerException;
				}
			}

			log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + ": " + message);
			Console.WriteLine(message);
		}

		static void EndLog(int errorCode)
		{
			log.WriteLine($"END {DateTime.Now.Ticks} {errorCode}");
		}

		static void Main(string[] args)
		{
			if (args.Length != 1 || args[0] != "ipb---update")
			{
				return;
			}

			// The executable's directory is both the install target and the home of the log and
			// update folder.
			string path = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
			string logFilePath = Path.Combine(path, "ZalvoTroUpdateLog.txt");
			try
			{
				File.Delete(logFilePath);
			}
			catch
			{
			}

			using (log = File.CreateText(logFilePath))
			{
				Log("Update started " + DateTime.Now.ToShortDateString());

				string updateFolder = Path.Combine(path, "update");
				if (!Directory.Exists(updateFolder))
				{
					Log("ERROR. Update folder is not found.");
					EndLog(1);
					return;
				}

				var updateFiles = Directory.GetFiles(updateFolder);
				if (updateFiles.Length == 0)
				{
					Log("ERROR. Update folder is empty.");
					EndLog(2);
					return;
				}

				var service = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == SERVICE_NAME);
				if (service == null)
				{
					Log("ERROR. Service not found");
					EndLog(3);
					return;
				}

				Log("Stopping the service...");
				// A service that is already stopped can't be stopped again.
				if (service.Status != ServiceControllerStatus.Stopped)
				{
					service.Stop();
				}
				var tryCount = 0;
				do
				{
					Thread.Sleep(2000);
					service.Refresh();

					// Each pass waits two seconds, so a service still running on the eleventh
					// check, after about 22 seconds, ends the run with code 4.
					if (tryCount++ >= 10 && service.Status != ServiceControllerStatus.Stopped)
					{
						Log("ERROR. Failed to stop the service. The current service status: " + service.Status + '.');
						EndLog(4);
						return;
					}
				} while (service.Status != ServiceControllerStatus.Stopped);

				Thread.Sleep(5000);

				Log("Updating files...");
				bool errorCopy = false;
				foreach (var updateFile in updateFiles)
				{
					string destFile;
					// The driver file goes to the system Drivers folder, and every other file goes
					// beside the executable, overwriting it.
					if (Path.GetFileName(updateFile).Equals(DRIVER_FILE, StringComparison.InvariantCultureIgnoreCase))
					{
						destFile = Path.Combine(Environment.SystemDirectory, "Drivers", Path.GetFileName(updateFile));
					}
					else
					{
						destFile = Path.Combine(path, Path.GetFileName(updateFile));
					}

					tryCount = 1;
					bool success = false;
					do
					{
						Log($"Copy file (try {tryCount}/10): {updateFile} -> {destFile}.");
						try
						{
							File.Copy(updateFile, destFile, true);
							success = true;
							break;
						}
						catch (Exception ex)
						{
							Log("ERROR. Copy failed.", ex);
							Thread.Sleep(5000);
						}
					} while (tryCount++ < 10);

					if (!success)
					{
						errorCopy = true;
					}
				}

				Log("Starting the service...");
				// Runs even after copy failures, which EndLog then reports as code 5.
				service.Start();

				Log("Update finished.");
				EndLog(errorCopy ? 5 : 0);
			}
		}
	}
}
