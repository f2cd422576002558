using Newtonsoft.Json;
using RalvoVex.Firewall;
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The test process's working directory (where the service's classes keep ZalvoTro\) and
    /// Service Control Manager stand-in folder moved to an empty folder of their own for a test, and
    /// the service's cached registry settings set here (verbose off), so that no test here reads
    /// Mono's registry, whose path a process fixes at its first read; all put back at the end.
    /// </summary>
    public sealed class WorkFolder : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalvotro-work-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly string cwd = Environment.CurrentDirectory;
        private readonly string scm = Environment.GetEnvironmentVariable("ZALVOTRO_SCM");
        private readonly object verbose = Setting("_verbose").GetValue(null), modes = Setting("_supportMode").GetValue(null);

        public WorkFolder()
        {
            Environment.CurrentDirectory = dir;
            Environment.SetEnvironmentVariable("ZALVOTRO_SCM", dir);
            Setting("_verbose").SetValue(null, false);
        }

        private static FieldInfo Setting(string name) => typeof(RegistryManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        public static void SetModes(SupportModesEnum modes) => Setting("_supportMode").SetValue(null, modes);

        public static ServerConfigurationMessage Example() =>
            JsonConvert.DeserializeObject<ServerConfigurationMessage>(File.ReadAllText(Path.Combine(Install.Example, "config.json")));

        /// <summary>
        /// Whether the condition came true within the given seconds.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(500))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            Environment.SetEnvironmentVariable("ZALVOTRO_SCM", scm);
            Setting("_verbose").SetValue(null, verbose);
            Setting("_supportMode").SetValue(null, modes);
            Directory.Delete(dir, true);
        }
    }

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
            var firewall = service.Status.Substring(service.Status.IndexOf("Firewall"));
            foreach (var line in new[] { "Inbound packets: ", "Outbound packets: ", "Blocked packets: 0", "Uptime: ", "  Block bad networks: 0" })
                Assert.Contains(line, firewall);

            service.Stop();
            Assert.Equal("Stopped", service.ReadDevice());
            var log = service.Install.ReadEventLog();
            Assert.True(log.IndexOf("The Driver status is DISCONNECTED now.") > log.IndexOf("The Driver status is CONNECTED now."));
        }

        [Fact]
        public void DriverOnlyWithRulesInDriverMode()
        {
            using (new WorkFolder())
            {
                var noRules = new ServerConfigurationMessage { FirewallRules = new FirewallRuleMessage[0] };
                // The Driver mode without rules: off.
                FirewallManager.Enabled = true;
                WorkFolder.SetModes(SupportModesEnum.FW);
                FirewallManager.ProcessConfig(noRules);
                Assert.False(FirewallManager.IsOn);

                WorkFolder.SetModes(SupportModesEnum.ISAPI);
                FirewallManager.ProcessConfig(WorkFolder.Example());
                Assert.False(FirewallManager.IsOn);

                WorkFolder.SetModes(SupportModesEnum.FW);
                FirewallManager.ProcessConfig(WorkFolder.Example());
                Assert.True(FirewallManager.IsOn);

                FirewallManager.ProcessConfig(noRules);
                Assert.False(FirewallManager.IsOn);
            }
        }
    }
}
