using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZalvoTro.Tests
{
    public class CliTests
    {
        [Fact]
        public void StatusWithoutServiceSaysNotInstalled()
        {
            using (var install = new Install())
            {
                Assert.Contains("Service is not installed.", install.Cli());
                // Options alone are no command.
                Assert.Contains("Service is not installed.", install.Cli("/force"));
            }
        }

        [Fact]
        public void StatusOfStoppedServiceSaysNotRunning()
        {
            using (var install = new Install())
            {
                install.RegisterService();
                Assert.Contains("ZalvoTro Service is not running", install.Cli());
            }
        }

        [Fact]
        public void UsageAndUnknownCommand()
        {
            using (var install = new Install())
            {
                Assert.Contains("Usage: ZalvoTro [Options] [Command]", install.Cli("/?"));
                Assert.Contains("Unknown command.", install.Cli("/nothing"));
            }
        }

        [Fact]
        public void VersionsListTheLibrary()
        {
            // The expected version is this test assembly's own ProductVersion, so the check holds
            // only while the tests and the library are built with the same product version.
            using (var install = new Install())
                Assert.Contains("ZalvoTroLib: " + FileVersionInfo.GetVersionInfo(typeof(CliTests).Assembly.Location).ProductVersion, install.Cli("/v"));
        }
    }
}
