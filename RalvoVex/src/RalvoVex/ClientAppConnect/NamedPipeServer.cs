/*
 * Runs a pipe listener on a pool thread: each pass creates a fresh server instance, waits for a
 * client and hands the connection to Serve on its own task, so the next instance is waiting again
 * at once. Serve reads commands until the client closes, carries each one out through Execute and
 * answers with a status snapshot that GetStatus builds from the website filters, the firewall and
 * the service settings. Stop cancels the shared token, which ends the wait and the loop;
 * connections already being served run on until their clients disconnect.
 */
using RalvoVex.Firewall;
using RalvoVex.ISAPI;
using RalvoVex.Managers;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTro.Lib;

namespace RalvoVex.ClientAppConnect
{
    /// <summary>
    /// The service side of the client apps' pipe: every command is answered with the service's
    /// status, after the command is carried out. Byte mode and no PipeSecurity, which Mono refuses.
    /// </summary>
    internal class NamedPipeServer
    {
        private const string PIPE_NAME = "ip-block-pipe";
        /// <summary>
        /// Shared by Listen and Stop; once cancelled it stays cancelled, so Start on the same
        /// instance afterwards leaves Listen's loop at once.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private static void Log(string message, int eventId, LogLevel logLevel)
        {
            EventLogManager.Write(LogMessageSource.ClientAppConnect, message, eventId, logLevel);
        }

        private static void LogError(string message, int eventId, Exception ex)
        {
            EventLogManager.WriteError(LogMessageSource.ClientAppConnect, message, eventId, ex);
        }

        public void Start()
        {
            Task.Run(() => Listen(cancellationTokenSource.Token));
            Log("Client app pipe started.", 1, LogLevel.Verbose);
        }

        public void Stop()
        {
            cancellationTokenSource.Cancel();
            Log("Client app pipe stopped.", 2, LogLevel.Verbose);
        }

        private async Task Listen(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // MaxAllowedServerInstances lets several instances share the name, so more
                    // than one client app can be connected at the same time.
                    var pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    // Cancellation surfaces as OperationCanceledException, which ends the loop
                    // below without logging.
                    await pipe.WaitForConnectionAsync(cancellationToken);
                    // Not awaited; Serve logs its own failures, so nothing is lost by discarding
                    // the task.
                    var _ = Task.Run(() => Serve(pipe));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    LogError("Client app pipe error.", 3, ex);
                    // Pauses before the next instance so a repeating failure does not spin the
                    // loop.
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Serves one client until it disconnects.
        /// </summary>
        private async Task Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var stream = new IpbPipeStream(pipe);
                    IpbPipeCommand command;
                    // A null command means the client has closed its end.
                    while ((command = await stream.ReadCommand()) != null)
                    {
                        Execute(command);
                        // Every command, whatever its type, gets one status reply, so the client
                        // can read one answer per write.
                        await stream.Send(GetStatus());
                    }
                }
                catch (Exception ex)
                {
                    LogError("Client app connection failed.", 4, ex);
                }
            }
        }

        private static void Execute(IpbPipeCommand command)
        {
            Log($"Command {command.Type} received.", 5, LogLevel.Verbose);
            switch (command.Type)
            {
                case IpbPipeCommandType.DeviceRegistration:
                    // A null host keeps the current one; the registration is then attempted
                    // against it.
                    if (command.ServerHost != null)
                        RalvoVex.ServerHost = command.ServerHost;
                    RalvoVex.Current.ConnectToServer("device registration", command.RegKey, command.ServerName);
                    break;

                case IpbPipeCommandType.ChangeSettings:
                    // Each setting is written and acted on only when it differs, so resending
                    // unchanged settings triggers no debug or updates refresh.
                    if (RegistryManager.IsVerbose != command.IsVerbose)
                    {
                        RegistryManager.IsVerbose = command.IsVerbose;
                        IsapiManager.CheckDebugMode();
                    }
                    if (RegistryManager.IsUpdatesEnabled != command.EnableUpdates)
                    {
                        RegistryManager.IsUpdatesEnabled = command.EnableUpdates;
                        UpdatesManager.Refresh();
                    }
                    // Unlike the two settings, the name is passed on with every ChangeSettings
                    // command.
                    RalvoVex.Current.RenameServer(command.ServerName);
                    break;

                case IpbPipeCommandType.UpdateNow:
                    UpdatesManager.UpdateNow();
                    break;
            }
        }

        private static IpbPipeResponse GetStatus()
        {
            var filters = new List<IpbPipeResponseFilter>();
            // Only sites whose FilteringEnabled is exactly true appear; a null value counts as
            // off. The list is copied first, and each entry's error is the ping error if there is
            // one, else a text built from a nonzero config code (7 gives "Configuration error
            // 7."), else none.
            foreach (var website in IsapiManager.Websites.Where(x => x.FilteringEnabled == true).ToArray())
            {
                // Uptime seconds become a TimeSpan string, 3725 giving "01:02:05"; a rule shows
                // its trigger count when active and "Off" otherwise, is named by its id when it
                // has no name, and missing rule info yields an empty list.
                filters.Add(new IpbPipeResponseFilter
                {
                    Name = website.Name,
                    ErrorMessage = website.PingError ?? (website.ConfigErrorCode != 0 ? $"Configuration error {website.ConfigErrorCode}." : null),
                    IsLoading = !website.IsFilterInstalled,
                    Stats = new List<KeyValuePair<string, string>>
                    {
                        Pair("Requests per second", website.RequestsPerSec.ToString()),
                        Pair("Uptime", TimeSpan.FromSeconds(website.FilterUpTimeSec).ToString()),
                    },
                    RuleActions = (website.RulesInfo ?? new RuleInfo[0])
                        .Select(x => Pair(x.RuleName ?? x.RuleId.ToString(), x.IsActive ? x.TriggerCount.ToString() : "Off")).ToList(),
                });
            }

            var firewall = FirewallManager.GetFirewallData();
            // The firewall entry is added only when firewall data is available, after all website
            // entries.
            if (firewall != null)
            {
                filters.Add(new IpbPipeResponseFilter
                {
                    Name = "Firewall",
                    ErrorMessage = firewall.Error,
                    Stats = new List<KeyValuePair<string, string>>
                    {
                        Pair("Inbound packets", firewall.Inbound.ToString()),
                        Pair("Outbound packets", firewall.Outbound.ToString()),
                        Pair("Blocked packets", firewall.Blocked.ToString()),
                        Pair("Uptime", TimeSpan.FromSeconds(firewall.Uptime).ToString()),
                    },
                    RuleActions = firewall.Rules.Select(x => Pair(x.Name, x.IsOff ? "Off" : x.Count.ToString())).ToList(),
                });
            }

            return new IpbPipeResponse
            {
                Status = RalvoVex.Current.Status,
                ServerName = RalvoVex.Current.ServerName,
                IsVerbose = RegistryManager.IsVerbose,
                IsUpdatesEnabled = RegistryManager.IsUpdatesEnabled,
                IsDataDownloading = RalvoVex.Current.IsDataDownloading,
                UpdateRestartTime = UpdatesManager.GetRestartTime(),
                UpdateErrorCode = UpdatesManager.GetErrorCode(),
                Filters = filters,
            };
        }

        private static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);
    }
}
