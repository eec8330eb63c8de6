/*
 * Holds the record of one hosted child service. Name, interface, class, package family, version
 * and run type are written by XmlSerializer into the saved list. The host, status, assembly and
 * instance are XmlIgnore, so they live only in memory and are default after loading.
 */
using System;
using System.ServiceModel;
using ModernAppService.Loopback;
using System.Xml.Serialization;
using System.Reflection;

namespace ModernAppService.Data
{
    public class ChildServiceInfo
    {
        public string ServiceName { get; set; }
        public string InterfaceName { get; set; }
        public string ClassName { get; set; }
        public string PackageFamilyName { get; set; }
        public int Version { get; set; }
        public ServiceRunType RunType { get; set; }
        [XmlIgnore]
        public ServiceHost Host { get; set; }
        [XmlIgnore]
        public ServiceStatus Status { get; set; }
        [XmlIgnore]
        public object ChildServiceInstance { get; set; }
        [XmlIgnore]
        public Assembly ChildServiceAssembly { get; set; }

        /// <summary>
        /// Needed by XmlSerializer to build records when reading the saved list.
        /// </summary>
        public ChildServiceInfo()
        {

        }

        public ChildServiceInfo(ServiceHost serviceHost, string serviceName, string interfaceName, string className, string packageFamilyName)
        {
            Host = serviceHost;
            ServiceName = serviceName;
            InterfaceName = interfaceName;
            ClassName = className;
            PackageFamilyName = packageFamilyName;
        }
    }
}
