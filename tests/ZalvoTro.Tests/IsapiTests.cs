using Newtonsoft.Json.Linq;
using PortalStandIn;
using RalvoVex.ISAPI;
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The name ties this definition to every class marked [Collection("Filtered service")]; xUnit
    /// creates one FilteredService for all of them and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("Filtered service")]
    public class FilteredServiceCollection : ICollectionFixture<FilteredService> { }

    /// <summary>
    /// One running service for the IIS and driver tests: Isapi and Driver modes, the driver device,
    /// an http site Shop (id 1) and an ftp-only site Files (id 2), each with an old filter,
    /// registered and paid. Its state is kept once all filters are in place; Stop() stops it once.
    /// </summary>
    public sealed class FilteredService : IDisposable
    {
        /// <summary>
        /// The constructor waits for this text, and the Shop test expects it on the line under the
        /// site's name.
        /// </summary>
        public const string PingError = "Connection refused";
        public readonly Install Install = new Install();
        public readonly PortalServer Portal;
        public readonly string Status, IisConfig, Device;
        /// <summary>
        /// Set by the first Stop, so later calls return at once.
        /// </summary>
        private bool stopped;

        public FilteredService()
        {
            // The example configuration, its website rules also given to the ftp-only site's id,
            // so that listing that site would put a filter on it.
            var config = JObject.Parse(File.ReadAllText(Path.Combine(Install.Example, "config.json")));
            // Files (id 2) gets the same rules as Shop, so an empty filter list for Files shows it
            // was skipped for its ftp binding, not for lack of rules.
            config["WebsiteRules"]["2"] = config["WebsiteRules"]["1"];
            File.WriteAllText(Path.Combine(Install.Root, "config.json"), config.ToString());
            Portal = new PortalServer(0, Path.Combine(Install.Root, "config.json"), Path.Combine(Install.Example, "data"),
                Directory.CreateDirectory(Path.Combine(Install.Root, "portal-app")).FullName);
            Portal.Start();
            PortalTests.SetUpFilters(Install);
            Install.SetIisSites(IsapiTests.Site("Shop", 1, "http") + IsapiTests.Site("Files", 2, "ftp"),
                "<add name=\"ShopPool\" /><add name=\"FilesPool\" />");
            // Filters that an earlier run left on both sites, which the start removes.
            Func<string, string> leftover = site => $"<location path=\"{site}\"><system.webServer><isapiFilters>"
                + "<filter name=\"ZalvoTro_64Bit\" path=\"old.dll\" preCondition=\"bitness64\" /></isapiFilters></system.webServer></location>";
            var file = Path.Combine(Install.Dir, @"inetsrv\config\", "applicationHost.config");
            // Each site's <location> is inserted just before the closing tag of the config that
            // SetIisSites wrote.
            File.WriteAllText(file, File.ReadAllText(file).Replace("</configuration>", leftover("Shop") + leftover("Files") + "</configuration>"));
            Install.Cli("/start");
            // The portal was created with port 0, so its actual Port is read back for the server
            // host.
            Install.Cli("/r", "KEY-0001", "web", "/serverHost=127.0.0.1:" + Portal.Port);
            Portal.MarkPaid("KEY-0001");
            // The site's ping error comes last: 5 seconds after the configuration.
            Install.CliUntil(PingError, 60);
            // After the ping error shows, the status is polled again until the firewall's last row
            // is present, so Status holds both sections.
            Status = Install.CliUntil("Block bad networks", 10);
            // Captured once while the service runs; after Stop the live files differ, so
            // ReadIisConfig and ReadDevice give the stopped state.
            IisConfig = ReadIisConfig();
            Device = ReadDevice();
        }

        public string ReadIisConfig() => File.ReadAllText(Path.Combine(Install.Dir, @"inetsrv\config\", "applicationHost.config"));

        public string ReadDevice() => File.ReadAllText(Path.Combine(Install.Scm, "ZalvoTroDriver.device"));

        public void Stop()
        {
            if (stopped)
                return;
            stopped = true;
            Assert.Contains("Operation completed", Install.Cli("/stop"));
            // CliUntil returns its last output even on timeout, so this assertion is what fails if
            // the service has not stopped within 20 seconds.
            Assert.Contains("is not running", Install.CliUntil("is not running", 20));
        }

        public void Dispose()
        {
            // Install.Dispose ends a service that still holds the lock file and deletes all of
            // Root, including the copied config.
            Portal.Dispose();
            Install.Dispose();
        }
    }

    /// <summary>
    /// The service's IIS side: the filter controller over IIS's stand-in, and IsapiManager's rules.
    /// </summary>
    [Collection("Filtered service")]
    public class IsapiTests
    {
        private readonly FilteredService service;

        public IsapiTests(FilteredService service)
        {
            this.service = service;
        }

        /// <summary>
        /// The pool name is the site name plus "Pool", matching the pools passed to SetIisSites.
        /// </summary>
        public static string Site(string name, int id, string protocol) =>
            $"<site name=\"{name}\" id=\"{id}\"><application path=\"/\" applicationPool=\"{name}Pool\" /><bindings>"
            + $"<binding protocol=\"{protocol}\" bindingInformation=\"*:{ServiceTests.FreePort()}:\" /></bindings></site>";

        /// <summary>
        /// Each filter under the site's &lt;location&gt; becomes "name preCondition exists", e.g.
        /// "ZalvoTro_64Bit bitness64 True", the last part saying whether the filter's path names an
        /// existing file.
        /// </summary>
        private static string[] Filters(string config, string site) => XDocument.Parse(config).Root.Elements("location")
            .Where(x => (string)x.Attribute("path") == site).Descendants("filter")
            .Select(x => x.Attribute("name").Value + " " + x.Attribute("preCondition").Value + " " + File.Exists(x.Attribute("path").Value)).ToArray();

        /// <summary>
        /// Single throws unless exactly one &lt;add&gt; has the pool's name; the result is null
        /// when that pool has no processModel or no idleTimeoutAction.
        /// </summary>
        private static string IdleAction(string config, string pool) => XDocument.Parse(config).Descendants("add")
            .Single(x => (string)x.Attribute("name") == pool).Element("processModel")?.Attribute("idleTimeoutAction")?.Value;

        [Fact]
        public void FilterOnHttpSiteWhileServiceRuns()
        {
            // Both bitness filters point at existing files, so the leftover old.dll entry is gone
            // from Shop.
            Assert.Equal(new[] { "ZalvoTro_32Bit bitness32 True", "ZalvoTro_64Bit bitness64 True" }, Filters(service.IisConfig, "Shop"));
            Assert.Equal("Suspend", IdleAction(service.IisConfig, "ShopPool"));
            Assert.Empty(Filters(service.IisConfig, "Files"));
            Assert.Null(IdleAction(service.IisConfig, "FilesPool"));
            var shop = service.Status.Substring(service.Status.IndexOf("Shop"));
            // Index 1 of the split is the line right after the one holding "Shop".
            Assert.Contains(FilteredService.PingError, shop.Split('\n')[1]); // the line under the site's name
            Assert.DoesNotContain("Files", service.Status);

            service.Stop();
            Assert.Empty(Filters(service.ReadIisConfig(), "Shop"));
        }

        [Fact]
        public void ProcessConfigBuildsEachSiteConfig()
        {
            using (new WorkFolder())
            {
                // Gives the static response whose text ends Shop's config below.
                FileManager.SaveFile("ipbr4.bin", ServiceRulesTests.StaticResponseFile(4, "Go away"));
                var shop = new Website(1, "Shop");
                var blog = new Website(2, "Blog");
                // Websites is static, so it is cleared before and after the test to keep other
                // sites out.
                IsapiManager.Websites.Clear();
                IsapiManager.Websites.AddRange(new[] { shop, blog });

                // The example has website rules only under id 1 (FilteredService copies them to id
                // 2 itself), so here Blog gets none.
                IsapiManager.ProcessConfig(WorkFolder.Example());
                Assert.True(shop.FilteringEnabled);
                Assert.False(blog.FilteringEnabled);
                Assert.Equal(1, IsapiManager.ConfigVer);
                // text() reads a two-byte little-endian length and then that many ASCII bytes,
                // e.g. 03 00 'b' 'o' 't' gives "bot"; the config opens with its own length minus
                // the two-byte prefix.
                var reader = new BinaryReader(new MemoryStream(shop.Config));
                Func<string> text = () => Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadUInt16()));
                Assert.Equal(shop.Config.Length - 2, reader.ReadUInt16());
                Assert.Equal("bot", text());
                Assert.Equal("../", text());
                Assert.Equal(1, reader.ReadByte()); // rules
                Assert.Equal(21, reader.ReadInt32());
                Assert.Equal((byte)RuleTypeEnum.WebsiteRuleBlock, reader.ReadByte());
                Assert.Equal(2, reader.ReadInt32()); // multiset
                Assert.Equal(3, reader.ReadInt32()); // flagged multiset
                Assert.Equal(0, reader.ReadByte()); // condition
                Assert.Equal(0, reader.ReadUInt16()); // threshold
                Assert.Equal("403 Forbidden", text());
                Assert.Equal("/", text());
                Assert.Equal("Go away", text());
                // The reader ends exactly at the array's end, so nothing follows the static
                // response.
                Assert.Equal(shop.Config.Length, reader.BaseStream.Position);

                // A static response too long for the filter's two-byte lengths: no config is cut.
                FileManager.SaveFile("ipbr4.bin", ServiceRulesTests.StaticResponseFile(4, new string('x', 70000)));
                IsapiManager.ProcessConfig(WorkFolder.Example());
                // 70000 characters exceed what two bytes can count (65535); the prefix still
                // equals the length minus two, so the config stays within the field.
                Assert.Equal(shop.Config.Length - 2, BitConverter.ToUInt16(shop.Config, 0));

                // Rules gone for the site: its filtering ends.
                IsapiManager.ProcessConfig(new ServerConfigurationMessage());
                Assert.False(shop.FilteringEnabled);
                IsapiManager.Websites.Clear();
            }
        }

        [Fact]
        public void WatcherFollowsRenamedAndRemovedSites()
        {
            using (var install = new Install())
            using (var portal = PortalTests.StartPortal(install))
            {
                PortalTests.SetUpFilters(install);
                install.Cli("/start");
                install.Cli("/r", "KEY-0001", "web", "/serverHost=127.0.0.1:" + portal.Port);
                portal.MarkPaid("KEY-0001");
                var file = Path.Combine(install.Dir, @"inetsrv\config\", "applicationHost.config");
                // The 64-bit filter appearing in the config shows the service has picked up Shop.
                Assert.True(Install.Until(() => File.ReadAllText(file).Contains("ZalvoTro_64Bit"), 40));

                // Renamed as IIS renames a site: its name and its <location> path.
                File.WriteAllText(file, File.ReadAllText(file).Replace("\"Shop\"", "\"Outlet\""));
                Assert.Contains("Outlet", install.CliUntil("Outlet", 15));

                var config = XDocument.Parse(File.ReadAllText(file));
                // Every site is dropped from the config, so the service must log exactly one
                // removed site.
                config.Descendants("site").Remove();
                File.WriteAllText(file, config.ToString());
                Assert.True(Install.Until(() => install.ReadEventLog().Contains("1 websites was removed from IIS."), 15));
                Assert.DoesNotContain("Outlet", install.Cli());
            }
        }
    }
}
