/*
 * Start runs Run on a background thread, which connects, sends a hello with the keys and then
 * alternates Handle and a report every five seconds until cancelled. Handle turns each portal
 * answer into a service status and, for a new configuration, applies it and starts fetching the
 * rule files it names; when the downloads finish, Downloads_OnAllDownloaded applies it once more.
 * Exchange holds a lock for each write and read, so RenameServer, called from other threads, never
 * interleaves with a report. A failure closes the socket and Run retries after ten seconds; Stop
 * ends the whole cycle.
 */
using Newtonsoft.Json;
using RalvoVex.Firewall;
using RalvoVex.ISAPI;
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using ZalvoTro.Lib;

namespace RalvoVex
{
    /// <summary>
    /// The service's link to the web portal: a TLS connection to ServerHost carrying one JSON
    /// message a line. The service opens with its keys, then reports every few seconds; the portal
    /// answers each message with a WebPortalAnswer. A lost connection is tried again until Stop.
    /// </summary>
    internal class SocketClient
    {
        private const int REPORT_INTERVAL_MS = 5_000;
        private const int RECONNECT_DELAY_MS = 10_000;

        /// <summary>
        /// Null properties are left out of every message, so a hello with RegistrationKey and
        /// DeviceName cleared carries only the device key fields.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        private readonly string DeviceKey;
        private readonly DownloadManager Downloads;
        private readonly CancellationTokenSource CancelTs = new CancellationTokenSource();
        /// <summary>
        /// Holds one request and its answer line together across threads.
        /// </summary>
        private readonly object exchangeLock = new object();
        /// <summary>
        /// Keeps the link thread and the download callback from applying a configuration at the
        /// same time.
        /// </summary>
        private readonly object configLock = new object();
        private TcpClient tcpClient;
        private StreamReader reader;
        private StreamWriter writer;
        /// <summary>
        /// The last configuration received; reused when downloads finish and reported back as
        /// ConfigVer.
        /// </summary>
        private ServerConfigurationMessage Config;

        public string DeviceName { get; set; }
        public string RegistrationKey { get; set; }
        public event Action OnDisconnect;

        public SocketClient(string deviceKey)
        {
            DeviceKey = deviceKey;
            Downloads = new DownloadManager(deviceKey);
            Downloads.OnAllDownloaded += Downloads_OnAllDownloaded;
        }

        private static void Log(string message, int eventId, LogLevel logLevel)
        {
            EventLogManager.Write(LogMessageSource.WebPortalSocket, message, eventId, logLevel);
        }

        private static void LogError(string message, int eventId, Exception ex)
        {
            EventLogManager.WriteError(LogMessageSource.WebPortalSocket, message, eventId, ex);
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Stop(string reason)
        {
            // Only the first call acts; later calls return at once without logging or raising
            // OnDisconnect again.
            if (CancelTs.IsCancellationRequested)
                return;

            Log($"Web Portal connection closed ({reason}).", 1, LogLevel.Info);
            // Cancelled before the socket is closed, so the read that fails in Run sees
            // cancellation and ends quietly instead of logging a retry.
            CancelTs.Cancel();
            tcpClient?.Close();
            Downloads.Dispose();
            OnDisconnect?.Invoke();
        }

        public void RenameServer(string name)
        {
            try
            {
                // Its answer goes through Handle like a report's, so a new configuration or a
                // declined key is acted on here too; failures are only logged.
                Handle(Exchange(new { ServerName = name }));
            }
            catch (Exception ex)
            {
                LogError("Failed to send the new server name.", 2, ex);
            }
        }

        private void Run()
        {
            while (!CancelTs.IsCancellationRequested)
            {
                try
                {
                    // After a loss the status stays NoServerConnection, so the disconnect timer runs on.
                    if (RalvoVex.Current.Status != ServiceStatus.NoServerConnection)
                        RalvoVex.Current.Status = ServiceStatus.Connecting;

                    Connect();
                    var answer = Exchange(new
                    {
                        ApiVersion = RalvoVex.API_VERSION,
                        Version = RalvoVex.VersionFull,
                        DeviceKey,
                        Beakon = RalvoVex.Current.ReadBeakon(),
                        RegistrationKey,
                        DeviceName,
                    });
                    // WaitOne returns true when cancelled, ending the loop; otherwise a report is
                    // sent every five seconds and its answer handled. Handle returns false only
                    // once cancellation is set.
                    while (Handle(answer) && !CancelTs.Token.WaitHandle.WaitOne(REPORT_INTERVAL_MS))
                        answer = Exchange(GetReport());
                }
                catch (Exception ex)
                {
                    // Stop closing the socket makes the pending read fail; that case leaves the
                    // loop without logging.
                    if (CancelTs.IsCancellationRequested)
                        break;

                    LogError("Web Portal connection failed. Will retry.", 3, ex);
                    RalvoVex.Current.Status = ServiceStatus.NoServerConnection;
                    CancelTs.Token.WaitHandle.WaitOne(RECONNECT_DELAY_MS);
                }
                finally
                {
                    // The socket of every attempt is closed, after a failure and after a normal
                    // end alike.
                    tcpClient?.Close();
                }
            }
        }

        /// <summary>
        /// ServerHost is host:port; the certificate is checked by the validator the service installs.
        /// </summary>
        private void Connect()
        {
            var host = RalvoVex.ServerHost;
            var separator = host.LastIndexOf(':');
            tcpClient = new TcpClient();
            tcpClient.Connect(host.Substring(0, separator), int.Parse(host.Substring(separator + 1)));
            // A read that waits longer than a minute for the portal fails, which Run treats as a
            // lost connection.
            tcpClient.ReceiveTimeout = 60_000;

            var ssl = new SslStream(tcpClient.GetStream(), false,
                (sender, certificate, chain, errors) => ServicePointManager.ServerCertificateValidationCallback(this, certificate, chain, errors));
            // The certificate is checked against HEADER_HOST, not the host part of ServerHost.
            ssl.AuthenticateAsClient(RalvoVex.HEADER_HOST);
            reader = new StreamReader(ssl);
            // Each message leaves at once, ending in a single line feed, matching the
            // one-message-per-line reads.
            writer = new StreamWriter(ssl) { AutoFlush = true, NewLine = "\n" };
            Log("Connected to the Web Portal " + host + ".", 4, LogLevel.Verbose);
        }

        private WebPortalAnswer Exchange(object message)
        {
            lock (exchangeLock)
            {
                writer.WriteLine(JsonConvert.SerializeObject(message, JsonSettings));
                var line = reader.ReadLine();
                // End of stream means the portal closed; it is turned into an exception so Run
                // reconnects.
                if (line == null)
                    throw new IOException("The Web Portal closed the connection.");
                return JsonConvert.DeserializeObject<WebPortalAnswer>(line);
            }
        }

        /// <summary>
        /// Returns false once the connection is to end.
        /// </summary>
        private bool Handle(WebPortalAnswer answer)
        {
            Log($"Web Portal answer: {answer.Answer}.", 5, LogLevel.Verbose);
            switch (answer.Answer)
            {
                case WebPortalAnswerType.KeyAccepted:
                    // Registered: later hellos carry the device key alone.
                    RegistrationKey = DeviceName = null;
                    RalvoVex.Current.SetBeakon(answer.UserId);
                    RalvoVex.Current.Status = ServiceStatus.Connected;
                    break;

                case WebPortalAnswerType.UpToDate:
                    RalvoVex.Current.Status = ServiceStatus.Connected;
                    break;

                // The device is stopped for good here: Stop cancels the link, and returning false
                // ends the report loop.
                case WebPortalAnswerType.WrongKey:
                    RalvoVex.Current.Status = ServiceStatus.WrongKey;
                    Stop("the device key is declined");
                    return false;

                case WebPortalAnswerType.NoSubscription:
                    RalvoVex.Current.Status = ServiceStatus.NotPaid;
                    break;

                case WebPortalAnswerType.NewConfig:
                    Log($"New configuration {answer.Config.ConfigVer} received.", 6, LogLevel.Info);
                    Config = answer.Config;
                    RalvoVex.Current.ServerName = Config.ServerName;
                    // Applied first, then downloads are started for the files it needs; once these
                    // arrive the configuration is applied again.
                    ProcessConfig(Config);
                    DownloadFiles(Config);
                    RalvoVex.Current.Status = ServiceStatus.Connected;
                    break;
            }
            return !CancelTs.IsCancellationRequested;
        }

        /// <summary>
        /// Called by the link and by finished downloads, one at a time.
        /// </summary>
        private void ProcessConfig(ServerConfigurationMessage config)
        {
            // An exception from IsapiManager is not caught here; through Handle it ends the
            // connection and Run reconnects. Firewall failures are logged and the website part
            // stays applied.
            lock (configLock)
            {
                IsapiManager.ProcessConfig(config);
                try
                {
                    FirewallManager.ProcessConfig(config);
                }
                catch (Exception ex)
                {
                    LogError("Failed to process the firewall configuration.", 7, ex);
                }
            }
        }

        /// <summary>
        /// Fetches the files of every rule that are missing or of another version.
        /// </summary>
        private void DownloadFiles(ServerConfigurationMessage config)
        {
            var files = new FileManager();
            files.CheckFiles();

            void Download(DownloadManager.FileType type, DownloadableFileInfo file, Dictionary<int, long> versions)
            {
                // Fetched when the id has no local version or a different one: with local version
                // 3 for id 7, version 3 is skipped and version 4 is fetched.
                if (file != null && !(versions.TryGetValue(file.Id, out var ver) && ver == file.Ver))
                    Downloads.Download(type, file.Id, file.Ver);
            }

            Downloads.StartNewConfig();
            // Firewall rules come first, then every website's rules; either collection may be null
            // and then adds nothing.
            var rules = (config.FirewallRules ?? Enumerable.Empty<RuleMessage>())
                .Concat(config.WebsiteRules?.Values.SelectMany(x => x) ?? Enumerable.Empty<RuleMessage>());
            foreach (var rule in rules)
            {
                Download(DownloadManager.FileType.Multiset, rule.RegularMultiset, files.MultisetVer);
                Download(DownloadManager.FileType.FlaggedMultiset, rule.FlaggedMultiset, files.FlaggedMultisetVer);
                // Firewall rules have no static response, so the cast gives null and nothing is
                // fetched.
                Download(DownloadManager.FileType.StaticResponse, (rule as WebsiteRuleMessage)?.StaticResponse, files.StaticRespVer);
            }
            Downloads.EndNewConfig();
            RalvoVex.Current.IsDataDownloading = Downloads.IsDownloading;
        }

        /// <summary>
        /// Applies the configuration again once its files are here, so the static responses are read.
        /// </summary>
        private void Downloads_OnAllDownloaded()
        {
            RalvoVex.Current.IsDataDownloading = false;
            // Nothing is applied after Stop or before any configuration was received.
            if (Config == null || CancelTs.IsCancellationRequested)
                return;

            Log("All files downloaded. Applying the configuration again.", 8, LogLevel.Info);
            ProcessConfig(Config);
        }

        private object GetReport()
        {
            // Status checks run in order: filtering not exactly true gives Disabled, then a
            // missing filter NoFilterInstalled, then an inactive one NotActive, else Active.
            // ConfigVer is 0 until a configuration has arrived.
            return new
            {
                Websites = IsapiManager.Websites.ToArray().Select(x => new
                {
                    x.Id,
                    x.Name,
                    Status = x.FilteringEnabled != true ? WebsiteStatusEnum.Disabled
                        : !x.IsFilterInstalled ? WebsiteStatusEnum.NoFilterInstalled
                        : !x.IsActive ? WebsiteStatusEnum.NotActive
                        : WebsiteStatusEnum.Active,
                    x.RequestsPerSec,
                    x.FilterUpTimeSec,
                    x.ConfigErrorCode,
                    x.PingError,
                    x.RulesInfo,
                }),
                Firewall = FirewallManager.GetFirewallData(),
                ConfigVer = Config?.ConfigVer ?? 0,
            };
        }
    }
}
