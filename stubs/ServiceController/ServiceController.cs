// Stand-in for System.ServiceProcess.ServiceController and ServiceControllerStatus (Windows' service
// control manager), written from this project's call sites in 003 (the updater's Stop/StartService)
// and 001 (Program.ADC). Mono's own ServiceController throws NotImplementedException. This one
// controls a service that mono-service runs (Debian mono-4.0-service):
//  - a service named N runs with the lock file /tmp/N.lock, spaces in N written as '_'
//    (mono-service -l:/tmp/AldaNex_Active_Directory_Connector.lock -d:DIR DIR/ConnectorService.exe);
//  - Status is Running while that lock file names a live mono-service process (mono-service writes
//    it before OnStart and deletes it after OnStop), StopPending while the process last seen
//    there is still exiting, else Stopped;
//  - Stop sends SIGTERM, which mono-service turns into OnStop;
//  - Start runs mono-service again with the arguments it had when this object last saw it running,
//    after removing a lock file that a service which died left behind (mono-service deletes it
//    only on a clean exit, and refuses to start while it exists).
// There are no display names under mono-service, so DisplayName is the service name.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private const string LockFolder = "/tmp";
        private string[] _arguments;
        private int _pid;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public string DisplayName => ServiceName;

        private string LockFile => Path.Combine(LockFolder, ServiceName.Replace(' ', '_') + ".lock");

        public ServiceControllerStatus Status => ServicePid() > 0 ? ServiceControllerStatus.Running
            : _pid > 0 && kill(_pid, 0) == 0 ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Stopped;

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(LockFolder, "*.lock")
                .Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f).Replace('_', ' ')))
                .Where(s => s.ServicePid() > 0)
                .ToArray();
        }

        public void Stop()
        {
            var pid = ServicePid();
            if (pid <= 0)
                throw new InvalidOperationException($"Service {ServiceName} is not running");
            kill(pid, 15);
        }

        public void Start()
        {
            if (_arguments == null)
                throw new InvalidOperationException($"Cannot start service {ServiceName}: it has not been seen running under mono-service");
            if (ServicePid() == 0)
                File.Delete(LockFile);
            using (var p = Process.Start(new ProcessStartInfo("mono-service", string.Join(" ", _arguments)) { UseShellExecute = false }))
                p.WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, Timeout.InfiniteTimeSpan);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (timeout != Timeout.InfiniteTimeSpan && watch.Elapsed > timeout)
                    throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus} within {timeout}");
                Thread.Sleep(250);
            }
        }

        /// <summary>The pid in the lock file when it is a live mono-service process, else 0; remembers that process and its arguments.</summary>
        private int ServicePid()
        {
            try
            {
                if (!int.TryParse(File.ReadAllText(LockFile).Trim(), out var pid))
                    return 0;
                var argv = File.ReadAllText($"/proc/{pid}/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                var runner = Array.FindIndex(argv, a => Path.GetFileName(a) == "mono-service.exe");
                if (runner < 0)
                    return 0;
                _arguments = argv.Skip(runner + 1).ToArray();
                return _pid = pid;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return 0;
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }
}
