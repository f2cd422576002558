/*
 * Every ten seconds, while the service is connected, drains the bad-IP chunks that
 * RalvoVex.Current hands out, joins them into one buffer and posts the bytes unchanged to the
 * portal with the device key in a header. The timer is stopped for the length of each post, so a
 * slow request delays the next round instead of overlapping it.
 */
using RalvoVex.Managers;
using System;
using System.IO;
using System.Net.Http;
using System.Timers;
using ZalvoTro.Lib;
using HttpClient = System.Net.Http.HttpClient;
using Timer = System.Timers.Timer;

namespace RalvoVex
{
    /// <summary>
    /// Reports the bad IPs that the filters collect to the web portal, while it is connected.
    /// </summary>
    internal static class BaManager
    {
        /// <summary>
        /// {host} is replaced with RalvoVex.ServerHost on each post, so a changed host is used from
        /// the next report on.
        /// </summary>
        private const string REPORT_URL = "https://{host}/client/BadIps.ashx";

        private static readonly HttpClient HttpClient = new HttpClient();

        private static readonly Timer timer = new Timer(10_000.0);

        private static void Log(string message, int eventId, LogLevel logLevel)
        {
            EventLogManager.Write(LogMessageSource.BadActorsMonitor, message, eventId, logLevel);
        }

        private static void LogError(string message, int eventId, Exception ex)
        {
            EventLogManager.WriteError(LogMessageSource.BadActorsMonitor, message, eventId, ex);
        }

        public static void Start()
        {
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private static async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (RalvoVex.Current.Status != ServiceStatus.Connected)
                return;

            var badIps = new MemoryStream();
            // GetBadIps returns false once nothing is left; each chunk is appended in the order
            // received.
            while (RalvoVex.Current.GetBadIps(out var badIpsRaw))
                badIps.Write(badIpsRaw, 0, badIpsRaw.Length);

            if (badIps.Length == 0)
                return;

            // Stopped only once there is data to send; rounds with no data leave it running.
            timer.Stop();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, REPORT_URL.Replace("{host}", RalvoVex.ServerHost))
                {
                    Content = new ByteArrayContent(badIps.ToArray())
                };
                request.Headers.Host = RalvoVex.HEADER_HOST;
                request.Headers.Add("X-Auth", RegistryManager.DeviceKey);

                using (var response = await HttpClient.SendAsync(request))
                    response.EnsureSuccessStatusCode();

                Log($"Reported {badIps.Length} bytes of bad IPs.", 1, LogLevel.Verbose);
            }
            catch (Exception ex)
            {
                LogError("Failed to report bad IPs.", 2, ex);
            }
            finally
            {
                // Restarted after success and failure alike.
                timer.Start();
            }
        }
    }
}
