/*
 * Runs the installed CLI against the service as it runs under mono-service. Each test uses its own
 * Install and registers the service first. FreePort gives a loopback port that is free when it is
 * chosen. The tests cover start and stop, with the event log entry they leave, and a registration
 * with no server listening, followed by the verbose and updates settings.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The service as it runs under mono-service, through the CLI as a user runs it.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Binding port 0 makes the system choose a port, and Stop releases it for the caller.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void StartShowsNoKeyThenStop()
        {
            using (var install = new Install())
            {
                install.RegisterService();
                Assert.Contains("ZalvoTro service has been started.", install.Cli("/start"));
                Assert.Contains("Server is not registered.", install.CliUntil("Server is not registered.", 10));
                Assert.Contains("Operation completed", install.Cli("/stop"));
                Assert.Contains("ZalvoTro Service is not running", install.CliUntil("is not running", 10));
                // Stopping the service leaves "RalvoVex stopped" in the install's event log.
                Assert.Contains("RalvoVex stopped", install.ReadEventLog());
            }
        }

        [Fact]
        public void RegistrationWithoutServerThenSettings()
        {
            using (var install = new Install())
            {
                install.RegisterService();
                install.Cli("/start");
                // Nothing listens on the free port, so the connection fails. The device key has
                // already been written to the install's LocalMachine registry file by then.
                var output = install.Cli("/r", "ABCDEFG", "test", "server", "/serverHost=127.0.0.1:" + FreePort());
                Assert.Contains("Server connection failed.", output);
                Assert.Contains("DeviceKey", File.ReadAllText(Path.Combine(install.Registry, "LocalMachine", "software", "zalvotro", "values.xml")));

                Assert.Contains("Operation completed.", install.Cli("/verbose", "on"));
                Assert.Contains("Operation completed.", install.Cli("/updates", "off"));
                // Running the CLI with no arguments prints the status, which shows both settings
                // just changed.
                output = install.Cli();
                Assert.Contains("VERBOSE MODE IS ON", output);
                Assert.Contains("Automatic updates are disabled", output);
            }
        }
    }
}
