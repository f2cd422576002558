// Stand-in for the Windows Service Control Manager (System.ServiceProcess.ServiceController),
// compiled in off Windows, where Mono's ServiceController throws on every member.
// A service is registered as a file <name>.service in the folder named by ZALVOTRO_SCM (default
// <temp>/zalvotro-scm) whose first line is the exe to run; it runs under mono-service in the exe's
// folder and is Running while the process in <name>.lock lives. A device is a file <name>.device
// that holds its state.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    internal class ServiceController : IDisposable
    {
        private static string Folder => Environment.GetEnvironmentVariable("ZALVOTRO_SCM")
            ?? Path.Combine(Path.GetTempPath(), "zalvotro-scm");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string ServiceFile => Path.Combine(Folder, ServiceName + ".service");
        private string DeviceFile => Path.Combine(Folder, ServiceName + ".device");
        private string LockFile => Path.Combine(Folder, ServiceName + ".lock");

        public static ServiceController[] GetServices() => List("*.service");

        public static ServiceController[] GetDevices() => List("*.device");

        private static ServiceController[] List(string pattern)
        {
            if (!Directory.Exists(Folder))
                return new ServiceController[0];
            return Directory.GetFiles(Folder, pattern)
                .Select(x => new ServiceController(Path.GetFileNameWithoutExtension(x))).ToArray();
        }

        /// <summary>
        /// Read afresh on every call.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (File.Exists(DeviceFile))
                    return File.ReadAllText(DeviceFile).Trim() == "Running" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                if (!File.Exists(ServiceFile))
                    throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
                return GetProcessId() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// The process id in the lock file while that process lives, else 0.
        /// </summary>
        private int GetProcessId()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                return Directory.Exists("/proc/" + pid) ? pid : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public void Refresh()
        {
            // Status is read afresh on every call.
        }

        public void Dispose()
        {
            // Nothing is held between calls.
        }

        public void Start()
        {
            if (File.Exists(DeviceFile))
            {
                File.WriteAllText(DeviceFile, "Running");
                return;
            }
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException($"Cannot start service {ServiceName}: it is running.");
            string exe = Path.GetFullPath(File.ReadAllLines(ServiceFile)[0].Trim());
            var info = new ProcessStartInfo("mono-service", $"-l:\"{LockFile}\" -d:\"{Path.GetDirectoryName(exe)}\" \"{exe}\"")
            {
                UseShellExecute = false,
            };
            Process.Start(info).WaitForExit();
        }

        public void Stop()
        {
            if (File.Exists(DeviceFile))
            {
                File.WriteAllText(DeviceFile, "Stopped");
                return;
            }
            int pid = GetProcessId();
            if (pid == 0)
                throw new InvalidOperationException($"Cannot stop service {ServiceName}: it is not running.");
            Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }).WaitForExit();
        }
    }
}
