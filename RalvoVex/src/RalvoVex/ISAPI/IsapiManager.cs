/*
 * Keeps the list of IIS websites, turns server configuration into a binary config for each site,
 * and installs, removes and checks the ISAPI filters. ProcessConfig sets each site's Config bytes
 * and FilteringEnabled flag and records ConfigVer, which the pipe server compares with the version
 * each filter reports. Start loads a controller from a DLL by reflection, reads the websites,
 * starts a watcher that reloads them on IIS changes, opens the pipe server and starts a one-second
 * timer. Each tick installs or removes filters to match FilteringEnabled and Enabled, and pings
 * sites whose filter has gone quiet. Filters report back through OnIsapiMessage, which refreshes a
 * site's statistics and rule names.
 */
using ZalvoTro.Lib;
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using System.Web;

namespace RalvoVex.ISAPI
{
    public static class IsapiManager
    {
        /// <summary>
        /// LoadWebsites replaces the whole list instead of changing it in place, so a loop over it
        /// on another thread keeps a consistent list.
        /// </summary>
        public static List<Website> Websites { get; private set; } = new List<Website>();
        /// <summary>
        /// Drives Timer_Elapsed once a second; the handler switches it off for the length of its
        /// own run.
        /// </summary>
        private static readonly Timer timer = new Timer(1000);
        /// <summary>
        /// A random 64-character name, made once per process, that is sent to every filter over the
        /// pipe and used in ping requests.
        /// </summary>
        private static readonly string HeaderName = GetHeaderName();
        /// <summary>
        /// When false, each tick removes installed filters and OnIsapiMessage ignores reports,
        /// whatever FilteringEnabled says.
        /// </summary>
        public static bool Enabled { get; set; } = true;
        /// <summary>
        /// Maps rule id to name. ProcessConfig rebuilds it while pipe threads read it in
        /// OnIsapiMessage, so every access locks it.
        /// </summary>
        private static Dictionary<int, string> RuleNames { get; } = new Dictionary<int, string>();
        private static bool isStarted = false;
        private static IIsapiController Controller;
        /// <summary>
        /// Stays 0 until a config has been processed, and the pipe server sends no config while it
        /// is 0.
        /// </summary>
        public static long ConfigVer { get; private set; }
        public static string ScrapersContains { get; private set; }
        public static string ExploitsContains { get; private set; }

        private static void Log(string message, int eventId, LogLevel logLevel)
        {
            EventLogManager.Write(LogMessageSource.IsapiManager, message, eventId, logLevel);
        }

        private static void LogError(string message, int eventId)
        {
            EventLogManager.WriteError(LogMessageSource.IsapiManager, message, eventId, null);
        }

        private static void LogError(string message, int eventId, Exception ex)
        {
            EventLogManager.WriteError(LogMessageSource.IsapiManager, message, eventId, ex);
        }

        /// <summary>
        /// Builds one config blob for each site that has rules and a matching entry in Websites.
        /// The layout is a ushort length of what follows, the scrapers and exploits strings, a byte
        /// rule count, then for each rule its id, type byte, two multiset ids (0 when absent),
        /// condition byte, threshold, status line, URL path and static response. Sites without
        /// rules get FilteringEnabled false. Any exception ends the whole pass, skipping later
        /// sites, the disable pass and the ConfigVer update.
        /// </summary>
        public static void ProcessConfig(ServerConfigurationMessage message)
        {
            Log("Processing new ISAPI config from server...", 1, LogLevel.Verbose);
            try
            {
                ScrapersContains = message.ScrapersContains;
                ExploitsContains = message.ExploitsContains;
                // Cleared before the rules are read again so names of removed rules drop out;
                // OnIsapiMessage may briefly find no names.
                lock (RuleNames)
                    RuleNames.Clear();

                // Starts as every known site. Sites given rules are removed below, and those left
                // over get filtering turned off.
                var newConfigWebsites = Websites.Select(x => x.Id).ToList();

                if (message.WebsiteRules != null)
                {
                    foreach (long siteId in message.WebsiteRules.Keys)
                    {
                        Website website = Websites.FirstOrDefault(x => x.Id == siteId);
                        // Rules for a site that IIS doesn't list are skipped.
                        if (website == null)
                            continue;

                        using (var memoryStream = new MemoryStream())
                        {
                            using (var writer = new BinaryWriter(memoryStream, Encoding.ASCII))
                            {
                                writer.Write((ushort)0); // for legth

                                // Every site's blob repeats the same two global strings ahead of
                                // its own rules.
                                Write(ScrapersContains, false, writer);
                                Write(ExploitsContains, false, writer);

                                writer.Write((byte)message.WebsiteRules[siteId].Count());

                                foreach (var rule in message.WebsiteRules[siteId])
                                {
                                    // On a duplicate id the first name seen is kept.
                                    lock (RuleNames)
                                        if (!RuleNames.ContainsKey(rule.Id))
                                            RuleNames.Add(rule.Id, rule.Name);

                                    writer.Write(rule.Id);
                                    writer.Write((byte)rule.Type);
                                    writer.Write(rule.RegularMultiset?.Id ?? 0);
                                    writer.Write(rule.FlaggedMultiset?.Id ?? 0);
                                    writer.Write((byte)rule.Condition);
                                    writer.Write(rule.ConditionThreshold);
                                    // Sent as the full status line, so 403 becomes "403
                                    // Forbidden".
                                    Write(rule.StatusCode.ToString() + " " + HttpWorkerRequest.GetStatusDescription(rule.StatusCode), false, writer);
                                    Write(rule.UrlPath, false, writer);
                                    // Only block rules carry a static response. For other rules,
                                    // or when the file can't be read, an empty string is written
                                    // so the layout stays the same.
                                    string staticResponse = null;
                                    if (rule.Type == RuleTypeEnum.WebsiteRuleBlock && rule.StaticResponse != null)
                                    {
                                        Log($"Processing static response ID {rule.StaticResponse.Id} for Rule {rule.Name} ({rule.Id}).", 2, LogLevel.Info);
                                        staticResponse = FileManager.ReadStaticResponse(rule.StaticResponse.Id);
                                        if (staticResponse == null)
                                            LogError($"Unable to read static response ({rule.StaticResponse.Id}).", 3);
                                    }
                                    Write(staticResponse, false, writer);
                                }

                                // The filter reads two-byte lengths, so a longer config would reach
                                // it cut.
                                if (memoryStream.Length - 2 > ushort.MaxValue)
                                    throw new Exception($"The config for {website.Name} is too long ({memoryStream.Length - 2} bytes).");

                                // Fills the placeholder with the length that excludes its own two
                                // bytes, so a 300-byte stream gets 298.
                                writer.Seek(0, SeekOrigin.Begin);
                                writer.Write((ushort)(memoryStream.Length - 2));
                            }

                            // ToArray still works after the writer has closed the stream.
                            website.Config = memoryStream.ToArray();
                        }
                        
                        website.FilteringEnabled = true;
                        // Starts the grace period that Timer_Elapsed waits out before it logs ping
                        // failures as errors.
                        website.FilteringEnableTime = DateTime.Now;
                        newConfigWebsites.Remove(website.Id);
                    }
                }

                // Sites still in the list had no rules in this message. They stay in Websites, and
                // the next tick removes their filter.
                foreach (long siteId in newConfigWebsites)
                {
                    var website = Websites.FirstOrDefault(x => x.Id == siteId);
                    website.FilteringEnabled = false;
                }

                // Set only after every site has its new blob.
                ConfigVer = message.ConfigVer;
            }
            catch (Exception ex)
            {
                LogError("Generation ISAPI config error. " + ex.Message, 4);
            }
        }

        /// <summary>
        /// Loads the controller once from a DLL beside the entry assembly and keeps it. A missing
        /// file or type is logged and gives false, and a later call tries again.
        /// </summary>
        private static bool LoadController()
        {
            if (Controller != null)
                return true;

            try
            {
                var iisLibPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ZalvoTroIIS.dll");

                var asm = Assembly.LoadFrom(iisLibPath);
                var controllerType = asm.GetType("ZalvoTro.IsapiLib.IsapiController");

                Controller = Activator.CreateInstance(controllerType) as IIsapiController;
                Log("Controller loaded.", 5, LogLevel.Verbose);
                return true;
            }
            catch (Exception exception)
            {
                LogError("Failed to load ISAPI Controller.", 6, exception);
                return false;
            }
        }

        public static void Start()
        {
            // Does nothing unless the registry support mode includes the ISAPI flag.
            if ((RegistryManager.SupportMode & SupportModesEnum.ISAPI) == 0)
                return;

            if (isStarted)
                return;
            // Set before the controller loads, so a later call returns at the check above even
            // when loading failed.
            isStarted = true;

            CheckDebugMode();

            if (!LoadController())
                return;

            // Must run before the pipe server starts, since its thread count comes from the number
            // of sites.
            LoadWebsites(true);

            try
            {
                // The watcher calls LoadWebsites without the initial flag, so existing filters are
                // kept.
                Controller.SetConfigWatcher(() =>
                {
                    Log("IIS Configuration change detected.", 7, LogLevel.Info);
                    LoadWebsites();
                });
            }
            catch (Exception exception)
            {
                LogError("Failed to start ISAPI Watcher.", 8, exception);
            }

            // Three threads plus one for every ten sites: 25 sites give 3 + 2 = 5.
            IsapiPipeServer.Start(HeaderName, 3 + Websites.Count / 10);

            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            Log("ISAPI Manager started.", 9, LogLevel.Verbose);
        }

        public static void Stop()
        {
            // A tick still running turns the timer back on at its end; with no handler, the timer
            // does nothing more.
            timer.Elapsed -= Timer_Elapsed;
            timer.Enabled = false;
            IsapiPipeServer.Stop();

            if (Controller != null)
            {
                Log("Uninstalling all ISAPI filters", 10, LogLevel.Verbose);
                try
                {
                    Controller.UninstallAllFilters();
                    Log("Uninstalling all ISAPI filters completed.", 11, LogLevel.Verbose);
                }
                catch (Exception exception)
                {
                    LogError("Uninstalling all ISAPI filters failed.", 12, exception);
                }
            }
        }

        /// <summary>
        /// For each site it uninstalls when filtering is off or the manager is disabled, and
        /// installs when filtering is on but no filter is installed. Otherwise, when the filter
        /// hasn't reported for over 2 seconds, it marks the site inactive and pings it. While
        /// Enabled is true, a site whose FilteringEnabled is still null, before any config, is left
        /// alone. A ping error is logged once per change. Within 5 seconds of FilteringEnableTime a
        /// failure is only logged verbosely and not stored, so the site is pinged and logged again
        /// on the next tick.
        /// </summary>
        private static void Timer_Elapsed(object source, ElapsedEventArgs e)
        {
            // Off for the whole run so a slow pass with pings doesn't overlap the next tick; the
            // finally turns it back on even after an exception.
            timer.Enabled = false;
            try
            {
                foreach (var website in Websites)
                {
                    if (website.FilteringEnabled == false || !Enabled)
                    {
                        if (website.IsFilterInstalled)
                            UninstallFilter(website);
                    }
                    else if (website.FilteringEnabled != null)
                    {
                        if (!website.IsFilterInstalled)
                        {
                            InstallFilter(website);
                        }
                        else if ((DateTime.Now - website.LastHeardFrom).TotalSeconds > 2)
                        {
                            if (website.IsActive)
                            {
                                Log("ISAPI stopped responding. Site: " + website.Name + ".", 13, LogLevel.Warning);
                                website.IsActive = false;
                            }

                            // Right after install LastHeardFrom still holds its default value, so
                            // the first tick pings at once. A successful ping clears the stored
                            // error.
                            var pingResult = PingWebsite(website);
                            if (website.PingError != pingResult)
                            {
                                if (pingResult == null)
                                {
                                    Log($"ISAPI ping for {website.Name} successful.", 14, LogLevel.Verbose);
                                    website.PingError = null;
                                }
                                else
                                {
                                    if (website.SecondsSinceFilterInstall > 5)
                                    {
                                        LogError($"ISAPI ping failed for {website.Name}. {pingResult} (this error logged only once)", 15);
                                        website.PingError = pingResult;
                                    }
                                    else
                                        Log($"ISAPI ping failed for {website.Name}, but this may be OK because only {website.SecondsSinceFilterInstall:0.0} sec passed since the filter has been installed. {pingResult}", 16, LogLevel.Verbose);

                                }

                            }
                        }
                    }
                }
            }
            finally
            {
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// In verbose mode it creates the log folder under the Windows directory and lets IIS users
        /// modify it; otherwise it removes that folder and its files.
        /// </summary>
        public static void CheckDebugMode()
        {
            if (RegistryManager.IsVerbose)
            {
                var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "ZalvoTro");
                Directory.CreateDirectory(logFolder);
                try
                {
                    FileManager.SetModifyPermissionsToIisUsers(logFolder);
                }
                catch (Exception ex)
                {
                    LogError("Failed to set permissions for ISAPI logs folder.", 31, ex);
                }
            }
            else
            {
                DeleteLogs();
            }
        }

        /// <summary>
        /// Each file is deleted on its own so one locked file doesn't stop the rest. The
        /// non-recursive Directory.Delete then fails, and logs, if anything is left.
        /// </summary>
        private static void DeleteLogs()
        {
            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "ZalvoTro");
            if (!Directory.Exists(logFolder))
                return;

            var files = Directory.GetFiles(logFolder);
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    LogError("Failed to delete log file: " + file + ".", 29, ex);
                }
            }

            try
            {
                Directory.Delete(logFolder);
            }
            catch (Exception ex)
            {
                LogError("Failed to delete log folder: " + logFolder + ".", 30, ex);
            }

            Log("ISAPI Logs deleted", 31, LogLevel.Verbose);
        }

        /// <summary>
        /// Pipe threads call this with each filter's status. A siteId of uint.MaxValue, or an
        /// unknown site, gives null. When filtering is off the site is returned unchanged, so the
        /// pipe server can still tell that filter to disable itself. Otherwise it marks the site as
        /// heard from and active, stores the counters, fills each rule's name from RuleNames where
        /// known, and passes the bad-IP bytes on.
        /// </summary>
        public static Website OnIsapiMessage(uint siteId, uint numOfRequests, long upTimeSec, RuleInfo[] ruleInfos, byte[] badIps, byte configErrorCode)
        {
            if (siteId == uint.MaxValue)
                return null;

            var website = Websites.FirstOrDefault(x => x.Id == siteId);
            if (website == null)
                return null;

            if (website.FilteringEnabled == false || !Enabled)
                return website;

            website.LastHeardFrom = DateTime.Now;
            if (!website.IsActive)
            {
                Log("ISAPI starts responding. Site: " + website.Name + ".", 17, LogLevel.Info);
                website.IsActive = true;
            }
            website.RequestsPerSec = numOfRequests;
            website.FilterUpTimeSec = upTimeSec;
            website.ConfigErrorCode = configErrorCode;

            // A new server config may change the names meanwhile on another thread.
            lock (RuleNames)
                foreach (var ruleInfo in ruleInfos)
                {
                    if (RuleNames.ContainsKey(ruleInfo.RuleId))
                        ruleInfo.RuleName = RuleNames[ruleInfo.RuleId];
                }

            website.RulesInfo = ruleInfos;

            RalvoVex.Current.AddBadIps(badIps);
            return website;
        }

        /// <summary>
        /// Returns null when the ping succeeds or there is no controller, and an error text
        /// otherwise. Success means the filter answered with status Unused. GetResponse may raise
        /// that as a ProtocolError, so the catch also checks the response inside the exception.
        /// </summary>
        private static string PingWebsite(Website website)
        {
            if (Controller == null)
                return null;

            var webRequest = Controller.CreatePingRequest(website.Name, HeaderName);
            if (webRequest == null)
                return "HTTP(s) binding not found.";

            try
            {
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.Unused)
                    {
                        return null;
                    }
                    else
                    {
                        return $"Unexpected response status code ({response.StatusCode}).";
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var resp = ex.Response as HttpWebResponse)
                        if (resp?.StatusCode == HttpStatusCode.Unused)
                            return null;
                }
                return ex.Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Brings Websites in line with IIS: it renames known sites, adds new ones with their
        /// current filter state, and drops ones IIS no longer lists. On the initial load every
        /// filter is uninstalled first, so CheckFilterInstalled is read after that removal. New
        /// sites keep FilteringEnabled null until the next ProcessConfig.
        /// </summary>
        private static void LoadWebsites(bool initial = false)
        {
            if (Controller == null)
                return;

            IEnumerable<WebsiteInfo> iisWebsites = Controller.GetWebsites();

            if (initial)
                Controller.UninstallAllFilters();

            // Other threads enumerate Websites, so the changes are made to a copy that then
            // replaces it.
            var websites = new List<Website>(Websites);
            foreach (var site in iisWebsites)
            {
                var item = websites.FirstOrDefault(x => x.Id == site.Id);
                if (item != null)
                {
                    if (item.Name != site.Name)
                    {
                        Log("Website name updated: " + site.Name + ".", 18, LogLevel.Info);
                        item.Name = site.Name;
                    }
                }
                else
                {
                    if (!initial)
                        Log("Website added to configuration: " + site.Name + ".", 19, LogLevel.Info);

                    websites.Add(new Website(site.Id, site.Name)
                    {
                        IsFilterInstalled = Controller.CheckFilterInstalled(site.Name),
                    });
                }
            }

            var countRemoved = websites.RemoveAll(w => !iisWebsites.Any(x => x.Id == w.Id));
            Websites = websites;
            if (countRemoved > 0)
            {
                Log($"{countRemoved} websites was removed from IIS.", 20, LogLevel.Info);
            }

            if (initial)
                Log($"Loaded configuration for {Websites.Count} websites from IIS.", 21, LogLevel.Verbose);
        }

        /// <summary>
        /// Maps each of 64 random bytes onto the 36 letters and digits by remainder, so byte 37
        /// gives 37 % 36 = 1, which is 'B'.
        /// </summary>
        private static string GetHeaderName()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var randomBytes = new byte[64];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(randomBytes);
            }
            return new string(randomBytes
                .Select(b => chars[b % chars.Length]).ToArray());
        }

        /// <summary>
        /// Returns at once for a null site, an already installed filter or no controller. If IIS
        /// already has the filter, only the flag is set. On failure the flag stays false, so the
        /// next tick tries again.
        /// </summary>
        public static void InstallFilter(Website website)
        {
            if ((website?.IsFilterInstalled ?? true) || Controller == null)
                return;

            if (Controller.CheckFilterInstalled(website.Name))
            {
                LogError("Filter flagged as not installed, but in fact installed.", 22);
                website.IsFilterInstalled = true;
                return;
            }

            Log("Installing ISAPI filter for " + website.Name + "...", 23, LogLevel.Verbose);

            try
            {
                Controller.InstallFilter(website.Name);
                website.IsFilterInstalled = true;
                Log("ISAPI filter for " + website.Name + " installed.", 24, LogLevel.Info);
            }
            catch (Exception ex)
            {
                LogError("Failed to install the filter.", 25, ex);
            }
        }

        /// <summary>
        /// On failure both flags stay as they were, so the next tick tries again.
        /// </summary>
        private static void UninstallFilter(Website website)
        {
            if (Controller == null)
                return;

            Log("Uninstalling ISAPI filter for " + website.Name + "...", 26, LogLevel.Warning);

            try
            {
                Controller.UninstallFilter(website.Name);
                website.IsFilterInstalled = false;
                website.IsActive = false;
                Log("ISAPI filter for " + website.Name + " uninstalled.", 27, LogLevel.Verbose);
            }
            catch (Exception ex)
            {
                LogError("Failed to uninstall the filter.", 28, ex);
            }
        }

        /// <summary>
        /// Writes a length prefix, a ushort or with use4b a uint, then the ASCII bytes, and treats
        /// null as an empty string. The prefix is the character count, which equals the byte count
        /// because ASCII gives one byte per character.
        /// </summary>
        private static void Write(string s, bool use4b, BinaryWriter w)
        {
            if (s == null)
                s = "";
            if (use4b)
            {
                w.Write((uint)s.Length);
            }
            else
            {
                w.Write((ushort)s.Length);
            }
            w.Write(Encoding.ASCII.GetBytes(s));
        }
    }

    /// <summary>
    /// Holds one rule's status from a filter report. OnIsapiMessage adds RuleName afterwards from
    /// RuleNames.
    /// </summary>
    public class RuleInfo
    {
        public int RuleId;
        public string RuleName;
        public bool IsActive;
        public uint TriggerCount;
    }

    public class Website
    {
        public long Id { get; }
        public string Name { get; set; }
        /// <summary>
        /// Null until a config names the site, true when the site has rules, and false when it has
        /// none.
        /// </summary>
        public bool? FilteringEnabled { get; set; }
        public bool IsFilterInstalled { get; set; }
        public DateTime FilteringEnableTime { get; set; }

        /// <summary>
        /// Counts from FilteringEnableTime, which ProcessConfig sets, and not from the moment the
        /// filter was installed.
        /// </summary>
        public double SecondsSinceFilterInstall => (DateTime.Now - FilteringEnableTime).TotalSeconds;

        public bool IsActive { get; set; }

        public uint RequestsPerSec { get; set; }

        public long FilterUpTimeSec { get; set; }

        public byte ConfigErrorCode { get; set; }

        public string PingError { get; set; }

        public DateTime LastHeardFrom { get; set; }

        public byte[] Config { get; set; }

        public RuleInfo[] RulesInfo { get; set; }

        public Website(long id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
