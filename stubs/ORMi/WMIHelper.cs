// Stand-in for the ORMi library and the WMI service, neither of which exists on this machine.
// It answers only the query UARTPortSort makes, WMI's Win32_PnPSignedDriver class, from the
// Plug and Play device tree in the registry: one instance for each key
// HKLM\SYSTEM\CurrentControlSet\Enum\<enumerator>\<device>\<instance>, with its DeviceID.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ORMi
{
    [AttributeUsage(AttributeTargets.Class)]
    public class WMIClassAttribute : Attribute
    {
        public WMIClassAttribute(string name)
        {
        }
    }

    public class WMIInstance
    {
    }

    public class WMIHelper
    {
        public WMIHelper(string scope)
        {
        }

        public IEnumerable<T> Query<T>() where T : WMIInstance, new()
        {
            var instances = new List<T>();
            using (RegistryKey enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum"))
            {
                foreach (string enumerator in SubKeyNames(enumKey))
                    using (RegistryKey enumeratorKey = enumKey.OpenSubKey(enumerator))
                        foreach (string device in SubKeyNames(enumeratorKey))
                            using (RegistryKey deviceKey = enumeratorKey.OpenSubKey(device))
                                foreach (string instance in SubKeyNames(deviceKey))
                                {
                                    // Windows reports device instance IDs in upper case; Mono keeps key names in lower case.
                                    var item = new T();
                                    typeof(T).GetProperty("DeviceID").SetValue(item, (enumerator + @"\" + device + @"\" + instance).ToUpperInvariant());
                                    instances.Add(item);
                                }
            }
            return instances;
        }

        // The registry lists subkeys in name order.
        static string[] SubKeyNames(RegistryKey key)
        {
            string[] names = key == null ? new string[0] : key.GetSubKeyNames();
            Array.Sort(names, StringComparer.OrdinalIgnoreCase);
            return names;
        }
    }
}
