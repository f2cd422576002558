/*
 * Keeps the files in the install folder at the versions a server lists, then launches an external
 * updater when a file needs one. Start builds the single instance: its constructor reads the
 * outcome of the last updater run from a log file and starts a timer. On each tick, Timer_Elapsed
 * either runs CheckForUpdates (when no restart is scheduled) or launches the updater once
 * RestartTime has passed. The timer interval doubles as the schedule: 1 s while counting down, 2
 * min after a failed request, 30 min when nothing is new, 5 s while disabled or blocked, 60 s
 * after a launch. The static methods let other code read this state or force an update.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using HttpClient = System.Net.Http.HttpClient;
using Timer = System.Timers.Timer;

namespace RalvoVex.Managers
{
    internal class UpdatesManager
    {
        /// <summary>
        /// {host} is replaced with RalvoVex.ServerHost on every request, so a changed host applies
        /// to the next check.
        /// </summary>
        private const string CHECK_URL = "https://{host}/client/CheckForUpdates.ashx";

        private const string DOWNLOAD_URL = "https://{host}/client/app/";

        private const int AUTO_UPDATE_START_MIN = 5;

        /// <summary>
        /// 480 minutes is 8 hours: after a failed updater run, checking pauses for that long,
        /// measured from when that run finished.
        /// </summary>
        private const int MIN_TO_RETRY_UPDATE = 480;

        /// <summary>
        /// Shared by all requests; the Host header is set on its defaults before each call.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly string InstallPath;

        private readonly string UpdateFolder;

        /// <summary>
        /// Names here are compared in lower case and written straight over the installed copy, with
        /// no updater run.
        /// </summary>
        private readonly string[] DIRECT_UPDATE = { "zalvotro.exe", "zalvotroupdate.exe", "zalvotroud.exe" };

        /// <summary>
        /// These are also in DIRECT_UPDATE, so fetching a missing one never schedules a restart.
        /// </summary>
        private readonly string[] DOWNLOAD_IF_MISSING = { "zalvotroupdate.exe", "zalvotroud.exe" };

        /// <summary>
        /// Starts at 1 s so the first check follows Start almost at once.
        /// </summary>
        private readonly Timer timer = new Timer(1_000.0);

        /// <summary>
        /// Null until Start; the static members return their defaults while it is null.
        /// </summary>
        private static UpdatesManager Current;

        private DateTime LastUpdateTime = DateTime.MinValue;

        private DateTime? RestartTime;

        /// <summary>
        /// Nonzero means the last updater run ended with that code.
        /// </summary>
        private int LastUpdateErrorCode;

        /// <summary>
        /// Ticks keep arriving on the thread pool while an awaited check is still running, so this
        /// flag skips ticks that overlap it.
        /// </summary>
        private bool isTimerRunning;

        /// <summary>
        /// Example: code 3 from a run that finished 100 minutes ago gives true until 480 minutes
        /// have passed.
        /// </summary>
        private bool IsLastUpdateFailed => LastUpdateErrorCode != 0
            && (DateTime.Now - LastUpdateTime).TotalMinutes < MIN_TO_RETRY_UPDATE;

        private UpdatesManager()
        {
            InstallPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            UpdateFolder = Path.Combine(InstallPath, "update");

            // Runs before the timer starts, so the first tick already sees a failed last run.
            ReadUpdateLog();

            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        #region Helper methods

        private void Log(string message, int eventId, LogLevel logLevel)
        {
            EventLogManager.Write(LogMessageSource.Updates, message, eventId, logLevel);
        }

        private void LogError(string message, int eventId, Exception ex)
        {
            EventLogManager.WriteError(LogMessageSource.Updates, message, eventId, ex);
        }

        private void LogError(string message, int eventId)
        {
            EventLogManager.WriteError(LogMessageSource.Updates, message, eventId, null);
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                // The trailing separator stops "C:\App" from matching "C:\AppData\x".
                string baseFull = Path.GetFullPath(folder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path that cannot be resolved counts as outside.
                return false;
            }
        }

        /// <summary>
        /// Deletes files only, not subfolders; a file that fails to delete is logged and skipped.
        /// </summary>
        private void CleanUpdateFolder()
        {
            if (!Directory.Exists(UpdateFolder))
                return;

            string[] files = Directory.GetFiles(UpdateFolder);

            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    LogError($"Failed to delete file: {file}.", 1, ex);
                }
            }
        }

        /// <summary>
        /// Have to be call only on service startup.<br />
        /// Update log contains information about last execution of update app.
        /// </summary>
        private void ReadUpdateLog()
        {
            string logFile = Path.Combine(InstallPath, "ZalvoTroUpdateLog.txt");

            if (!File.Exists(logFile))
                return;

            try
            {
                string[] log = File.ReadAllLines(logFile);

                if (log.Length == 0)
                    return;

                // The last line is split on single spaces and must have exactly three parts, or
                // the defaults stay.
                string[] lastLine = log[log.Length - 1].Trim().Split(' ');

                if (lastLine.Length != 3) // END updateTime errorCode
                    return;

                if (lastLine[0] != "END")
                    return; //Host system closed while Update was in progress

                // The second part is DateTime ticks; parse errors land in the catch below.
                LastUpdateTime = new DateTime(long.Parse(lastLine[1]));
                LastUpdateErrorCode = int.Parse(lastLine[2]);

                Log(
                    $"The last update finished {(DateTime.Now - LastUpdateTime).TotalMinutes:0} minutes ago with code: {LastUpdateErrorCode}.",
                    2, LogLevel.Info);
            }
            catch (Exception ex)
            {
                LogError("Failed to read/analyze an update log.", 3, ex);
            }
        }

        #endregion

        #region Static

        public static int GetErrorCode()
        {
            return Current?.LastUpdateErrorCode ?? 0;
        }

        /// <summary>
        /// Checks how many seconds left till the update.
        /// </summary>
        /// <returns>-1 - updates disabled or no update pending;
        /// -2 - The last update failed.
        /// </returns>
        public static int GetRestartTime()
        {
            // Disabled updates are checked before a failed run, so a disabled service reports -1
            // even after a failure.
            if (Current == null)
                return -1;

            if (!RegistryManager.IsUpdatesEnabled)
                return -1;

            if (Current.IsLastUpdateFailed)
                return -2;

            if (!Current.RestartTime.HasValue)
                return -1;

            // Rounds toward zero and never goes below 0; for example, 90.6 s left gives 90, and 0
            // shows until the next tick launches the updater.
            return Math.Max(0, (int)(Current.RestartTime.Value - DateTime.Now).TotalSeconds);
        }

        public static void UpdateNow()
        {
            if (Current == null)
                return;

            //retry
            Current.LastUpdateTime = DateTime.MinValue;

            // update now
            if (Current.RestartTime.HasValue)
                Current.RestartTime = DateTime.Now;
        }

        public static void Start()
        {
            Current = new UpdatesManager();
        }

        public static void Stop()
        {
            // Stops ticking; Current stays set, so the static queries keep answering.
            Current?.timer.Dispose();
        }

        #endregion

        public static void Refresh()
        {
            if (Current == null)
                return;

            // Changing Interval on a running timer restarts its countdown, so the next tick comes
            // about 1 s later.
            Current.timer.Interval = 1_000;
        }

        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Checked before the overlap guard; clearing RestartTime drops any pending launch, so
            // a fresh check is needed later.
            if (IsLastUpdateFailed || !RegistryManager.IsUpdatesEnabled)
            {
                timer.Interval = 5_000;
                RestartTime = null;
                return;
            }

            if (isTimerRunning)
                return;

            isTimerRunning = true;

            try
            {
                // CheckForUpdates sets the next interval itself.
                if (!RestartTime.HasValue)
                {
                    //check for updates
                    await CheckForUpdates();
                    return;
                }

                // A future RestartTime does nothing here; the 1 s ticks keep counting down.
                if (RestartTime.Value <= DateTime.Now)
                {
                    //update and restart
                    Log("Starting update app...", 4, LogLevel.Info);

                    try
                    {
                        Process.Start(new ProcessStartInfo(Path.Combine(InstallPath, "ZalvoTroUpdate.exe"), "ipb---update"));
                    }
                    catch (Exception ex)
                    {
                        LogError("Failed to start update app.", 5, ex);
                    }

                    // Cleared even if the start failed; 60 s later a fresh check runs, which
                    // cleans the update folder first.
                    RestartTime = null;
                    timer.Interval = 60_000;
                }
            }
            finally
            {
                isTimerRunning = false;
            }
        }

        private async Task CheckForUpdates()
        {
            Log("Checking for updates...", 6, LogLevel.Verbose);

            // Deletes files staged by an earlier round before this round downloads again.
            CleanUpdateFolder();

            Dictionary<string, int> remoteVersions = await GetRemoteVersions();

            //connection failed
            if (remoteVersions == null)
            {
                timer.Interval = 120_000; // after 2 min
                return;
            }

            bool needUpdate = false;

            foreach (var pair in remoteVersions)
            {
                string filename = pair.Key;
                int remoteVersion = pair.Value;

                // Rejects names that leave the install folder, such as "..\x.exe" or a rooted
                // path, which Path.Combine would return unchanged.
                if (string.IsNullOrEmpty(filename) || !IsInsideFolder(InstallPath, Path.Combine(InstallPath, filename)))
                {
                    LogError($"Invalid file name in update info: {filename}.", 16);
                    continue;
                }

                string path = Path.Combine(InstallPath, filename);

                if (File.Exists(path))
                {
                    string localVersionString = FileVersionInfo.GetVersionInfo(path).ProductVersion;
                    int localVersion = 0;

                    // With no version info, the local version stays 0, so any positive remote
                    // version triggers a download.
                    if (localVersionString == null)
                        LogError($"Missing version info for the local file: {path}.", 7);
                    else
                        localVersion = VersionToInt(localVersionString);

                    if (localVersion >= remoteVersion)
                    {
                        Log($"File {filename} is up to date. Local version: {localVersion}, remote version: {remoteVersion}.",
                            8, LogLevel.Verbose);
                    }
                    else
                    {
                        Log($"File {filename} need to be updated. Local version: {localVersion}, remote version: {remoteVersion}.",
                            9, LogLevel.Verbose);
                        // Only a file staged in the update folder returns true.
                        if (await DownloadFile(filename)) // File downloaded and has update
                            needUpdate = true;
                    }
                }
                else
                {
                    if (DOWNLOAD_IF_MISSING.Contains(filename.ToLowerInvariant()))
                    {
                        Log($"File {filename} is missing locally, but will be updated to remote version: {remoteVersion}.",
                            10, LogLevel.Verbose);

                        if (await DownloadFile(filename)) // File downloaded and has update
                            needUpdate = true;
                    }
                    else
                    {
                        Log($"File {filename} is missing locally and will be skipped.", 11, LogLevel.Verbose);
                    }
                }
            }

            // One restart covers every file staged in this round; it is set 5 minutes ahead, with
            // 1 s ticks counting it down.
            if (needUpdate)
            {
                RestartTime = DateTime.Now.AddMinutes(AUTO_UPDATE_START_MIN);
                timer.Interval = 1_000;
            }
            else
            {
                timer.Interval = 1_800_000; // 30 min
            }
        }

        private async Task<Dictionary<string, int>> GetRemoteVersions()
        {
            try
            {
                HttpClient.DefaultRequestHeaders.Host = "service2.example";
                string checkUrl = CHECK_URL.Replace("{host}", RalvoVex.ServerHost);

                using (var response = await HttpClient.GetAsync(checkUrl))
                using (HttpContent content = response.Content)
                {
                    string result = await content.ReadAsStringAsync();
                    // The body must be a JSON object of file name to integer version, for example
                    // {"a.dll": 1020300}. A body of "null" gives a null map; any other body that
                    // doesn't parse throws and returns null below.
                    return JsonConvert.DeserializeObject<Dictionary<string, int>>(result);
                }
            }
            catch (Exception ex)
            {
                LogError("Failed to download update info.", 12, ex);
                return null;
            }
        }

        private int VersionToInt(string version)
        {
            try
            {
                int multiplier = 1_000_000;
                int sum = 0;

                // A suffix such as "-beta" or "+build" ends the numeric parts.
                foreach (var number in new string(version.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Split('.'))
                {
                    // An empty part, as in "1..2" or "v1.2" (which leaves ""), makes the whole
                    // result 0.
                    if (!int.TryParse(number, out int intNumber))
                        return 0;

                    sum += intNumber * multiplier;

                    // Stops after the fourth part, so any later parts are ignored.
                    if (multiplier == 1)
                        break;

                    multiplier /= 100;
                }

                return sum;
            }
            catch (Exception ex)
            {
                LogError("Failed to convert version \"" + version + "\".", 13, ex);
                return 0;
            }
        }

        /// <param name="filename">Filename without path</param>
        private async Task<bool> DownloadFile(string filename)
        {
            try
            {
                HttpClient.DefaultRequestHeaders.Host = "service2.example";
                string downloadUrl = DOWNLOAD_URL.Replace("{host}", RalvoVex.ServerHost) + filename;
                string path = Path.Combine(InstallPath, filename);

                // Checks both the install path and the staging path before anything is written.
                if (!IsInsideFolder(InstallPath, path) || !IsInsideFolder(UpdateFolder, Path.Combine(UpdateFolder, filename)))
                {
                    LogError($"Invalid file name in update info: {filename}.", 16);
                    return false;
                }

                using (Stream s = await HttpClient.GetStreamAsync(downloadUrl))
                using (MemoryStream ms = new MemoryStream())
                {
                    await s.CopyToAsync(ms);
                    // The whole body is buffered first, so a download that breaks off throws
                    // before any file is written.
                    byte[] bytes = ms.ToArray();

                    if (DIRECT_UPDATE.Contains(filename.ToLowerInvariant()))
                    {
                        // Replaces the installed file in place; returning false means no updater
                        // run is needed.
                        File.WriteAllBytes(path, bytes);
                        Log($"File {filename} downloaded and updated without a service restart.", 14, LogLevel.Info);
                        return false;//no need restart
                    }

                    //download to /update folder
                    if (!Directory.Exists(UpdateFolder))
                        Directory.CreateDirectory(UpdateFolder);

                    string updatePath = Path.Combine(UpdateFolder, filename);
                    // Staged here for the updater; CleanUpdateFolder removes it again at the start
                    // of the next check.
                    File.WriteAllBytes(updatePath, bytes);
                    Log($"File {filename} downloaded (update pending).", 15, LogLevel.Info);
                    return true;//need restart
                }
            }
            catch (Exception ex)
            {
                LogError($"Failed to download or save file: {filename}.", 16, ex);
                return false;
            }
        }
    }
}
