/*
 * Checks the service's firewall driver side in two ways: through the shared running
 * FilteredService, whose device file and event log show the driver connecting and then
 * disconnecting, and in this process, by passing configurations to FirewallManager.ProcessConfig
 * under a WorkFolder with different support modes. The fixture's Status and Device were captured
 * before any test could call Stop, and Stop acts only once, so these checks hold whichever test in
 * the collection stops the service first.
 */
using RalvoVex.Firewall;
using RalvoVex.WebPortalConnect;
using Xunit;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The service's firewall driver side: FirewallManager and FirewallConnect over the driver's
    /// stand-ins.
    /// </summary>
    [Collection("Filtered service")]
    public class FirewallDriverTests
    {
        private readonly FilteredService service;

        public FirewallDriverTests(FilteredService service)
        {
            this.service = service;
        }

        [Fact]
        public void DriverRunsWithRuleAndStopsWithService()
        {
            Assert.Equal("Running", service.Device);
            Assert.Contains("The Driver status is CONNECTED now.", service.Install.ReadEventLog());
            // Only the text from the first "Firewall" onward is searched, so the packet rows must
            // appear in the firewall section and not earlier.
            var firewall = service.Status.Substring(service.Status.IndexOf("Firewall"));
            foreach (var line in new[] { "Inbound packets: ", "Outbound packets: ", "Blocked packets: 0", "Uptime: ", "  Block bad networks: 0" })
                Assert.Contains(line, firewall);

            service.Stop();
            Assert.Equal("Stopped", service.ReadDevice());
            var log = service.Install.ReadEventLog();
            // Both positions come from one joined log, so the disconnect has to follow the
            // connect; a missing disconnect gives -1 and fails.
            Assert.True(log.IndexOf("The Driver status is DISCONNECTED now.") > log.IndexOf("The Driver status is CONNECTED now."));
        }

        [Fact]
        public void DriverOnlyWithRulesInDriverMode()
        {
            // WorkFolder saves the RegistryManager fields that SetModes overwrites and puts them
            // back on dispose.
            using (new WorkFolder())
            {
                var noRules = new ServerConfigurationMessage { FirewallRules = new FirewallRuleMessage[0] };
                // The Driver mode without rules: off.
                FirewallManager.Enabled = true;
                WorkFolder.SetModes(SupportModesEnum.FW);
                FirewallManager.ProcessConfig(noRules);
                // FW mode alone is not enough: an empty rule array leaves the firewall off.
                Assert.False(FirewallManager.IsOn);

                WorkFolder.SetModes(SupportModesEnum.ISAPI);
                FirewallManager.ProcessConfig(WorkFolder.Example());
                // The example's rules do not turn it on while the mode is ISAPI.
                Assert.False(FirewallManager.IsOn);

                WorkFolder.SetModes(SupportModesEnum.FW);
                FirewallManager.ProcessConfig(WorkFolder.Example());
                Assert.True(FirewallManager.IsOn);
            }
        }
    }
}
