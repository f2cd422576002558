/*
 * Manages an IIS ISAPI filter for chosen websites through the IIS administration API: it lists
 * sites, reports whether the filter is registered, and adds or removes the filter entries in
 * applicationHost.config. Installing writes one entry per bitness and switches the site's
 * application pool to suspend on idle. Uninstalling removes the entries and recycles the pool. An
 * optional file watcher reports IIS configuration edits, and every commit goes through
 * CommitChanges, which pauses that watcher so the class's own writes are not reported back to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZalvoTro.Lib;
using Microsoft.Web.Administration;

namespace ZalvoTro.IsapiLib
{
    public class IsapiController : IIsapiController
    {
        /// <summary>
        /// Filled with "32" or "64", giving for example "ZalvoTro-ISAPI-64.dll", which is looked up
        /// beside the entry assembly.
        /// </summary>
        private const string ISAPI_FILTER_NAME = "ZalvoTro-ISAPI-{0}.dll"; // use {0} for bitness

        /// <summary>
        /// Stays null until SetConfigWatcher runs, so CommitChanges checks for null before toggling
        /// it.
        /// </summary>
        private FileSystemWatcher configWatcher;

        /// <summary>
        /// Watches the inetsrv\config folder under the system directory and calls the callback on
        /// every last-write change to any file there; FileSystemWatcher raises these events on a
        /// background thread, and one save can raise several.
        /// </summary>
        public void SetConfigWatcher(Action onConfigChanged)
        {
            // Watching only for configuration file changes.
            var iisDirInfo = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\"));
            configWatcher = new FileSystemWatcher(iisDirInfo.FullName)
            {
                NotifyFilter = NotifyFilters.LastWrite,
            };
            configWatcher.Changed += (sender, e) => {
                onConfigChanged?.Invoke();
            };
            configWatcher.EnableRaisingEvents = true;
        }

        public System.Net.HttpWebRequest CreatePingRequest(string websiteName, string headerName)
        {
            // Returns null when no site has this name or none of its bindings is http or https.
            var website = new ServerManager().Sites.FirstOrDefault(s => s.Name == websiteName);
            var httpBinding = website?.Bindings.FirstOrDefault(x => x.Protocol == "http" || x.Protocol == "https");
            if (httpBinding == null)
                return null;

            var address = httpBinding.EndPoint.Address.ToString();
            // A binding on all addresses cannot be dialed, so a fixed local address is used and
            // the binding's Host is still sent below.
            if (address == "0.0.0.0")
                address = "127.0.222.111";
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create($"{httpBinding.Protocol}://{address}:{httpBinding.EndPoint.Port}");
            if (httpBinding.Host.Length > 0)
                request.Host = httpBinding.Host;
            // HttpWebRequest.Timeout is in milliseconds, so this allows only 100 ms.
            request.Timeout = 100;
            // Sends the site Id plus one, so site 1 sends "2".
            request.Headers.Add(headerName, $"{website.Id + 1}");
            request.UserAgent = "ZalvoTro Local Ping";
            return request;
        }

        public IEnumerable<WebsiteInfo> GetWebsites()
        {
            var serverManager = new ServerManager();
            var list = new List<WebsiteInfo>();
            foreach (Site site in serverManager.Sites)
            {
                // A site with no bindings, or only ftp bindings, is left out.
                if (site.Bindings.Any(x => x.Protocol != "ftp")) // Only web-sites are allowed.
                {
                    list.Add(new WebsiteInfo(site.Id, site.Name));
                }
            }
            return list;
        }

        public bool CheckFilterInstalled(string websiteName)
        {
            var serverManager = new ServerManager();
            var config = serverManager.GetApplicationHostConfiguration();
            var section = config.GetSection("system.webServer/isapiFilters", websiteName);
            var collection = section.GetCollection();
            foreach (var row in collection)
            {
                // Any filter whose name starts with "ZalvoTro_" counts, matching the names
                // InstallFilter writes for either bitness.
                if (row["name"].ToString().StartsWith("ZalvoTro_"))
                {
                    return true;
                }
            }
            return false;
        }

        private static ApplicationPool GetApplicationPool(ServerManager serverManager, string siteName)
        {
            // First throws when no site or pool matches, and the pool is taken from the site's
            // first application.
            var website = serverManager.Sites.First(s => s.Name == siteName);
            var poolName = website.Applications[0].ApplicationPoolName;
            return serverManager.ApplicationPools.First(p => p.Name == poolName);
        }

        private void CommitChanges(ServerManager serverManager)
        {
            // Paused so the commit's own write to the config folder does not fire the change
            // callback; finally restores it even if the commit throws.
            if (configWatcher != null)
                configWatcher.EnableRaisingEvents = false;
            try
            {
                serverManager.CommitChanges();
            }
            finally
            {
                if (configWatcher != null)
                    configWatcher.EnableRaisingEvents = true;
            }
        }

        public void InstallFilter(string websiteName)
        {
            // Every file is checked before any config edit, so a missing library throws with
            // nothing changed.
            var bitnesses = new[] { "32", "64" };
            var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            foreach (var bitness in bitnesses)
            {
                var isapiLibPath = Path.Combine(dir, string.Format(ISAPI_FILTER_NAME, bitness));
                if (!File.Exists(isapiLibPath))
                {
                    throw new Exception($"ISAPI library for x{bitness} is missing. File: {isapiLibPath}");
                }
            }

            // Adds one filter per bitness with a bitness precondition, so IIS loads only the DLL
            // matching the worker process; existing entries are not checked first.
            void ModifyConfigCollection(ConfigurationElementCollection filters)
            {
                foreach (var bitness in bitnesses)
                {
                    var addElement = filters.CreateElement("filter");
                    addElement["name"] = $"ZalvoTro_{bitness}Bit";
                    addElement["preCondition"] = $"bitness{bitness}";
                    addElement["path"] = Path.Combine(dir, string.Format(ISAPI_FILTER_NAME, bitness));
                    filters.Add(addElement);
                }
            }

            var serverManager = new ServerManager();
            var config = serverManager.GetApplicationHostConfiguration();
            var section = config.GetSection("system.webServer/isapiFilters", websiteName);
            var collection = section.GetCollection();
            ModifyConfigCollection(collection);

            // Set idleTimeoutAction="Suspend" because the filter doesn't work otherwise.
            var pool = GetApplicationPool(serverManager, websiteName);
            pool.ProcessModel.IdleTimeoutAction = IdleTimeoutAction.Suspend;

            CommitChanges(serverManager);
        }

        public void UninstallFilter(string websiteName)
        {
            var serverManager = new ServerManager();
            var config = serverManager.GetApplicationHostConfiguration();
            var section = config.GetSection("system.webServer/isapiFilters", websiteName);
            var collection = section.GetCollection();
            var dirty = false; // true if something has changed.
            // ToArray takes a snapshot so rows can be removed from the live collection while
            // looping.
            foreach (var row in collection.ToArray())
            {
                if (row["name"].ToString().StartsWith("ZalvoTro_"))
                {
                    collection.Remove(row);
                    dirty = true;
                }
            }
            // Skips the commit and the recycle when no matching filter was found.
            if (dirty)
            {
                CommitChanges(serverManager);
                try
                {
                    // Recycling restarts the pool's worker processes after the removal is
                    // committed; any failure here is swallowed, so the method still returns
                    // normally.
                    GetApplicationPool(serverManager, websiteName).Recycle();
                }
                catch // Recycling is not critical and may fail.
                {
                }
            }
        }

        public void UninstallAllFilters()
        {
            // A ServerManager is read-only once it has committed, so each site is cleaned by
            // UninstallFilter with its own; changes are committed once per site that changed.
            foreach (var site in new ServerManager().Sites)
                UninstallFilter(site.Name);
        }
    }
}
