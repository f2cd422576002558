using Newtonsoft.Json;
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvoTro.Tests
{
    /// <summary>
    /// A fresh copy of the built programs in a folder of its own, with its own Service Control
    /// Manager stand-in folder, registry and event log, so tests see neither each other nor the
    /// machine's settings.
    /// </summary>
    public sealed class Install : IDisposable
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
        public static readonly string Example = Path.Combine(Repo, "stubs", "PortalHost", "example");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "zalvotro-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Dir => Path.Combine(Root, "app");
        public string Scm => Path.Combine(Root, "scm");
        public string Registry => Path.Combine(Root, "registry");
        public string EventLog => Path.Combine(Root, "eventlog");

        public Install()
        {
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(Scm);
            // The programs only, not what a service run in bin/ may have left there.
            foreach (var file in Directory.GetFiles(Path.Combine(Repo, "bin")).Where(x => new[] { ".exe", ".dll", ".so", ".crt", ".config" }.Contains(Path.GetExtension(x))))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        }

        public void RegisterService()
        {
            if (!Directory.Exists(Registry))
                SetRegistry("");
            File.WriteAllText(Path.Combine(Scm, "ZalvoTro.service"), Path.Combine(Dir, "RalvoVex.exe"));
        }

        public void RegisterDriver() => File.WriteAllText(Path.Combine(Scm, "ZalvoTroDriver.device"), "Stopped");

        /// <summary>
        /// IIS's applicationHost.config where IIS's stand-in and the controller look for it.
        /// </summary>
        public void SetIisSites(string sites, string pools)
        {
            var folder = Path.Combine(Dir, @"inetsrv\config\");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "applicationHost.config"), "<configuration><system.applicationHost><applicationPools>"
                + pools + "</applicationPools><sites>" + sites + "</sites></system.applicationHost></configuration>");
        }

        /// <summary>
        /// The installer's settings under HKLM\SOFTWARE\ZalvoTro, in Mono's registry files. The
        /// server host is a port of this machine unless given, never the code's default host.
        /// </summary>
        public void SetRegistry(string values)
        {
            if (!values.Contains("\"ServerHost\""))
                values += "<value name=\"ServerHost\" type=\"string\">127.0.0.1:" + ServiceTests.FreePort() + "</value>";
            var key = Path.Combine(Registry, "LocalMachine", "software", "zalvotro");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>" + values + "</values>");
        }

        public string Run(string exe, params string[] args)
        {
            var info = new ProcessStartInfo("mono", exe + " " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir,
            };
            info.EnvironmentVariables["ZALVOTRO_SCM"] = Scm;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLog;
            using (var process = Process.Start(info))
            {
                // Mono may hold a finished program for up to a minute at exit, while a parked
                // thread pool worker times out; the CLI is done once it has printed its last line.
                var output = new StringBuilder();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(line);
                    if (line == "To see the list of commands run: ZalvoTro /?")
                        break;
                }
                if (!process.WaitForExit(2000))
                    process.Kill();
                return output.ToString();
            }
        }

        public string Cli(params string[] args) => Run(Path.Combine(Dir, "ZalvoTro.exe"), args);

        /// <summary>
        /// Whether the condition came true within the given seconds, asked every half second.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(500))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        /// <summary>
        /// Runs the CLI until its output holds the text, for at most the given seconds.
        /// </summary>
        public string CliUntil(string text, int seconds, params string[] args)
        {
            var output = "";
            Until(() => (output = Cli(args)).Contains(text), seconds);
            return output;
        }

        public string ReadEventLog() => !Directory.Exists(EventLog) ? ""
            : string.Join("\n", Directory.GetFiles(EventLog, "*.log", SearchOption.AllDirectories)
                .OrderBy(x => File.GetLastWriteTime(x)).Select(File.ReadAllText));

        public void Dispose()
        {
            // A service still running is ended the way the stand-in stops it.
            var lockFile = Path.Combine(Scm, "ZalvoTro.lock");
            if (File.Exists(lockFile))
            {
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                Until(() => !File.Exists(lockFile), 10);
            }
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// The test process's working directory (where the service's classes keep ZalvoTro\) and
    /// Service Control Manager stand-in folder moved to an empty folder of their own for a test, and
    /// the service's cached registry settings set here (verbose off, the support modes); all put
    /// back at the end.
    /// </summary>
    public sealed class WorkFolder : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalvotro-work-" + Guid.NewGuid().ToString("N"))).FullName;

        static WorkFolder()
        {
            // Mono fixes the registry's folder at the process's first read: one of the tests' own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "zalvotro-registry-" + Guid.NewGuid().ToString("N")));
        }

        public string WorkFile(string name) => Path.Combine(dir, "ZalvoTro", name);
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

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            Environment.SetEnvironmentVariable("ZALVOTRO_SCM", scm);
            Setting("_verbose").SetValue(null, verbose);
            Setting("_supportMode").SetValue(null, modes);
            Directory.Delete(dir, true);
        }
    }
}
