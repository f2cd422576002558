/*
 * The shared Current instance reports the state of the local Windows service named by SERVICE_NAME
 * and sends it commands through the named pipe client. Refresh is the polling step. It asks the
 * service controller whether the service exists and is running, then requests status over the
 * pipe. It copies the reply into the properties and maps the service status to a ClientStatus and
 * the Can flags. ChangeSettings compares against values cached by the last Refresh, and
 * StartService and StopService act only when the last Refresh allowed them, so Refresh should run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZalvoTro.Lib
{
    public class ServiceConnectManager
    {
        public const string SERVICE_NAME = "ZalvoTro";
        public static readonly ServiceConnectManager Current = new ServiceConnectManager();
        /// <summary>
        /// Accepts 3 to 32 characters made of word characters, space, # or hyphen. With ECMAScript,
        /// \w covers only ASCII letters, digits and underscore. For example, "Web 01" matches,
        /// while "ab" (too short) and "café" (é is outside \w) do not.
        /// </summary>
        private static readonly Regex nameCheckRegex = new Regex("^[\\w_ #-]{3,32}$", RegexOptions.Compiled | RegexOptions.ECMAScript);

        /// <summary>
        /// When true, up to 20 consecutive failed status requests report PendingServiceConnecting
        /// instead of an error.
        /// </summary>
        public bool ContiniousConnection { get; set; } = true;
        public bool IsUpdatesEnabled { get; private set; } = true;
        /// <summary>
        /// Stays -1 until a successful Refresh copies the service's value.
        /// </summary>
        public int UpdateRestartTime { get; private set; } = -1;

        /// <summary>
        /// Counts consecutive failed status requests in Refresh and is reset to zero by a
        /// successful reply.
        /// </summary>
        private int ServiceConnectAttempts = 0;
        private readonly NamedPipesClient pipe = new NamedPipesClient();

        private ServiceConnectManager()
        {
            
        }

        /// <summary>
        /// The service's reply is read but discarded; a pipe connect timeout or read failure
        /// surfaces as an exception to the caller.
        /// </summary>
        public async Task RegisterServer(string regKey, string deviceName, string serverHost = null)
        {
            await pipe.SendAsync(IpbPipeCommand.NewDeviceRegistrationCommand(regKey, deviceName, serverHost));
        }
        public bool IsServerNameValid(string name)
        {
            return nameCheckRegex.IsMatch(name);
        }
        /// <summary>
        /// Null arguments fall back to the values cached by the last Refresh, and the command goes
        /// out only if something differs. Example: with IsVerbose false, ChangeSettings(verbose:
        /// true) sends the cached name, true, and the cached update flag. Before any Refresh, a
        /// null serverName gives a null name, which equals the null ServerName.
        /// </summary>
        public async Task ChangeSettings(string serverName = null, bool? verbose = null, bool? enableUpdates = null)
        {
            var name = serverName ?? ServerName;
            var verb = verbose ?? IsVerbose;
            var updt = enableUpdates ?? IsUpdatesEnabled;

            if (name != ServerName
                || verb != IsVerbose
                || updt != IsUpdatesEnabled)
                await pipe.SendAsync(IpbPipeCommand.NewChangeSettingsCommand(name, verb, updt));
        }
        /// <summary>
        /// Lists "name: version" for every .exe or .dll beside the entry assembly whose file name
        /// contains "zalvotro", skipping files without a product version.
        /// </summary>
        public static string[] GetVersions()
        {
            var result = new List<string>();
            var appPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            foreach (var iter in Directory
                .EnumerateFiles(appPath)
                .Where(x => Path.GetFileName(x).ToLowerInvariant().Contains("zalvotro")
                    && (x.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase)
                        || x.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))))
            {
                // A file removed between enumeration and this check is skipped.
                if (File.Exists(iter))
                {
                    // Reads the product version from the file's version resource. For a file named
                    // ZalvoTro.Service.exe, this adds "ZalvoTro.Service: " followed by that
                    // version.
                    var productVersion = FileVersionInfo.GetVersionInfo(iter).ProductVersion;
                    if (!string.IsNullOrWhiteSpace(productVersion))
                        result.Add($"{Path.GetFileNameWithoutExtension(iter)}: {productVersion}");
                }
            }
            return result.ToArray();
        }
        public async Task UpdateNow()
        {
            await pipe.SendAsync(IpbPipeCommand.UpdateNowCommand);
        }

        public string ServerName { get; private set; }
        public IEnumerable<IpbPipeResponseFilter> Filters { get; private set; }
        public string ExceptionMessage { get; private set; }
        public ClientStatus Status { get; private set; }
        /// <summary>
        /// Relies on ClientStatus numbering: success and pending values lie below 100, and every
        /// error value is 100 or above.
        /// </summary>
        public bool IsError => Status >= ClientStatus.ErrorServiceNotInstalled;
        public bool IsVerbose { get; private set; }
        public bool IsDataDownloading { get; private set; }

        public bool IsNeedToEnterKey => Status == ClientStatus.ErrorNoKey || Status == ClientStatus.ErrorWrongKey;

        /// <summary>
        /// The four Can flags are cleared at the start of each Refresh and set again only along the
        /// path Refresh takes.
        /// </summary>
        public bool CanStartService { get; private set; }
        public bool CanStopService { get; private set; }
        public bool CanChangeSettings { get; private set; }
        public bool CanSendCommand { get; private set; }

        public int UpdateErrorCode { get; private set; }

        /// <summary>
        /// The other services' controllers are disposed here; the caller disposes the one it gets.
        /// </summary>
        private ServiceController GetService()
        {
            var services = ServiceController.GetServices();
            foreach (var other in services.Where(x => x.ServiceName != SERVICE_NAME))
                other.Dispose();
            // Null when the service is not installed.
            return services.FirstOrDefault(x => x.ServiceName == SERVICE_NAME);
        }


        /// <summary>
        /// Runs on the thread pool because the controller call blocks. Start only asks the service
        /// manager to start and does not wait for Running; the next Refresh shows the outcome.
        /// </summary>
        public async Task StartService()
        {
            if (CanStartService)
                await Task.Run(() =>
                {
                    using (var service = GetService())
                        service?.Start();
                });
        }
        /// <summary>
        /// Like StartService, this acts only when the last Refresh allowed it, and the new state
        /// appears at the next Refresh.
        /// </summary>
        public async Task StopService()
        {
            if (CanStopService)
                await Task.Run(() =>
                {
                    using (var service = GetService())
                        service?.Stop();
                });
        }

        public async Task Refresh()
        {
            // Clearing all flags first means each early return below leaves only the flags set
            // before it.
            CanStartService = CanStopService = CanChangeSettings = CanSendCommand = false;

            using (var service = GetService())
            {
                if (service == null)
                {
                    Status = ClientStatus.ErrorServiceNotInstalled;
                    return;
                }

                // Any state other than Running, such as Stopped or StartPending, counts as not
                // running. The pipe is dropped so that the next status request reconnects.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    Status = ClientStatus.ErrorServiceNotRunning;
                    pipe.Disconnect();
                    CanStartService = true;
                    return;
                }
            }
            // A running service may be stopped; only the AccessDenied case below takes this back.
            CanStopService = true;

            var serverStatus = ServiceStatus.Unknown;
            try
            {
                // SendAsync connects lazily, so a connect timeout, a write or read failure, or a
                // JSON parse error all land in the catch.
                var response = await pipe.SendAsync(IpbPipeCommand.GetStatusCommand);
                // ReadResponse returns null when the reply's length prefix is zero, which a closed
                // pipe also produces.
                if (response == null)
                    throw new Exception("NULL pipe response");
                serverStatus = response.Status;
                Filters = response.Filters;
                IsVerbose = response.IsVerbose;
                IsDataDownloading = response.IsDataDownloading;
                IsUpdatesEnabled = response.IsUpdatesEnabled;
                ServerName = response.ServerName;
                UpdateRestartTime = response.UpdateRestartTime;
                UpdateErrorCode = response.UpdateErrorCode;
            }
            catch (Exception e)
            {
                // Example: with ContiniousConnection true, failures 1 to 20 in a row give
                // PendingServiceConnecting, and the 21st gives ErrorServiceConnectionFailed with
                // the message. With it false, the first failure is an error. Filters and the other
                // copied values keep their previous contents.
                ServiceConnectAttempts++;
                if (!ContiniousConnection || ServiceConnectAttempts > 20)
                {
                    Status = ClientStatus.ErrorServiceConnectionFailed;
                    ExceptionMessage = e.Message;
                }
                else
                    Status = ClientStatus.PendingServiceConnecting;
                pipe.Disconnect();
                return;
            }

            ServiceConnectAttempts = 0;
            ExceptionMessage = null;
            CanSendCommand = true;
            // A status value not listed here, such as 1 or 5, leaves Status as the previous
            // Refresh set it, with CanChangeSettings false. A reply without a status deserializes
            // to Unknown.
            switch (serverStatus)
            {
                // Denied access also revokes the stop permission granted above.
                case ServiceStatus.AccessDenied:
                    Status = ClientStatus.ErrorAccessDenied;
                    CanChangeSettings = false;
                    CanStopService = false;
                    break;

                case ServiceStatus.Unknown:
                    Status = ClientStatus.PendingUnkown;
                    CanChangeSettings = false;
                    break;

                // Settings stay changeable in both key errors, so a new key can be registered.
                case ServiceStatus.NoKey:
                    Status = ClientStatus.ErrorNoKey;
                    CanChangeSettings = true;
                    break;

                case ServiceStatus.WrongKey:
                    Status = ClientStatus.ErrorWrongKey;
                    CanChangeSettings = true;
                    break;

                case ServiceStatus.NotPaid:
                    Status = ClientStatus.ErrorPaymentDue;
                    CanChangeSettings = false;
                    break;

                case ServiceStatus.NoServerConnection:
                    Status = ClientStatus.ErrorServerConnectionFailed;
                    CanChangeSettings = true;
                    break;

                case ServiceStatus.Connecting:
                    Status = ClientStatus.PendingServerConnecting;
                    CanChangeSettings = true;
                    break;

                case ServiceStatus.Connected:
                    Status = ClientStatus.Success;
                    CanChangeSettings = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Numbering keeps success and pending values below 100 and starts errors at 100, which IsError
    /// depends on.
    /// </summary>
    public enum ClientStatus
    {
        Success = 0,
        PendingUnkown,
        PendingServiceConnecting,
        PendingServerConnecting,
        ErrorServiceNotInstalled = 100,
        ErrorServiceNotRunning,
        ErrorServiceConnectionFailed,
        ErrorAccessDenied,
        ErrorPaymentDue,
        ErrorServerConnectionFailed,
        ErrorNoKey,
        ErrorWrongKey
    }
}
