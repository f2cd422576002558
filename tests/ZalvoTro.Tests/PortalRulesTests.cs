/*
 * Tests how downloads are handled against a local portal server, and how the program-update cycle
 * works across the CLI, the service and the updater. The first test serves the example data plus
 * one broken file. It checks that the two good files are saved byte for byte, and that the broken
 * one holds the queue open until the served file is replaced. The second test serves program files
 * rewritten by CopyAsVersion to look newer, then polls the service through RefreshUntil. It
 * follows the update through the countdown, UpdateNow and the updater's log, and reads back a
 * failed result written into that log.
 */
using RalvoVex.WebPortalConnect;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using ZalvoTro.Lib;

namespace ZalvoTro.Tests
{
    public class PortalRulesTests
    {
        [Fact]
        public void DownloadsAreSavedUnderTheirNamesAndABrokenHeaderIsRetried()
        {
            // Port 0 lets the server take any free port, so the host is built from portal.Port
            // only after Start.
            using (var work = new WorkFolder())
            using (var portal = new PortalStandIn.PortalServer(0, Path.Combine(Install.Example, "config.json"), "portal-data", "portal-data"))
            using (var downloads = new DownloadManager("device-key"))
            {
                var data = Directory.CreateDirectory("portal-data").FullName;
                foreach (var file in Directory.GetFiles(Path.Combine(Install.Example, "data")))
                    File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
                // Overwrites the copied Multiset9.bin with text, so its download fails the header
                // check while the other two succeed.
                File.WriteAllText(Path.Combine(data, "Multiset9.bin"), "not a multiset file");
                portal.Start();
                // Every DownloadManager request goes to this static host, so it must be set before
                // the first Download call.
                RalvoVex.RalvoVex.ServerHost = "127.0.0.1:" + portal.Port;
                var done = new ManualResetEventSlim();
                // The handler is attached before any Download call, so a quick finish still
                // signals the wait below.
                downloads.OnAllDownloaded += done.Set;

                downloads.Download(DownloadManager.FileType.Multiset, 1, 1); // lzma
                downloads.Download(DownloadManager.FileType.StaticResponse, 4, 1); // gzip
                downloads.Download(DownloadManager.FileType.Multiset, 9, 1);
                // Three seconds gives the good files time to land while file 9 keeps failing, so
                // IsDownloading must still be true.
                Thread.Sleep(3000);
                Assert.True(downloads.IsDownloading);
                Assert.False(File.Exists(work.WorkFile("ipbl9.bin")));

                // Serving a valid multiset under id 9 lets the next retry succeed, which ends the
                // queue and sets done.
                File.Copy(Path.Combine(data, "Multiset2.bin"), Path.Combine(data, "Multiset9.bin"), true);
                Assert.True(done.Wait(10000));
                // The saved files equal the served bytes, so compressed files are stored as
                // downloaded. Multiset N is stored as ipblN.bin and StaticResponse N as ipbrN.bin.
                Assert.Equal(File.ReadAllBytes(Path.Combine(data, "Multiset1.bin")), File.ReadAllBytes(work.WorkFile("ipbl1.bin")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(data, "StaticResponse4.bin")), File.ReadAllBytes(work.WorkFile("ipbr4.bin")));
                Assert.True(File.Exists(work.WorkFile("ipbl9.bin")));
            }
        }

        /// <summary>
        /// A copy of a program whose product version, the build's 1.0.0.0, is replaced by another
        /// of seven characters, such as 1.0.0.9.
        /// </summary>
        private static void CopyAsVersion(string from, string to, string version)
        {
            var bytes = File.ReadAllBytes(from);
            var old = Encoding.Unicode.GetBytes("1.0.0.0");
            var newer = Encoding.Unicode.GetBytes(version);
            for (int i = 0; i + old.Length <= bytes.Length; i++)
            {
                int j = 0;
                // Compares byte by byte from offset i. For example, j reaches 14 only when all
                // fourteen bytes of the old string match.
                while (j < old.Length && bytes[i + j] == old[j])
                    j++;
                if (j == old.Length)
                    newer.CopyTo(bytes, i);
            }
            File.WriteAllBytes(to, bytes);
        }

        /// <summary>
        /// Repeats Refresh, waiting on each call to finish, until the condition holds for the
        /// current manager or the seconds run out.
        /// </summary>
        private static void RefreshUntil(System.Func<ServiceConnectManager, bool> condition, int seconds)
        {
            var manager = ServiceConnectManager.Current;
            Install.Until(() => { manager.Refresh().Wait(); return condition(manager); }, seconds);
        }

        [Fact]
        public void UpdateCountdownUpdateNowAndTheUpdatersResultReadBack()
        {
            using (var install = new Install())
            using (var portal = PortalTests.StartPortal(install))
            {
                var app = Path.Combine(install.Root, "portal-app");
                CopyAsVersion(Path.Combine(install.Dir, "ZalvoTro.exe"), Path.Combine(app, "ZalvoTro.exe"), "1.0.0.9");
                CopyAsVersion(Path.Combine(install.Dir, "RalvoVex.exe"), Path.Combine(app, "RalvoVex.exe"), "1.0.0.9");
                // The same version as the portal's, with a suffix: up to date.
                File.Copy(Path.Combine(install.Dir, "ZalvoTroLib.dll"), Path.Combine(app, "ZalvoTroLib.dll"));
                // Rewrites the installed library, not the served one, so the install reports
                // 1.0.0-b against the portal's 1.0.0.0.
                CopyAsVersion(Path.Combine(app, "ZalvoTroLib.dll"), Path.Combine(install.Dir, "ZalvoTroLib.dll"), "1.0.0-b");
                install.SetRegistry("<value name=\"ServerHost\" type=\"string\">127.0.0.1:" + portal.Port + "</value>");
                install.RegisterService();
                // Points ServiceConnectManager in this process at the install's service folder, so
                // the manager created on the next line talks to this install.
                System.Environment.SetEnvironmentVariable("ZALVOTRO_SCM", install.Scm);
                var manager = ServiceConnectManager.Current;
                install.Cli("/start");

                // The CLI is replaced at once; the service's file waits for the restart.
                RefreshUntil(m => m.UpdateRestartTime > 0, 20);
                // The countdown must be positive and at most 300 seconds.
                Assert.InRange(manager.UpdateRestartTime, 1, 300);
                Assert.Equal(File.ReadAllBytes(Path.Combine(app, "ZalvoTro.exe")), File.ReadAllBytes(Path.Combine(install.Dir, "ZalvoTro.exe")));
                Assert.True(File.Exists(Path.Combine(install.Dir, "update", "RalvoVex.exe")));
                Assert.False(File.Exists(Path.Combine(install.Dir, "update", "ZalvoTroLib.dll")));

                // Once the updater has run, its log ends with "END", a number, and code 0. The
                // service then comes back up on its own and reports that it is unregistered.
                manager.UpdateNow().Wait();
                var log = Path.Combine(install.Dir, "ZalvoTroUpdateLog.txt");
                Install.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("END"), 60);
                Assert.Matches("END [0-9]+ 0", File.ReadAllText(log));
                Assert.Equal(File.ReadAllBytes(Path.Combine(app, "RalvoVex.exe")), File.ReadAllBytes(Path.Combine(install.Dir, "RalvoVex.exe")));
                Assert.Contains("Server is not registered.", install.CliUntil("Server is not registered.", 20));

                // A failed update read back at the next start: no retry for hours, and its code.
                install.Cli("/stop");
                install.CliUntil("is not running", 20);
                // Writes a log of a failed run with code 4. It is stamped with the current ticks,
                // so the restarted service reads it as a fresh failure.
                File.WriteAllText(log, $"Update started\nEND {System.DateTime.Now.Ticks} 4\n");
                install.Cli("/start");
                RefreshUntil(m => m.UpdateErrorCode == 4, 20);
                // A restart time of -2 marks that the update is held back after the failure.
                Assert.Equal(-2, manager.UpdateRestartTime);
                Assert.Equal(4, manager.UpdateErrorCode);
            }
        }
    }
}
