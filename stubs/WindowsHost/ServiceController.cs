// Stand-in for the Windows service control manager (System.ServiceProcess), which Mono does not have.
// Services are kept where Windows keeps them, under HKLM\SYSTEM\CurrentControlSet\Services\<service>
// (values DisplayName and ImagePath); a started service's process id is kept there too.
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
        Paused = 7
    }

    public class ServiceController
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private readonly string key;

        private ServiceController(string key)
        {
            this.key = key;
        }

        // Mono lowercases key names, so the service's name is its DisplayName.
        public string ServiceName => (string)GetValue("DisplayName");

        internal string ImagePath => (string)GetValue("ImagePath");

        /// <summary>
        /// Read afresh from the registry and the process on every get, whereas the real property
        /// keeps its last value until Refresh is called; here it is only ever Running or Stopped.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                var processId = GetValue("ProcessId");
                try
                {
                    return processId != null && !Process.GetProcessById((int)processId).HasExited
                        ? ServiceControllerStatus.Running
                        : ServiceControllerStatus.Stopped;
                }
                catch (ArgumentException)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                return (services?.GetSubKeyNames() ?? new string[0])
                    .Select(k => new ServiceController(k))
                    .Where(s => s.ServiceName != null)
                    .ToArray();
            }
        }

        /// <summary>
        /// The real Start returns once the request is sent; this one runs ImagePath as a child
        /// process itself and blocks until that process writes its first output line.
        /// </summary>
        public void Start()
        {
            var imagePath = ImagePath;
            var fileEnd = imagePath.StartsWith("\"") ? imagePath.IndexOf('"', 1) + 1 : imagePath.Length;
            var process = Process.Start(new ProcessStartInfo(imagePath.Substring(0, fileEnd).Trim('"'), imagePath.Substring(fileEnd))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });

            // The service is running once it says so on its first line.
            if (process.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": " + process.StandardError.ReadToEnd());
            }

            SetValue("ProcessId", process.Id);
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Running)
            {
                Process.GetProcessById((int)GetValue("ProcessId")).Kill();
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var waited = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (waited.Elapsed > timeout)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach status " + desiredStatus + ".");
                }

                Thread.Sleep(100);
            }
        }

        private object GetValue(string name)
        {
            using (var service = Registry.LocalMachine.OpenSubKey(ServicesKey + key))
            {
                return service?.GetValue(name);
            }
        }

        private void SetValue(string name, object value)
        {
            using (var service = Registry.LocalMachine.CreateSubKey(ServicesKey + key))
            {
                service.SetValue(name, value);
                service.Flush();
            }
        }
    }
}
