/*
 * Declares operations for managing a filter per website: listing websites, checking, installing
 * and removing it, building a ping request, and registering a config-change callback.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace ZalvoTro.Lib
{
    public interface IIsapiController
    {
        void SetConfigWatcher(Action onConfigChanged);
        HttpWebRequest CreatePingRequest(string websiteName, string headerName);
        IEnumerable<WebsiteInfo> GetWebsites();
        bool CheckFilterInstalled(string websiteName);
        void InstallFilter(string websiteName);
        void UninstallFilter(string websiteName);
        void UninstallAllFilters();
    }
}
