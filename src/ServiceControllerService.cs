/*
 * Controls the adapter's Windows services and finds the adapter's install folder. Stopping always
 * targets both adapter services, while starting targets the store-and-forward service only when
 * the adapter configuration enables it. Each start therefore reads the configuration from the
 * folder found through a WMI query. Both directions wait up to five minutes per service for the
 * target state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;
using System.ServiceProcess;
using PrineRel.Helpers;

namespace PrineRel
{
    class ServiceControllerService : IServiceControllerService
    {
        private readonly IConfigurationService configurationService;

        /// <summary>
        /// These names are matched against each installed service's ServiceName, while
        /// GetAppDirectory matches the first one against DisplayName.
        /// </summary>
        private const string StandardAdapterServiceName = "Erx Standard Adapter Service";
        private const string StandardAdapterStoreAndForwardServiceName = "Erx Standard Adapter Store & Forward Service";

        public ServiceControllerService(IConfigurationService configurationService)
        {
            this.configurationService = configurationService;
        }

        private List<ServiceController> GetAdapterServices(bool activeOnly = true)
        {
            var serviceNames = activeOnly ? GetActiveServiceNames() : GetAllServiceNames();
            var services = ServiceController.GetServices().Where(s => serviceNames.Contains(s.ServiceName)).ToList();

            // Throws only when none of the wanted services is installed; a partial match is
            // accepted.
            if (!services.Any())
            {
                throw new ApplicationException("Adapter windows services could not found.");
            }

            return services;
        }

        private List<string> GetActiveServiceNames()
        {
            var activeServiceNames = new List<string> { StandardAdapterServiceName };
            var configuration = configurationService.GetConfiguration(GetAppDirectory());
               
            var storeAndForwardCfg = configuration.AppSettings.Settings["StoreAndForward.Enabled"];

            // The setting counts as enabled only if its value, trimmed and lowercased, is "true";
            // a missing key gives null and is treated as disabled.
            if (  storeAndForwardCfg?.Value.Trim().ToLower()  == "true")
            {
                LogHelper.WriteWarning("StoreAndForward.Enabled is true.");
                activeServiceNames.Add(StandardAdapterStoreAndForwardServiceName);
            }
            else
            {
                LogHelper.WriteWarning("StoreAndForward.Enabled is not true. Skipping this service.");
            }

            return activeServiceNames;
        }

        private List<string> GetAllServiceNames()
        {
            return new List<string> { StandardAdapterServiceName, StandardAdapterStoreAndForwardServiceName };
        }

        public string GetAppDirectory()
        {
            // Queries WMI for the service with this display name, because its executable path
            // shows where the adapter is installed.
            var searcher = new ManagementObjectSearcher("root\\CIMV2", $"SELECT * FROM Win32_Service WHERE DisplayName = '{StandardAdapterServiceName}'");
            foreach (var item in searcher.Get()) 
            {
                // PathName may be quoted, so quotes are removed before taking the folder; for
                // example, "C:\Adapter\svc.exe" in quotes yields C:\Adapter.
                var fileInfo = new FileInfo(item["PathName"].ToString().Replace("\"", ""));
                // Only the first match is used.
                return fileInfo.Directory.ToString();
            }

            throw new ApplicationException("Adapter windows services could not be found.");
        }

        public void StartServices()
        {
            GetAdapterServices().ForEach(StartService);
        }

        public void StopServices()
        {
            // Stops both known services regardless of the store-and-forward setting, so no adapter
            // service runs during an update or a rollback.
            GetAdapterServices(activeOnly: false).ForEach(StopService);
        }

        private void StartService(ServiceController serviceController)
        {
            // Any other status, including the pending ones, is only logged as already running.
            if (serviceController.Status == ServiceControllerStatus.Stopped ||
                serviceController.Status == ServiceControllerStatus.Paused)
            {
                serviceController.Start();
                LogHelper.WriteWarning("Starting " + serviceController.ServiceName + " ... ");
                LogHelper.WriteWarning("This might take a couple of minutes. Please wait.");
                // If the service is not running within five minutes, WaitForStatus throws a
                // timeout exception that aborts the caller.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(5));
            }
            else
            {
                LogHelper.WriteWarning("Service " + serviceController.ServiceName + " already running.");
            }
        }
        private void StopService(ServiceController serviceController)
        {
            // Only a Running service is stopped; any other status is logged as already stopped.
            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                serviceController.Stop();
                LogHelper.WriteWarning("Stopping " + serviceController.ServiceName + " ... ");
                LogHelper.WriteWarning("This might take a couple of minutes. Please wait.");
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
            }
            else
            {
                LogHelper.WriteWarning("Service " + serviceController.ServiceName + " already stopped.");
            }
        }
    }
}
