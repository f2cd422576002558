/*
 * Drives a kernel filtering driver through the native exports of DriverConnect.dll and the Windows
 * device-service controller, turning an on/off switch into a start or stop sequence. Setting
 * Enabled to true runs Start, which finds the device service, restores its .sys file if it is
 * absent, starts the service, opens the library connection, starts filtering and then pushes the
 * configuration. Setting Enabled to false runs Stop, which undoes those steps in reverse order.
 * Native and service results pass through SetStatus, which maintains the shared IsConnected flag
 * and the ErrorMessage text read by GetStatistics, RequestReloadConfiguration and
 * GetErrorDescription.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.IO;
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;

namespace RalvoVex.Firewall
{
    /// <summary>
    /// Wraps the native DriverConnect.dll and the ZalvoTroDriver kernel service, and keeps one
    /// status so each transition is logged only once.
    /// </summary>
    internal class FirewallConnect
    {
        /// <summary>
        /// Outcome of the last driver operation; because SetStatus acts only on a change, a
        /// repeated failure of the same kind is logged once and keeps the error text of its first
        /// occurrence.
        /// </summary>
        private enum DriverStatus
        {
            Connected,
            Disconnected,
            NotFound,
            FailedToStartDriver,
            FailedDllConnection,
            FailedDriverConnection,
            FailedSetFilters,
            DisconnectFailed,
            FailedToGetStats,
            ReloadConfigFailed,
            FailedToStopFilters,
            FailedToStopDriver,
        }

        /// <summary>
        /// Returns 0 on success; Start casts any other value to int and reports it as a driver
        /// connection error.
        /// </summary>
        [DllImport("DriverConnect.dll", EntryPoint = "DriverConnect")]
        private static extern ulong DriverConnect();

        /// <summary>
        /// Unlike the other exports, this one reports success with 1, and Stop checks for that
        /// value.
        /// </summary>
        [DllImport("DriverConnect.dll", EntryPoint = "DriverDisconnect")]
        private static extern int DriverDisconnect();

        /// <summary>
        /// Fills a FirewallStatistics in place, so that struct's field order and sizes must match
        /// what the native side writes; 0 means success.
        /// </summary>
        [DllImport("DriverConnect.dll", EntryPoint = "GetStats")]
        private static extern uint GetStats(out FirewallStatistics stats);

        /// <summary>
        /// The key byte sent is DeviceKeyManager.GetByteKey applied to RegistryManager.DeviceKey; 0
        /// means success.
        /// </summary>
        [DllImport("DriverConnect.dll", EntryPoint = "RequestConfigUpdate")]
        private static extern ulong RequestConfigUpdate(byte key);

        /// <summary>
        /// On a nonzero result, failedStep identifies the failing step, and both numbers go into
        /// the error text.
        /// </summary>
        [DllImport("DriverConnect.dll", EntryPoint = "Start")]
        private static extern ulong Start(out int failedStep);

        /// <summary>
        /// Same contract as Start: 0 means success, otherwise failedStep accompanies the code.
        /// </summary>
        [DllImport("DriverConnect.dll", EntryPoint = "Stop")]
        private static extern ulong Stop(out int failedStep);

        /// <summary>
        /// Starts as Disconnected, so an initial SetStatus(Disconnected) changes and logs nothing.
        /// </summary>
        private DriverStatus Status = DriverStatus.Disconnected;
        private bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Assigning the value already held does nothing, so Start runs only when Enabled
                // goes from false to true, and a failed start is retried only after Enabled is set
                // to false and then back to true.
                if (_enabled == value)
                    return;

                Log($"The driver now {(value ? "ENABLED." : "DISABLED.")}", 1, value ? LogLevel.Info : LogLevel.Warning);

                // Must be stored before calling Start, which returns at once while Enabled is
                // still false.
                _enabled = value;

                if (value)
                    Start();
                else
                    Stop();
            }
        }

        /// <summary>
        /// Set to true only by the Connected status after a full Start and cleared by the start
        /// failures and by Stop; Stop, GetStatistics and RequestReloadConfiguration do nothing
        /// while it is false.
        /// </summary>
        private bool IsConnected;

        /// <summary>
        /// Only the Connected status clears this; the stop-side statuses leave whatever text was
        /// there before.
        /// </summary>
        private string ErrorMessage;

        /// <summary>
        /// Start-side failures clear IsConnected and set ErrorMessage, statistics and reload
        /// failures set ErrorMessage but keep the connection, and stop-side failures only log.
        /// Example: FailedSetFilters with errorCode 5 and failedStep 3 sets ErrorMessage to "Failed
        /// to start filtering (3/5)".
        /// </summary>
        private void SetStatus(DriverStatus status, Exception ex = null, long errorCode = 0, int failedStep = 0)
        {
            // An unchanged status returns here even when the error code or exception differs, so
            // nothing new is logged or stored.
            if (status == Status)
                return;

            Status = status;

            switch (Status)
            {
                case DriverStatus.Connected:
                    IsConnected = true;
                    ErrorMessage = null;
                    Log("The Driver status is CONNECTED now.", 2, LogLevel.Info);
                    break;

                case DriverStatus.Disconnected:
                    Log("The Driver status is DISCONNECTED now.", 3, LogLevel.Warning);
                    IsConnected = false;
                    break;

                case DriverStatus.NotFound:
                    IsConnected = false;
                    ErrorMessage = "Driver not found";
                    LogError("Driver not found", 4);
                    break;

                case DriverStatus.FailedToStartDriver:
                    IsConnected = false;
                    ErrorMessage = "Failed to start Driver";
                    LogError("Failed to start Driver", 5, ex);
                    break;

                case DriverStatus.FailedDllConnection:
                    IsConnected = false;
                    ErrorMessage = "Driver lib not found.";
                    LogError("Failed to connect to DriverConnect.dll.", 6, ex);
                    break;

                case DriverStatus.FailedDriverConnection:
                    IsConnected = false;
                    ErrorMessage = $"Driver connection failed ({errorCode})";
                    LogError($"Failed to start Driver. Error code: {errorCode}.", 7);
                    break;

                case DriverStatus.FailedSetFilters:
                    IsConnected = false;
                    ErrorMessage = $"Failed to start filtering ({failedStep}/{errorCode})";
                    LogError($"Failed to start filtering. Error code: {errorCode}. Step: {failedStep}.", 8, ex);
                    break;

                case DriverStatus.DisconnectFailed:
                    LogError($"Failed to disconnect the driver. Error code: {errorCode}.", 9, ex);
                    break;

                case DriverStatus.FailedToStopFilters:
                    LogError($"Failed to stop filtering. Error code: {errorCode}. Step: {failedStep}.", 10, ex);
                    break;

                case DriverStatus.FailedToStopDriver:
                    LogError("Failed to stop the driver.", 11, ex);
                    break;

                case DriverStatus.FailedToGetStats:
                    // IsConnected stays true, so later statistics calls keep trying, and a
                    // successful one switches the status back to Connected and clears this text.
                    ErrorMessage = "Data receiving error";
                    LogError($"Failed to receive statistics from the driver. Error code: {errorCode}.", 12, ex);
                    break;

                case DriverStatus.ReloadConfigFailed:
                    ErrorMessage = "Driver refresh error";
                    LogError($"Failed to request reloading of driver configuation. Error code: {errorCode}.", 13, ex);
                    break;
            }
        }

        /// <summary>
        /// Every entry from this class is tagged with the FirewallConnect source, and each message
        /// has its own fixed eventId.
        /// </summary>
        private static void Log(string message, int eventId, LogLevel logLevel)
        {
            EventLogManager.Write(LogMessageSource.FirewallConnect, message, eventId, logLevel);
        }

        private static void LogError(string message, int eventId)
        {
            EventLogManager.WriteError(LogMessageSource.FirewallConnect, message, eventId, null);
        }

        private static void LogError(string message, int eventId, Exception ex)
        {
            EventLogManager.WriteError(LogMessageSource.FirewallConnect, message, eventId, ex);
        }

        /// <summary>
        /// Stops at the first failing step and reports it through SetStatus; the connection is
        /// marked and the configuration sent only after every step has succeeded.
        /// </summary>
        private void Start()
        {
            // Skipped when the driver is already connected or Enabled has been turned off.
            if (IsConnected || !Enabled)
                return;

            Log("Starting the driver...", 14, LogLevel.Verbose);

            // Searches only device (driver) services, matching the name without regard to case; if
            // no such service exists, the attempt ends with NotFound.
            var driver = ServiceController.GetDevices().FirstOrDefault(x => "ZalvoTroDriver".Equals(x.ServiceName, StringComparison.InvariantCultureIgnoreCase));

            if (driver == null)
            {
                SetStatus(DriverStatus.NotFound);
                return;
            }

            // Check driver file

            string DriversDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Drivers");
            // The .sys file is expected in the Drivers subfolder of the System folder; if it is
            // missing, it is copied from the product folder under Program Files.
            string driverFile = Path.Combine(DriversDir, "ZalvoTroDriver.sys");

            if (!File.Exists(driverFile))
            {
                Log("Driver file not found.", 17, LogLevel.Warning);

                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string setupFile = Path.Combine(pf, "ZalvoTro", "ZalvoTroDriver.sys");

                try
                {
                    Log($"Copy driver file from {setupFile} to {driverFile}.", 18, LogLevel.Verbose);

                    // copy driver from setup file
                    File.Copy(setupFile, driverFile);

                    Log("Driver file copied.", 19, LogLevel.Info);
                }
                catch (Exception ex)
                {
                    // A failed copy is only logged, and the attempt continues, so the service
                    // start below determines whether the driver loads.
                    LogError("Failed to copy driver file.", 20, ex);
                }
            }

            // A service that is already running is used as it is, without a restart.
            if (driver.Status != ServiceControllerStatus.Running)
            {
                try
                {
                    driver.Start();
                }
                catch (Exception ex)
                {
                    SetStatus(DriverStatus.FailedToStartDriver, ex);
                    return;
                }
            }

            try
            {
                // The ulong result is cast to int before it is tested and placed into the error
                // text.
                int ec = (int)DriverConnect();

                if (ec != 0)
                {
                    SetStatus(DriverStatus.FailedDriverConnection, errorCode: ec);
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception here, such as a missing DLL or export, is reported as a library
                // failure rather than as a driver error code.
                SetStatus(DriverStatus.FailedDllConnection, ex);
                return;
            }

            try
            {
                ulong ec = Start(out int failedStep);

                if (ec != 0)
                {
                    SetStatus(DriverStatus.FailedSetFilters, errorCode: (long)ec, failedStep: failedStep);
                    // The library connection is open: it is closed, so that a retry opens a new one.
                    DriverDisconnect();
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception also closes the library connection, as in the nonzero case; the
                // text then reads "(0/0)" because no code or step is available.
                SetStatus(DriverStatus.FailedSetFilters, ex);
                DriverDisconnect();
                return;
            }

            // Filtering runs from here on, so Stop must reach it even if the reload fails.
            SetStatus(DriverStatus.Connected);

            // Called directly because IsConnected is already true; a failed reload leaves the
            // driver connected with ReloadConfigFailed as the status.
            DoRequestReloadConfiguration();
        }

        /// <summary>
        /// Acts only while connected and leaves Enabled unchanged; each step runs even if an
        /// earlier one failed, and the method ends by setting Disconnected.
        /// </summary>
        public void Stop()
        {
            if (!IsConnected)
                return;

            Log("Stopping the driver...", 15, LogLevel.Warning);

            try
            {
                ulong ec = Stop(out int failedStep);

                if (ec != 0)
                {
                    SetStatus(DriverStatus.FailedToStopFilters, errorCode: (long)ec, failedStep: failedStep);
                }
            }
            catch (Exception ex)
            {
                SetStatus(DriverStatus.FailedToStopFilters, ex);
            }

            try
            {
                int ec = DriverDisconnect();

                if (ec != 1)
                {
                    SetStatus(DriverStatus.DisconnectFailed, errorCode: ec);
                }
            }
            catch (Exception ex)
            {
                SetStatus(DriverStatus.DisconnectFailed, ex: ex);
            }

            // The service is looked up again rather than kept from Start.
            var driver = ServiceController.GetDevices().FirstOrDefault(x => "ZalvoTroDriver".Equals(x.ServiceName, StringComparison.InvariantCultureIgnoreCase));

            if (driver?.Status == ServiceControllerStatus.Running)
            {
                try
                {
                    driver.Stop();

                    Log("The driver is fully unloaded.", 16, LogLevel.Info);
                }
                catch (Exception ex)
                {
                    SetStatus(DriverStatus.FailedToStopDriver, ex);
                }
            }
            else
            {
                // A missing or stopped service is logged as a stop failure, with a new exception
                // that carries the reason.
                SetStatus(DriverStatus.FailedToStopDriver, new Exception("The driver is not running."));
            }

            // Reached after any failures above, so IsConnected is cleared and later calls treat
            // the driver as down.
            SetStatus(DriverStatus.Disconnected);
        }

        /// <summary>
        /// Returns null when not connected or when the call throws; on a nonzero code it still
        /// returns the struct as filled and sets FailedToGetStats, and a later zero code returns
        /// the status to Connected.
        /// </summary>
        public FirewallStatistics? GetStatistics()
        {
            if (!IsConnected)
                return null;

            try
            {
                uint ec = GetStats(out var stats);

                SetStatus(ec == 0 ? DriverStatus.Connected : DriverStatus.FailedToGetStats, errorCode: ec);

                return stats;
            }
            catch (Exception ex)
            {
                SetStatus(DriverStatus.FailedToGetStats, ex);
                return null;
            }
        }

        /// <summary>
        /// Ignored while disconnected; Start sends the configuration itself once it connects.
        /// </summary>
        public void RequestReloadConfiguration()
        {
            if (!IsConnected)
                return;

            DoRequestReloadConfiguration();
        }

        private void DoRequestReloadConfiguration()
        {
            try
            {
                // The key lookup is inside the try block, so an exception from it is also reported
                // as ReloadConfigFailed.
                ulong ec = RequestConfigUpdate(DeviceKeyManager.GetByteKey(RegistryManager.DeviceKey));

                SetStatus(ec == 0 ? DriverStatus.Connected : DriverStatus.ReloadConfigFailed, errorCode: (long)ec);
            }
            catch (Exception ex)
            {
                SetStatus(DriverStatus.ReloadConfigFailed, ex);
            }
        }

        /// <summary>
        /// Returns "Disabled" whenever Enabled is false, regardless of the last error; otherwise
        /// returns ErrorMessage, which is null once Connected has been set and not replaced.
        /// </summary>
        public string GetErrorDescription()
        {
            if (!Enabled)
                return "Disabled";

            return ErrorMessage;
        }
    }


    public unsafe partial struct FirewallStatistics
    {
        /// <summary>
        /// GetStats writes these fields natively, so adding, removing or reordering any of them
        /// shifts every field after it.
        /// </summary>
        public uint InboundPackets;
        public uint BlockedPackets;
        public int ErrorCode;
        public uint UpTime;
        public uint OutboundPackets;
        public byte PtLoadFactor;
        public uint PtSize;
        public uint PtErrors;

        /// <summary>
        /// An inline array of 10 counters, which requires the unsafe modifier; GetFirewallData
        /// passes each rule's position in its rule list as the index.
        /// </summary>
        public fixed ushort Actuations[10];

        /// <summary>
        /// A count of ushort.MaxValue from GetActuationCount means the condition is not met; any
        /// other value, including 0, means it is met.
        /// </summary>
        public bool IsConditionMet(int ruleNum)
        {
            return GetActuationCount(ruleNum) != ushort.MaxValue;
        }
    }
}
