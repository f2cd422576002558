/*
 * Serves a named pipe through which ISAPI filters in IIS worker processes report their status and
 * receive configs. Start launches a set number of threads. Each one loops: it opens a pipe
 * instance, waits for a filter, and sends the greeting and the header name. It then reads a fixed
 * status block plus rule and bad-IP records, passes them to IsapiManager.OnIsapiMessage, and
 * answers with a flag byte, followed by the site's config when the filter's version is stale. Stop
 * cancels the shared token to end the loops, and after an error in one exchange that thread waits
 * two seconds and retries.
 */
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalvoVex.ISAPI
{
    internal class IsapiPipeServer
    {
        private const string pipeName = "ZalvoTro-ISAPI-pipe";
        private static bool _isRunning = false;
        private static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Also the pipe's maximum number of server instances, one for each thread.
        /// </summary>
        private static int NumberOfThreads = -1;
        private static string HeaderName;
        private const string PIPE_GREETING = "ZalvoTro-pipe-hello";

        private class TaskState
        {
            public int Id { get; }
            public CancellationToken CancellationToken { get; }

            public TaskState(int id, CancellationToken cancellationToken)
            {
                Id = id;
                CancellationToken = cancellationToken;
            }
        }

        private static void Log(string message, int eventId, LogLevel logLevel)
        {
            EventLogManager.Write(LogMessageSource.IsapiManager, message, eventId, logLevel);
        }

        private static void LogError(string message, int eventId)
        {
            EventLogManager.WriteError(LogMessageSource.IsapiManager, message, eventId, null);
        }

        /// <summary>
        /// HeaderName is replaced even while running, but only the first call while stopped starts
        /// threads.
        /// </summary>
        public static void Start(string headerName, int numberOfThreads)
        {
            HeaderName = headerName;

            if (_isRunning)
                return;

            _isRunning = true;
            NumberOfThreads = numberOfThreads;

            Log($"Will create {numberOfThreads} threads for connecting with ISAPI filters.", 2, LogLevel.Verbose);

            // Every thread of this run shares one token, so one Cancel stops them all.
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            for (int i = 0; i < numberOfThreads; i++)
            {
                Thread thread = new Thread(ServerTask);
                thread.Start(new TaskState(i, cancellationToken));
            }
        }

        public static void Stop()
        {
            Log($"Stopping {NumberOfThreads} ISAPI threads...", 4, LogLevel.Verbose);
            cancellationTokenSource.Cancel();
            // The stopped threads keep the cancelled token; a later Start gets a new one.
            cancellationTokenSource = new CancellationTokenSource();
            _isRunning = false;
        }

        /// <summary>
        /// An async void method on a plain thread. The thread runs only until the first await that
        /// doesn't finish at once, and the rest continues on thread-pool threads.
        /// </summary>
        private static async void ServerTask(object taskState)
        {
            TaskState state = (TaskState)taskState;

            PipeSecurity pipeSecurity = new PipeSecurity();
            // Allow the IIS worker processes (IIS_IUSRS), where the filters run, to read and write
            // the pipe.
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-32-568"), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

            // Allow the service's account (LocalSystem) full control, to create the pipe's instances.
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            // Deny network logons any access to the pipe.
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));

            while (!state.CancellationToken.IsCancellationRequested)
            {
                Exception ex = null;
                try
                {
                    // Each pass makes a new instance with 130-byte in and out buffers, serves one
                    // exchange and then disposes it.
                    using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NumberOfThreads,
                        PipeTransmissionMode.Message, PipeOptions.Asynchronous, 130, 130, pipeSecurity))
                    {
                        await pipeServer.WaitForConnectionAsync(state.CancellationToken);
                        if (state.CancellationToken.IsCancellationRequested)
                            break;

                        //Say hello ISAPI filter!
                        var helloWordsBytes = Encoding.ASCII.GetBytes(PIPE_GREETING + '\0');
                        pipeServer.Write(helloWordsBytes, 0, helloWordsBytes.Length);
                        pipeServer.Flush();

                        // The header name goes out in lower case, followed by a colon and a NUL.
                        var headerBytes = Encoding.ASCII.GetBytes(HeaderName.ToLower() + ":\0");
                        pipeServer.Write(headerBytes, 0, headerBytes.Length);
                        pipeServer.Flush();

                        // A 27-byte status block, read by BitConverter in the machine's byte
                        // order. It holds the site id (0-3), requests per second (4-7), config
                        // version (8-15), two counts (16, 17), a value passed on as up-time
                        // (18-25) and the config error code (26).
                        byte[] status = new byte[27];
                        ReadAll(pipeServer, status);

                        var siteId = BitConverter.ToUInt32(status, 0);
                        var requestsPerSecond = BitConverter.ToUInt32(status, 4);
                        var configVer = BitConverter.ToInt64(status, 8);
                        var numIpRules = status[16];
                        var numStandartRules = status[17];
                        var filterInitialized = BitConverter.ToInt64(status, 18);
                        var configError = status[26];

                        // Takes 7 bytes per rule: an int id, one active byte where 1 means active,
                        // and a ushort trigger count. For 3 rules that is 21 bytes, and the second
                        // rule starts at offset 7.
                        var ruleInfo = new byte[7 * numIpRules];
                        ReadAll(pipeServer, ruleInfo);

                        var rulesInfo = new RuleInfo[numIpRules];

                        var offset = 0;
                        for (int i = 0; i < numIpRules; i++)
                        {
                            rulesInfo[i] = new RuleInfo
                            {
                                RuleId = BitConverter.ToInt32(ruleInfo, offset + 0),
                                IsActive = ruleInfo[offset + 4] == 1,
                                TriggerCount = BitConverter.ToUInt16(ruleInfo, offset + 5)
                            };

                            offset += 7;
                        }

                        // Takes 5 bytes for each unit of the count at offset 17, passed on as raw
                        // bytes.
                        var badIpsBuffer = new byte[5 * numStandartRules];
                        if (badIpsBuffer.Length > 0)
                            ReadAll(pipeServer, badIpsBuffer);

                        Website website = IsapiManager.OnIsapiMessage(siteId, requestsPerSecond, filterInitialized, rulesInfo, badIpsBuffer, configError);

                        // A config is sent only if the site has one and a name, a server config
                        // has arrived (ConfigVer not 0), and the filter reports a different
                        // version.
                        var sendConfig = website?.Config != null && website?.Name != null && IsapiManager.ConfigVer != 0 && configVer != IsapiManager.ConfigVer;
                        var disableFilter = false;
                        // A site with filtering off never gets a config, only the disable flag.
                        if (website != null && website?.FilteringEnabled == false)
                        {
                            sendConfig = false;
                            disableFilter = true;
                        }

                        // The flag bits are 1 when a config follows, 2 for verbose and 4 for
                        // disable, so a stale filter in verbose mode gets 1 + 2 = 3.
                        byte response = (byte)((sendConfig ? 1 : 0) + (RegistryManager.IsVerbose ? 2 : 0) + (disableFilter ? 4 : 0));

                        pipeServer.Write(new byte[] { response }, 0, 1);
                        if (sendConfig)
                        {
                            // The config payload is a NUL-terminated site name, one key byte and
                            // the 8-byte ConfigVer, then the blob, which begins with its own
                            // ushort length.
                            var websateName = Encoding.ASCII.GetBytes(website.Name + '\0');
                            pipeServer.Write(websateName, 0, websateName.Length);

                            byte key = DeviceKeyManager.GetByteKey(RegistryManager.DeviceKey);
                            pipeServer.Write(new byte[] { key }, 0, 1);
                            pipeServer.Write(BitConverter.GetBytes(IsapiManager.ConfigVer), 0, 8);
                            pipeServer.Write(website.Config, 0, website.Config.Length);
                        }
                        pipeServer.Flush();
                    }
                }
                catch (ThreadAbortException)
                {
                    Log($"ISAPI thread #{state.Id} terminated.", 6, LogLevel.Verbose);
                    break;
                }
                catch (OperationCanceledException) when (state.CancellationToken.IsCancellationRequested)
                {
                    // Only cancellation from Stop ends the loop quietly here; other cancellations
                    // fall to the general handler.
                    break;
                }
                catch (Exception e)
                {
                    ex = e;
                }

                // Any other failure, such as a filter disconnecting in the middle of a read, is
                // logged and followed by a two-second pause that Stop can cut short.
                if (ex != null)
                {
                    LogError($"ISAPI Pipe error in thread #{state.Id}. " + ex.Message, 8);
                    try
                    {
                        await Task.Delay(2000, state.CancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            Log($"ISAPI thread #{state.Id} finished.", 10, LogLevel.Verbose);
        }

        /// <summary>
        /// Fills the buffer, over several reads where the filter's data comes in pieces.
        /// </summary>
        private static void ReadAll(NamedPipeServerStream pipeServer, byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var count = pipeServer.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                    throw new EndOfStreamException("The ISAPI filter disconnected.");
                read += count;
            }
        }
    }
}
