// Stand-in for WMI (System.Management), which Mono does not have: answers Win32_Service queries by
// DisplayName from the services that the ServiceController stand-in keeps in the registry.
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            // SELECT * FROM Win32_Service WHERE DisplayName = '<display name>'
            var displayName = queryString.Split('\'')[1];
            return ServiceController.GetServices()
                .Where(s => s.ServiceName == displayName)
                .Select(s => new ManagementObject(s.ImagePath))
                .ToList();
        }
    }

    public class ManagementObject
    {
        private readonly string pathName;

        internal ManagementObject(string pathName)
        {
            this.pathName = pathName;
        }

        public object this[string propertyName] => propertyName == "PathName" ? pathName : null;
    }
}
