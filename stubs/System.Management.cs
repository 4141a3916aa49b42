// Stand-in for the framework's System.Management (WMI), whose Mono build throws
// NotImplementedException. It serves only the class "Win32_NetworkAdapterConfiguration",
// from System.Net.NetworkInformation, with the properties "MacAddress" and "IPAddress".
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace System.Management
{
    public class ManagementClass
    {
        /// <summary>
        /// The path is ignored here, so any name yields adapter data; System.Management binds to
        /// the WMI class that the path names.
        /// </summary>
        public ManagementClass(String path)
        {
        }

        public IList<ManagementObject> GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                Byte[] hardwareAddress = adapter.GetPhysicalAddress().GetAddressBytes();
                List<String> macPairs = new List<String>();
                foreach (Byte value in hardwareAddress)
                    macPairs.Add(value.ToString("X2"));
                List<String> ipAddresses = new List<String>();
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                    ipAddresses.Add(unicast.Address.ToString());

                ManagementObject instance = new ManagementObject();
                instance.properties["MacAddress"] = Array.Exists(hardwareAddress, value => value != 0) ? String.Join(":", macPairs) : null;
                instance.properties["IPAddress"] = ipAddresses.Count > 0 ? ipAddresses.ToArray() : null;
                instances.Add(instance);
            }
            return instances;
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<String, Object> properties = new Dictionary<String, Object>();

        public Object this[String propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
