/*
 * Runs the install's updater with its update argument and checks the result code at the end of its
 * log. The conditions build on each other: no update folder, then an empty one, then one holding a
 * new ZalvoTro.exe, and finally a registered service. After the last run, the new file is in place
 * and the service's lock file appears.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The updater as UpdatesManager starts it, in a folder of its own.
    /// </summary>
    public class UpdaterTests
    {
        private static string LastLogLine(Install install)
        {
            install.Run(Path.Combine(install.Dir, "ZalvoTroUpdate.exe"), "ipb---update");
            // Reads only the last line, the END record of the run just made.
            return File.ReadAllLines(Path.Combine(install.Dir, "ZalvoTroUpdateLog.txt")).Last();
        }

        [Fact]
        public void ErrorPathsEndTheLogWithTheirCode()
        {
            using (var install = new Install())
            {
                // Ends with code 1 when no update folder exists.
                Assert.Matches("^END [0-9]+ 1$", LastLogLine(install));

                Directory.CreateDirectory(Path.Combine(install.Dir, "update"));
                // Ends with code 2 when the update folder exists but is empty.
                Assert.Matches("^END [0-9]+ 2$", LastLogLine(install));

                File.WriteAllText(Path.Combine(install.Dir, "update", "ZalvoTro.exe"), "new");
                // Ends with code 3 when there is a new file but no registered service.
                Assert.Matches("^END [0-9]+ 3$", LastLogLine(install));

                // A service that is already stopped is updated and started.
                install.RegisterService();
                Assert.Matches("^END [0-9]+ 0$", LastLogLine(install));
                Assert.Equal("new", File.ReadAllText(Path.Combine(install.Dir, "ZalvoTro.exe")));
                // The lock file in the service folder shows that the service was started after the
                // files were replaced.
                Assert.True(Install.Until(() => File.Exists(Path.Combine(install.Scm, "ZalvoTro.lock")), 10));
            }
        }
    }
}
