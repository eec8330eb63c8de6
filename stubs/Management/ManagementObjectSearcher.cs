// Stand-in for WMI (System.Management): answers "SELECT UserName FROM Win32_ComputerSystem", the one query
// PackageWatcher makes, with the user this process runs as ("DOMAIN\user"). Only the members that are called.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // A property name that was not filled gives KeyNotFoundException in this stub, unlike
            // System.Management, which throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Any other query throws NotSupportedException here, where System.Management would run
            // it against WMI.
            if (!queryString.Equals("SELECT UserName FROM Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Query not supported by the stand-in: " + queryString);
            var computerSystem = new Dictionary<string, object>
            {
                { "UserName", Environment.UserDomainName + "\\" + Environment.UserName }
            };
            return new ManagementObjectCollection(new List<ManagementBaseObject> { new ManagementBaseObject(computerSystem) });
        }
    }
}
