/*
 * Runs as a Windows service that installs a CA certificate and an HTTPS validation callback on
 * start. It then opens a named pipe for a client app, starts the ISAPI filter, connects to the web
 * portal with a device key read from the registry, and starts further managers. The Status setter
 * drives filtering: losing the portal from Connected starts a five-minute countdown on a shared
 * one-second timer, after which filtering is switched off, while returning to Connected switches
 * it back on. The timer is static, but its countdown and tick handler belong to the instance kept
 * in Current. An installer class registers the service to run as LocalSystem with automatic start.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.ServiceProcess;
using System.ComponentModel;
using RalvoVex.ISAPI;
using System.Threading;
using System.Configuration.Install;
using System.Reflection;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using RalvoVex.Managers;
using System.Management;
using RalvoVex.WebPortalConnect;
using System.Net.Security;
using System.Security.Cryptography;
using RalvoVex.Firewall;
using ZalvoTro.Lib;
using RalvoVex.ClientAppConnect;
using System.Timers;
using Microsoft.Win32;
using Microsoft.CSharp;

namespace RalvoVex
{
    public class RalvoVex : ServiceBase
    {
        public static RalvoVex Current { get; private set; }
        /// <summary>
        /// Setting the same value again does nothing, so each transition acts once. _status is
        /// assigned last, so the checks below compare against the old value. Example: going from
        /// Connected to NoServerConnection starts the countdown. Going on to NotPaid changes
        /// nothing, because the old value is no longer Connected. Going back to Connected restarts
        /// filtering and stops the timer.
        /// </summary>
        public ZalvoTro.Lib.ServiceStatus Status
        {
            get { return _status; }
            set
            {
                if (value == _status) { return; }

                // Losing the portal or payment starts a grace countdown instead of stopping
                // filters at once. This happens only when leaving Connected, so a repeated loss
                // does not reset the countdown.
                if (value == ServiceStatus.NoServerConnection || value == ServiceStatus.NotPaid)
                {
                    if (_status == ServiceStatus.Connected) { StartDisconnectTimer(); }
                }
                else if (value != ServiceStatus.Connected)
                {
                    // Any other non-Connected state, such as NoKey, stops the filters immediately
                    // and cancels a pending countdown.
                    StopFiltering(value.ToString());
                    StopDisconnectTimer(string.Format("service status: {0}", value));
                }
                
                // Under the timer's lock, so that a countdown ending meanwhile can't stop the
                // filtering again.
                if (value == ServiceStatus.Connected) { lock (DisconnectTimer) { StartFiltering(); StopDisconnectTimer("connection restored"); } }

                // Both key failures also delete the stored files, after the filtering changes
                // above have run.
                if (value == ServiceStatus.NoKey || value == ServiceStatus.WrongKey)
                    FileManager.DeleteFiles();

                _status = value;
            }
        }       
        public bool IsDataDownloading { get; set; } = false;
        private ServiceStatus _status;
        /// <summary>
        /// Ticks once per second. It also serves as the lock that keeps countdown ticks and the
        /// restoring of filtering from interleaving.
        /// </summary>
        private static readonly System.Timers.Timer DisconnectTimer = new System.Timers.Timer(1000);
        /// <summary>
        /// Seconds left before filtering stops. It is decremented on each tick, only under the
        /// timer lock.
        /// </summary>
        private int DisconnectCountdown = 0;
        /// <summary>
        /// True while the filters are off. It makes StopFiltering and StartFiltering return early
        /// on repeat calls, so each logs only on a real change.
        /// </summary>
        private bool _isFilteringStopped;
        private SocketClient socketClient = null;
        private IContainer components = null;

        /// <summary>
        /// Turns off both the ISAPI filter and the firewall and logs the reason. Returns early if
        /// filtering is already stopped.
        /// </summary>
        private void StopFiltering(string reason)
        {
            if (_isFilteringStopped) { return; }
            EventLogManager.WriteError(LogMessageSource.Misc, "All filters are stopping now. Reason: " + reason, EventIds.StopFiltering);
            IsapiManager.Enabled = false; FirewallManager.Enabled = false;
            _isFilteringStopped = true;
        }

        /// <summary>
        /// Acts only if filtering was previously stopped. A first connection therefore leaves the
        /// managers' Enabled flags untouched.
        /// </summary>
        private void StartFiltering()
        {
            if (!_isFilteringStopped) { return; }
            EventLogManager.Write(LogMessageSource.Misc, "Filtering started (Web Portal connection restored).", EventIds.StartFiltering, LogLevel.Info);
            IsapiManager.Enabled = true; FirewallManager.Enabled = true;
            _isFilteringStopped = false;
        }

        /// <summary>
        /// Resets the countdown to 300 seconds before starting, so each call gives the full grace
        /// period.
        /// </summary>
        private void StartDisconnectTimer()
        {
            EventLogManager.WriteError(LogMessageSource.Misc, "Web Portal connection lost. Disconnect timer started. Filtering will stop in 5 min.", EventIds.StartDisconnectTimer);
            DisconnectCountdown = 5 * 60; // sec left            
            RalvoVex.DisconnectTimer.Start();
        }

        /// <summary>
        /// Logs only if the timer was running, so repeated stops stay silent. The log records how
        /// many seconds were still left.
        /// </summary>
        private void StopDisconnectTimer(string reason)
        {
            if (RalvoVex.DisconnectTimer.Enabled)
                EventLogManager.Write(LogMessageSource.Misc, String.Format("Disconnect timer stopped ({0} sec left). Reason: {1}.",
                    DisconnectCountdown, reason), EventIds.StopDisconnectTimer, LogLevel.Info);

            RalvoVex.DisconnectTimer.Stop();
        }

        /// <summary>
        /// Each one-second tick decrements the countdown under the same lock the Status setter
        /// takes when reconnecting. At zero, the timer is stopped before filtering is. Example:
        /// after StartDisconnectTimer, the 300th tick brings the countdown to 0 and stops
        /// filtering.
        /// </summary>
        private void DisconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (DisconnectTimer)
            {
                // A tick that waited for the lock while the connection came back finds the timer stopped.
                if (DisconnectTimer.Enabled && --DisconnectCountdown <= 0) { DisconnectTimer.Stop(); StopFiltering("web portal connection timeout"); }
            }
        }

        public string ServerName { get; set; }

        public static string ServerHost
        {
            // Falls back to the default host and port when the registry has no value. The setter
            // writes straight to the registry.
            get { return RegistryManager.ServerHost ?? DEFAULT_SERVER_HOST; }
            set { RegistryManager.ServerHost = value; }
        }

        public const string HEADER_HOST = "service2.zalvotro.example";

        public const string DEFAULT_SERVER_HOST = "service.zalvotro.example:5943";
        public const byte API_VERSION = 1;

        public bool GetBadIps(out byte[] badIpsRaw)
        {
            // Does not block: returns false, with a null array, when the queue is empty.
            return BadIps.TryDequeue(out badIpsRaw);
        }
        /// <summary>
        /// Thread-safe queue of raw bad-IP batches, filled by AddBadIps and drained by GetBadIps.
        /// </summary>
        readonly ConcurrentQueue<byte[]> BadIps = new ConcurrentQueue<byte[]>();
        const int BAD_IP_QUEUE_MAX = 100;
        public void AddBadIps(byte[] badIps)
        {
            // Null or empty batches are ignored, and new batches are dropped once 100 are already
            // waiting.
            if (badIps == null || badIps.Length == 0 || BadIps.Count >= BAD_IP_QUEUE_MAX) { return; }
            BadIps.Enqueue(badIps);
        }

        public void RenameServer(string newName)
        {
            // Acts only while a socket client exists, the service is Connected and the name
            // actually differs. The local name is updated before the client is told.
            if (socketClient == null || Current.Status != ServiceStatus.Connected || ServerName == newName) { return; }
            ServerName = newName;
            socketClient.RenameServer(newName);
        }
        private const string ZALVOTRO_CA_THUMBPRINT = "5C2B2EA373D33C35F8313ADD0BBD791F8F5A160C";
        #region Service Control
        /// <summary>
        /// Assembly version string, or "Unknown" when the assembly has no version.
        /// </summary>
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
        public static readonly string VersionFull = Version + " " + "Windows";
        /// <summary>
        /// Registers itself as Current so other components can reach the running instance, then
        /// hooks the static timer's tick to this instance.
        /// </summary>
        public RalvoVex()
        {
            InitializeComponent();
            Current = this;
            DisconnectTimer.Elapsed += DisconnectTimer_Elapsed;
        }

        /// <summary>
        /// Without a registration key, an existing client is kept and the call returns. A non-empty
        /// key first writes a freshly generated device key to the registry and deletes stored
        /// files. An empty but non-null key skips that step but still replaces the client. If the
        /// stored key fails validation, Status becomes NoKey and no client is created. Otherwise
        /// any old client is stopped with the given reason and replaced.
        /// </summary>
        public void ConnectToServer(string reason, string registrationKey = null, string deviceName = null)
        {
            if (socketClient != null && registrationKey == null) { return; }
            if (!string.IsNullOrEmpty(registrationKey) )
            {
                RegistryManager.DeviceKey = DeviceKeyManager.GenerateDeviceKey();
                FileManager.DeleteFiles();
            }

            var key = RegistryManager.DeviceKey;
            if (!DeviceKeyManager.ValidateDeviceKey(key)) { Status = ServiceStatus.NoKey; return; }

            socketClient?.Stop(reason);
            socketClient = new SocketClient(key) { DeviceName = deviceName, RegistrationKey = registrationKey };
            socketClient.OnDisconnect += SocketClient_OnDisconnect;
            socketClient.Start();
        }

        private void SocketClient_OnDisconnect()
        {
            // Clearing the field lets the next ConnectToServer call without a registration key
            // create a new client.
            socketClient = null;
        }

        static void InstallCertificateValidator()
        {
            // Process-wide callback for HTTPS requests made through ServicePointManager. Requests
            // with the local ping user agent are accepted outright. Otherwise the certificate must
            // be present and match the host name, and the last chain element must carry the pinned
            // CA thumbprint.
            ServicePointManager.ServerCertificateValidationCallback += delegate (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                if ((sender as HttpWebRequest)?.UserAgent == "ZalvoTro Local Ping") { return true; }
                if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNotAvailable |
                    SslPolicyErrors.RemoteCertificateNameMismatch)) != 0) return false;
                if (chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint != ZALVOTRO_CA_THUMBPRINT) { return false; }
                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    // UntrustedRoot is masked out, since InstallCACert places the CA in the
                    // intermediate authority store rather than the root store. Any other status
                    // flag rejects the certificate.
                    if ((status.Status & ~X509ChainStatusFlags.UntrustedRoot) != X509ChainStatusFlags.NoError) return false;
                }
                return true;
            };
        }

        /// <summary>
        /// Reads ZalvoTroCA.crt from the executable's folder and adds it to the current user's
        /// intermediate certificate authority store. Nothing is added if a certificate with the
        /// pinned thumbprint is already there. The early return still disposes the store through
        /// using.
        /// </summary>
        private static void InstallCACert()
        {
            var certificateFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ZalvoTroCA.crt");

            using (X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.Thumbprint == ZALVOTRO_CA_THUMBPRINT)
                        return;
                }
                store.Close();

                X509Certificate2 certZalvoTroCA = new X509Certificate2(certificateFile);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certZalvoTroCA);
            }
        }

        const string BEAKON_NAME = "bkfibp64";
        string BeakonFilename => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), BEAKON_NAME);
        public int ReadBeakon()
        {
            if (!File.Exists(BeakonFilename)) return 0;
            // Interprets the file's first four bytes as an Int32. A missing file gives 0. A file
            // shorter than four bytes throws, which is logged, and 0 is returned.
            try { return BitConverter.ToInt32(File.ReadAllBytes(BeakonFilename), 0); }
            catch (Exception ex) {  EventLogManager.WriteError(LogMessageSource.Misc, "Failed to read BK.", EventIds.ReadBeakon, ex); }
            return 0;
        }

        public void SetBeakon(int value)
        {
            // Overwrites the file with the four bytes of value in machine byte order. Failures are
            // logged, not thrown.
            try { File.WriteAllBytes(BeakonFilename, BitConverter.GetBytes(value)); }
            catch (Exception ex) { EventLogManager.WriteError(LogMessageSource.Misc, "Failed to set BK.", EventIds.SetBeakon, ex); }
        }

        ClientAppConnect.NamedPipeServer clientAppConnection;
        /// <summary>
        /// The CA certificate and validator are installed before any connection is made. Any
        /// failure is written to a text file and rethrown, so the service start fails.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            EventLogManager.Write(LogMessageSource.Misc, "RalvoVex starting...", EventIds.ServiceStart, LogLevel.Info);
            try
            {
                InstallCACert();
                InstallCertificateValidator();
                clientAppConnection = new NamedPipeServer(); clientAppConnection.Start(); // open named pipe for client app
                IsapiManager.Start();
                ConnectToServer("service start");

                BaManager.Start();
                UpdatesManager.Start();
                EventLogManager.Write(LogMessageSource.Misc, $"RalvoVex started. Support mode: {RegistryManager.SupportMode}.", EventIds.ServiceStarted, LogLevel.Info);
            }
            catch (Exception ex)
            {
                EventLogManager.LogTextFile("Failed to start the service.", ex);
                throw;
            }
        }

        /// <summary>
        /// Set by StopSelf so that OnStop ends the process with exit code 1 after cleanup.
        /// </summary>
        private bool abortFlag = false;

        /// <summary>
        /// Stops the firewall first, then the portal client, the pipe, the ISAPI filter and
        /// updates. An exception skips the remaining steps but is logged rather than thrown.
        /// </summary>
        protected override void OnStop()
        {
            EventLogManager.Write(LogMessageSource.Misc, "RalvoVex stopping...", EventIds.ServiceStop, LogLevel.Info);
            try
            {
                FirewallManager.Stop();
                socketClient?.Stop("stopping the service");
                clientAppConnection?.Stop(); // close named pipe for client app
                IsapiManager.Stop();
                UpdatesManager.Stop();
                EventLogManager.Write(LogMessageSource.Misc, "RalvoVex stopped", EventIds.ServiceStopped, LogLevel.Warning);
            }
            catch (Exception ex) { EventLogManager.WriteError(LogMessageSource.Misc, "Problem during RalvoVex STOP.", EventIds.ServiceStopFailed, ex); }
            if (abortFlag) Environment.Exit(1);
        }

        protected override void OnShutdown()
        {
            EventLogManager.Write(LogMessageSource.Misc, "Stopping RalvoVex due to system reboot.", EventIds.ServiceShutdown, LogLevel.Warning);
            base.OnShutdown();
        }

        /// <summary>
        /// Sets abortFlag first, then asks for the stop from a new thread through
        /// ServiceController, so the caller does not wait on the stop itself.
        /// </summary>
        public void StopSelf()
        {
            abortFlag = true;
            EventLogManager.Write(LogMessageSource.Misc, "Stopping the service (self-stop)...", EventIds.ServiceStopSelf, LogLevel.Warning);
            new Thread(() =>
            {
                var sc = new ServiceController(this.ServiceName);
                try { sc.Stop(); }
                catch (Exception ex) { EventLogManager.WriteError(LogMessageSource.Misc, "Failed to stop the service (self-stop).", EventIds.ServiceStopSelfFailed, ex); }
            }).Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "ZalvoTro";
        }
        #endregion
    }

    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new RalvoVex());
        }
    }

    /// <summary>
    /// Registers a service named ZalvoTro, matching the ServiceName set in the service's own
    /// InitializeComponent, to run as LocalSystem with automatic start.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private ServiceProcessInstaller ZalvoTroProcessInstaller;
        private ServiceInstaller RalvoVexInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ZalvoTroProcessInstaller = new ServiceProcessInstaller();
            this.RalvoVexInstaller = new ServiceInstaller();

            this.ZalvoTroProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.ZalvoTroProcessInstaller.Password = null;
            this.ZalvoTroProcessInstaller.Username = null;

            this.RalvoVexInstaller.Description = "Provides advanced DDoS protection, firewall services, and network traffic filtering by ZalvoTro.example";
            this.RalvoVexInstaller.ServiceName = "ZalvoTro";
            this.RalvoVexInstaller.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] { this.ZalvoTroProcessInstaller, this.RalvoVexInstaller });
        }
    }
}
