/*
 * Runs a console front end that reports and changes the state of a background service through the
 * shared ServiceConnectManager.Current instance. Main blocks on Start, which prints a banner and
 * turns off continuous connection. With no arguments it shows the status and rules; otherwise it
 * passes the arguments to ProcessCommands inside a catch-all handler. ProcessCommands moves
 * /serverHost= and /force into an Options value, refreshes the manager, and dispatches on the
 * first remaining argument to registration, renaming, service start or stop, setting changes or
 * version output. ShowStatus prints a status summary and returns true only for
 * ClientStatus.Success, and several commands use that result to decide what to print next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using ZalvoTro.Lib;
using Microsoft.Win32;

namespace ZalvoTro.CommandLineTool
{
    class Program
    {
        /// <summary>
        /// Filled by parseOptions; default(Options) leaves serverHost null, meaning no host
        /// override is printed or used, and force false.
        /// </summary>
        private struct Options
        {
            public string serverHost;

            public bool force;
        }

        /// <summary>
        /// Sets the colour back to White, not to the colour the console had before, so later plain
        /// Console.WriteLine output is white.
        /// </summary>
        private static void Err(string msg)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.White;
        }

        private static void ImpMsg(string msg)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.White;
        }

        private static void Msg(string msg)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Every access reads ServiceConnectManager.Current, so all helpers share one object and
        /// see the status left by the latest Refresh.
        /// </summary>
        private static ServiceConnectManager Manager => ServiceConnectManager.Current;

        /// <summary>
        /// Requires Status to be exactly Success, a stricter check than the CanSendCommand used by
        /// RegisterServer; the status comes from the Refresh done in ProcessCommands, so ShowStatus
        /// is called without refreshing again.
        /// </summary>
        private static async Task RenameServer(string newName)
        {
            if (Manager.Status != ClientStatus.Success)
            {
                await ShowStatus(false);
                return;
            }
            if (!Manager.IsServerNameValid(newName))
            {
                Err("Invalid name. Use Latin letters, numbers, dashes, underscores or spaces only, 3-32 characters.");
                return;
            }
            // An unchanged name skips the settings call but still reports success.
            if (newName != Manager.ServerName)
            {
                // The name is the first ChangeSettings argument; the /verbose and /updates
                // commands pass null here and set the second or third argument instead.
                await Manager.ChangeSettings(newName);
            }
            ImpMsg("The server has been renamed.");
        }

        /// <summary>
        /// Checks run in this order: existing registration (bypassed by force), ability to send a
        /// command, key length, then name. The key must be 5 to 50 characters inclusive, so a
        /// 4-character key is rejected and a 50-character one passes.
        /// </summary>
        private static async Task RegisterServer(string key, string name, string serverHost, bool force)
        {
            if (!Manager.IsNeedToEnterKey && !force)
            {
                Err("The server is already registered. Use /force option to override.");
                return;
            }
            if (!Manager.CanSendCommand)
            {
                await ShowStatus(false);
                return;
            }
            if (key.Length < 5 || key.Length > 50)
            {
                Err("Invalid key.");
                return;
            }
            if (!Manager.IsServerNameValid(name))
            {
                Err("Invalid name. Use Latin letters, numbers, dashes, underscores or spaces only, 3-32 characters.");
                return;
            }
            Msg("Registering your server. Please wait...");
            await Manager.RegisterServer(key, name, serverHost);
            // Waits one second and then calls ShowStatus with a refresh, so the report reflects
            // the outcome of the registration; the success text is printed only if the status is
            // then Success.
            await Task.Delay(1000);
            if (await ShowStatus())
            {
                ImpMsg("Your server has been succesfully registered. Set Rules on the ZalvoTro.com portal under Servers menu.");
            }
        }

        /// <summary>
        /// With refresh false it reuses the status from the caller's last Refresh. The three error
        /// statuses checked first return before the name and notices are printed; every other
        /// status prints the name, verbose, download and update notices before the switch.
        /// </summary>
        private static async Task<bool> ShowStatus(bool refresh = true)
        {
            if (refresh)
            {
                await Manager.Refresh();
            }
            if (Manager.Status == ClientStatus.ErrorServiceNotRunning)
            {
                Err("ZalvoTro Service is not running. Type \"zalvotro /start\" to start it.");
                return false;
            }
            if (Manager.Status == ClientStatus.ErrorWrongKey)
            {
                Err("Server declined authentication. A new registration is required.");
                return false;
            }
            if (Manager.Status == ClientStatus.ErrorNoKey)
            {
                Err("Server is not registered.");
                return false;
            }
            if (!string.IsNullOrEmpty(Manager.ServerName))
            {
                Msg("Server name: " + Manager.ServerName);
            }
            if (Manager.IsVerbose)
            {
                Console.WriteLine();
                ImpMsg("VERBOSE MODE IS ON. It may impact your server performance.");
            }
            if (Manager.IsDataDownloading)
            {
                Msg("A new server configuration is now downloading.");
                Console.WriteLine();
            }

            if (!Manager.IsUpdatesEnabled)
            {
                Console.WriteLine();
                ImpMsg("Automatic updates are disabled. Enable updates to keep your ZalvoTro software up to date.");
            }

            Console.WriteLine();
            // Success returns here, so ExceptionMessage is printed only for statuses that fall
            // through the switch.
            switch (Manager.Status)
            {
                case ClientStatus.Success:
                    return true;
                case ClientStatus.PendingServiceConnecting:
                    ImpMsg("Connecting...");
                    break;
                case ClientStatus.PendingServerConnecting:
                    ImpMsg("Connecting to the Server...");
                    break;
                case ClientStatus.PendingUnkown:
                    ImpMsg("Service status is unknown.");
                    break;
                case ClientStatus.ErrorServiceNotInstalled:
                    Err("Service is not installed.");
                    break;
                case ClientStatus.ErrorServiceConnectionFailed:
                    Err("Service connection failed.");
                    break;
                case ClientStatus.ErrorServerConnectionFailed:
                    Err("Server connection failed.");
                    break;
                case ClientStatus.ErrorAccessDenied:
                    Err("Access denied.");
                    break;
                case ClientStatus.ErrorPaymentDue:
                    Err("A service payment is due. Please pay on ZalvoTro.com portal.");
                    break;
                default:
                    Err("Unknown status.");
                    break;
            }
            if (Manager.ExceptionMessage != null)
            {
                Err(Manager.ExceptionMessage);
            }
            return false;
        }

        /// <summary>
        /// Enumerates Filters twice, once to count and once to print. The "Rule actions:" header
        /// and actions are printed only when Stats is non-null, so a filter with actions but null
        /// Stats shows neither.
        /// </summary>
        private static void ShowFilters()
        {
            if (Manager.Filters.Count() == 0)
            {
                ImpMsg("No Rules. Set Rules on the ZalvoTro.com portal under Servers menu.");
                return;
            }
            foreach (IpbPipeResponseFilter filter in Manager.Filters)
            {
                ImpMsg(filter.Name);
                if (!string.IsNullOrEmpty(filter.ErrorMessage))
                {
                    Err(filter.ErrorMessage);
                }
                if (filter.Stats != null)
                {
                    foreach (var stats in filter.Stats)
                    {
                        Msg(stats.Key + ": " + stats.Value);
                    }

                    Msg("Rule actions:");
                    if (filter.RuleActions != null)
                    {
                        foreach (var item in filter.RuleActions)
                        {
                            Msg("  " + item.Key + ": " + item.Value);
                        }
                    }
                }
                Console.WriteLine();
            }
        }

        private static void ShowUsage()
        {
            ImpMsg("Usage: ZalvoTro [Options] [Command]");
            Console.WriteLine("Where [Command] must be one of the following:");
            Console.WriteLine("  /r Key Name - Register the server with parameters:");
            Console.WriteLine("       Key - Server Registration Key from ZalvoTro.com");
            Console.WriteLine("       Name - enter desired name for this Server");
            Console.WriteLine("  /start - Start the service");
            Console.WriteLine("  /stop - Stop the service");
            Console.WriteLine("  /rn NewName - Rename the server");
            Console.WriteLine("  /verbose on|off - Turn verbose mode on or off");
            Console.WriteLine("  /updates on|off - Enable/disable automatic updates");
            Console.WriteLine("  /v - Show ZalvoTro version info");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("/force - override existing server registration");
            Console.WriteLine();
            Console.WriteLine("Run without [Command] to see the current ZalvoTro status.");
        }

        /// <summary>
        /// GetVersions is static and does not depend on the connection status.
        /// </summary>
        private static void ShowVersions()
        {
            Console.WriteLine();
            ImpMsg("Versions of ZalvoTro components:");
            foreach (string item in ServiceConnectManager.GetVersions())
            {
                Msg(item);
            }
        }

        /// <summary>
        /// Options are recognised at any position, and the order of the remaining arguments is
        /// kept, so "/r /force Key Name" and "/force /r Key Name" behave the same.
        /// </summary>
        private static async Task ProcessCommands(string[] arguments)
        {
            Options options = default(Options);
            var argsList = new List<string>();
            foreach (string arg in arguments)
            {
                if (!parseOptions(arg, ref options))
                {
                    argsList.Add(arg);
                }
            }
            string[] args = argsList.ToArray();
            // Options are removed before this point, so a call made only of options (e.g. just
            // "/force") has no command and shows the status, as a call without arguments does.
            if (args.Length == 0)
            {
                if (await ShowStatus())
                {
                    ShowFilters();
                }
                return;
            }
            // Only the command is lowercased, so "/R" matches "/r"; key and name keep their case.
            string cmd = args[0].ToLowerInvariant();
            if (cmd == "/?")
            {
                ShowUsage();
                return;
            }
            // Refreshes once before dispatch so that Status and the Can* flags tested below
            // describe the current service state.
            await Manager.Refresh();
            // Needs a key and at least one name word; "/r Key" alone fails this test, falls
            // through every later check and ends with "Unknown command."
            if (cmd == "/r" && args.Length > 2)
            {
                string key = args[1];
                string name = "";
                // Joins name words with single spaces and trims the leading one: ["/r", "K", "My",
                // "Server"] gives " My Server", then "My Server".
                for (int i = 2; i < args.Length; i++)
                {
                    name = name + " " + args[i];
                }
                name = name.Trim();
                Console.WriteLine();
                if (options.serverHost != null)
                {
                    ImpMsg("Using server host: " + options.serverHost);
                }
                await RegisterServer(key, name, options.serverHost, options.force);
            }
            else if (cmd == "/rn" && args.Length >= 2)
            {
                string newName = "";
                // Same joining as for /r: ["/rn", "New", "Name"] gives "New Name". A name that is
                // only spaces trims to empty and is then rejected by the name check.
                for (int i = 1; i < args.Length; i++)
                {
                    newName = newName + " " + args[i];
                }
                await RenameServer(newName.Trim());
            }
            else
            {
                if (cmd == "/start")
                {
                    if (Manager.CanStartService)
                    {
                        Msg("Starting the service...");
                        await Manager.StartService();
                        // Waits three seconds and refreshes; the started message appears only if
                        // CanStopService is then true, otherwise nothing more is printed.
                        await Task.Delay(3000);
                        await Manager.Refresh();
                        if (Manager.CanStopService)
                        {
                            ImpMsg("ZalvoTro service has been started.");
                        }
                    }
                    else if (Manager.CanStopService)
                    {
                        Err("The service is already running.");
                    }
                    else
                    {
                        await ShowStatus(false);
                    }
                    return;
                }
                if (cmd == "/stop")
                {
                    if (Manager.CanStopService)
                    {
                        // Reports completion without refreshing or re-checking the status
                        // afterwards.
                        await Manager.StopService();
                        ImpMsg("Operation completed");
                    }
                    else if (Manager.Status == ClientStatus.ErrorServiceNotRunning)
                    {
                        Err("The service is already stopped.");
                    }
                    else
                    {
                        await ShowStatus(false);
                    }
                    return;
                }
                // A wrong argument count or a value other than on/off skips this block and ends at
                // "Unknown command."; on/off is compared case-insensitively, so "ON" works.
                if (cmd == "/verbose" && args.Length == 2)
                {
                    if (args[1].ToLowerInvariant() == "on" || args[1].ToLowerInvariant() == "off")
                    {
                        if (!Manager.CanChangeSettings)
                        {
                            await ShowStatus(false);
                            return;
                        }
                        await Manager.ChangeSettings(null, args[1].ToLowerInvariant() == "on");
                        ImpMsg("Operation completed.");
                        return;
                    }
                }
                if (cmd == "/updates" && args.Length == 2)
                {
                    if (args[1].ToLowerInvariant() == "on" || args[1].ToLowerInvariant() == "off")
                    {
                        if (!Manager.CanChangeSettings)
                        {
                            await ShowStatus(false);
                            return;
                        }
                        await Manager.ChangeSettings(null, null, args[1].ToLowerInvariant() == "on");
                        ImpMsg("Operation completed.");
                        return;
                    }
                }
                // Extra arguments after /v are ignored.
                if (cmd == "/v")
                {
                    ShowVersions();
                }
                else
                {
                    Err("Unknown command.");
                }
            }
        }

        /// <summary>
        /// ContiniousConnection is set before any other manager call. Only ProcessCommands runs
        /// inside the try, so an exception from ShowStatus in the no-argument branch escapes Start
        /// and the closing hint is not printed.
        /// </summary>
        private static async Task Start(string[] args)
        {
            Console.WriteLine("ZalvoTro - Command Line Tool");
            Console.WriteLine("Copyright ZalvoTro.com (C) 2022");
            Console.WriteLine();
            Manager.ContiniousConnection = false;
            if (args.Length == 0)
            {
                if (await ShowStatus())
                {
                    ShowFilters();
                }
            }
            else
            {
                try
                {
                    await ProcessCommands(args);
                }
                catch (Exception e)
                {
                    Err("Failed processing command. " + e.Message);
                }
            }
            Console.WriteLine();
            Console.WriteLine("To see the list of commands run: ZalvoTro /?");
        }


        private static void Main(string[] args)
        {
            // Blocks the main thread on the async Start; an exception escaping Start reaches here
            // wrapped in an AggregateException.
            Start(args).Wait();
        }

        /// <summary>
        /// Returns true when the argument is an option and has been consumed. Both prefixes are
        /// compared case-sensitively, and "/force" is matched as a prefix, so "/forceful" also sets
        /// force.
        /// </summary>
        private static bool parseOptions(string arg, ref Options options)
        {
            if (arg.StartsWith("/serverHost="))
            {
                // Trims the value: "/serverHost= host1 " gives "host1", and a blank value becomes
                // null so no host is reported or passed on.
                options.serverHost = arg.Substring("/serverHost=".Length).Trim();
                if (string.IsNullOrWhiteSpace(options.serverHost))
                {
                    options.serverHost = null;
                }
                return true;
            }
            if (arg.StartsWith("/force"))
            {
                options.force = true;
                return true;
            }
            return false;
        }
    }
}
