/*
 * Starts the portal server for an install and drives the installed CLI and service against it. In
 * these tests, the portal serves the example configuration and data, and the install's portal-app
 * folder as its program files. One test registers a key before and after payment, waits for the
 * rules and their files, and renames the server. The other seeds a machine-valid key that the
 * portal does not know, and checks that the service drops it along with its data files.
 */
using PortalStandIn;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The CLI and the running service against the hosted portal stand-in.
    /// </summary>
    public class PortalTests
    {
        /// <summary>
        /// The portal-app folder is created here and filled by the caller. The update tests put
        /// newer program files there. The caller disposes the returned server.
        /// </summary>
        public static PortalServer StartPortal(Install install, int port = 0)
        {
            var portal = new PortalServer(port, Path.Combine(Install.Example, "config.json"), Path.Combine(Install.Example, "data"),
                Directory.CreateDirectory(Path.Combine(install.Root, "portal-app")).FullName);
            portal.Start();
            return portal;
        }

        /// <summary>
        /// Isapi and Driver modes, a website with id 1 and the driver device, so both rules of
        /// the example configuration apply.
        /// </summary>
        public static void SetUpFilters(Install install)
        {
            install.SetRegistry("<value name=\"Isapi\" type=\"int\">1</value><value name=\"Driver\" type=\"int\">1</value>");
            // Binds the site to a free port, so several installs can run side by side without
            // clashing.
            install.SetIisSites("<site name=\"Shop\" id=\"1\"><application path=\"/\" applicationPool=\"ShopPool\" />"
                + "<bindings><binding protocol=\"http\" bindingInformation=\"*:" + ServiceTests.FreePort() + ":\" /></bindings></site>",
                "<add name=\"ShopPool\" />");
            install.RegisterDriver();
            install.RegisterService();
        }

        [Fact]
        public void RegisterUnpaidThenPaidShowsRulesAndRenames()
        {
            using (var install = new Install())
            using (var portal = StartPortal(install))
            {
                SetUpFilters(install);
                install.Cli("/start");
                // The server name is given as three words after the key, and /serverHost points
                // the CLI at this portal.
                var output = install.Cli("/r", "KEY-0001", "my", "web", "server", "/serverHost=127.0.0.1:" + portal.Port);
                Assert.Contains("A service payment is due", output);

                portal.MarkPaid("KEY-0001");
                // Marking the key paid does not change the CLI at once. CliUntil polls for up to
                // 30 seconds until a rule line shows up.
                output = install.CliUntil("Block bad networks", 30);
                Assert.Contains("Server name: my web server", output);
                Assert.Contains("Shop", output);
                Assert.Contains("Firewall", output);
                Assert.Contains("Block bad networks: 0", output);
                // The rules show before their files are in.
                var files = new[] { "ipbl1.bin", "ipbl2.bin", "ipbf3.bin", "ipbr4.bin" }.Select(x => Path.Combine(install.Dir, "ZalvoTro", x));
                // The rule files land under the install's ZalvoTro folder, and each one must exist
                // within 20 seconds.
                Assert.True(Install.Until(() => files.All(File.Exists), 20), "the rules' files");

                // The words after /rn are joined with a space, so the portal records "shop front".
                Assert.Contains("The server has been renamed.", install.Cli("/rn", "shop", "front"));
                // The result of Until is not checked here, so the assertion that follows is what
                // fails the test when the rename never arrives.
                Install.Until(() => portal.GetDeviceName("KEY-0001") == "shop front", 10);
                Assert.Equal("shop front", portal.GetDeviceName("KEY-0001"));
            }
        }
    

        [Fact]
        public void RefusedDeviceKeyAndHarmlessMistakes()
        {
            using (var install = new Install())
            using (var portal = StartPortal(install))
            {
                // A valid key of this machine that this portal never registered.
                install.SetRegistry("<value name=\"DeviceKey\" type=\"string\">" + RalvoVex.WebPortalConnect.DeviceKeyManager.GenerateDeviceKey()
                    + "</value><value name=\"ServerHost\" type=\"string\">127.0.0.1:" + portal.Port + "</value>");
                install.RegisterService();
                // Data files of the refused key, which are all deleted.
                var data = Directory.CreateDirectory(Path.Combine(install.Dir, "ZalvoTro")).FullName;
                var files = new[] { "ipbl1.bin", "ipbf3.bin", "ipbr4.bin" }.Select(x => Path.Combine(data, x)).ToArray();
                foreach (var file in files)
                    File.WriteAllText(file, "old");
                install.Cli("/start");
                Assert.Contains("Server declined authentication. A new registration is required.", install.CliUntil("declined", 20));
                // Passes only when none of the three old files still exists after the refusal.
                Assert.DoesNotContain(files, File.Exists);

                // "ABCD" fails the key check, while "ABCDEFG" passes it elsewhere. The second call
                // is therefore refused for its name alone.
                Assert.Contains("Invalid key.", install.Cli("/r", "ABCD", "web", "server"));
                Assert.Contains("Invalid name.", install.Cli("/r", "ABCDEFG", "web!server"));
            }
        }
    }
}
