/*
 * Renumbers the COM ports of FTDI USB serial adapters so that the port numbers they already hold
 * are handed out again in ascending order. Main queries WMI for matching driver device IDs, reads
 * each device's PortName from the registry, sorts the port numbers and builds a matching
 * FriendlyName for each. It then writes both values back under ControlSet001 and
 * CurrentControlSet. The lists are paired by index, so the instance, port and name lists must keep
 * the same length and order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ORMi;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace UARTPortSort
{
    class Program
    {

        /// <summary>
        /// Shared WMI connection to the root\CimV2 namespace, used by the driver query below.
        /// </summary>
        public static WMIHelper _helper = new WMIHelper(@"root\CimV2");
        /// <summary>
        /// These lists are filled in sequence by Main, and entry i in each list refers to the same
        /// adapter as entry i in _instancePath.
        /// </summary>
        static List<string> _currentPortNumber = new List<string>();
        static List<string> _setablePortNumber = new List<string>();
        static List<string> _instancePath = new List<string>();
        static List<string> _friendlyName = new List<string>();

        static void Main(string[] args)
        {
            // Order matters because each step reads the list the previous one filled. The first
            // two steps end the process when no device or no PortName is found.
            GetInstancePath(ref _instancePath);
            GetCurrentPort(_instancePath, ref _currentPortNumber);
            SortSetablePort(_currentPortNumber, ref _setablePortNumber);
            CreateFriendlyName(_setablePortNumber, ref _friendlyName);
            ChangePortParameter(_instancePath, _friendlyName, _setablePortNumber);

            Console.WriteLine("Please restart the computer.");
        }
        static void GetCurrentPort(List<string> instancePath, ref List<string> currentPortList)
        {
            foreach (var i in instancePath)
            {
                string registryPath = "SYSTEM\\CurrentControlSet\\Enum\\" + i + "\\Device Parameters";
                RegistryKey subKey;
                subKey = Registry.LocalMachine.OpenSubKey(registryPath);
                if (subKey != null && subKey.GetValue("PortName") != null)
                {
                    currentPortList.Add(subKey.GetValue("PortName").ToString());
                    subKey.Close();

                }
                else
                {
                    Console.WriteLine("Instance path error.");
                    // The program exits at the first adapter whose key or PortName is missing, so no
                    // registry changes are made for any adapter.
                    Environment.Exit(0);
                }
            }

        }
        /// <summary>
        /// Sorts by number, not by text: PortNames COM10, COM3 and COM7 give 3, 7 and 10, so the
        /// result is COM3, COM7, COM10, where a string sort would put COM10 first.
        /// </summary>
        static void SortSetablePort(List<string> currentPortList, ref List<string> setablePortList)
        {
            List<int> portNumbers = new List<int>();
            foreach (var i in currentPortList)
            {
                // Splitting COM12 on COM yields an empty string and 12, so index 1 holds the
                // number. A name without COM, or one with a non-numeric tail, throws here.
                var splitList = Regex.Split(i, "COM");
                portNumbers.Add(Convert.ToInt32(splitList[1]));
            }
            portNumbers.Sort();
            foreach (var i in portNumbers)
            {
                setablePortList.Add("COM" + i);
            }
        }
        /// <summary>
        /// ORMi maps this type to the WMI class Win32_PnPSignedDriver, and only DeviceID is read
        /// from it.
        /// </summary>
        [WMIClass(@"Win32_PnPSignedDriver")]
        public class Win32PnPSignedDriver : WMIInstance
        {
            public string DeviceID { get; set; }
        }
        public static void GetWin32PnPSignedDriverInstancePath(ref List<string> instancePath)
        {
            // Keeps drivers whose DeviceID contains either FTDI bus identifier. Entries with a
            // null DeviceID are filtered out before Contains is called.
            foreach (var i in _helper.Query<Win32PnPSignedDriver>().Where(x => x.DeviceID != null && (x.DeviceID.Contains("FTDIBUS\\VID_0403+PID_6015") || x.DeviceID.Contains("FTDIBUS\\VID_0403+PID_6011"))))
            {
                instancePath.Add(i.DeviceID);
            }
        }
        static void GetInstancePath(ref List<string> instancePath)
        {
            GetWin32PnPSignedDriverInstancePath(ref instancePath);
            if (instancePath.Count() == 0)
            {
                Console.WriteLine("Not Find FTDI Device.");
                Environment.Exit(0);
            }
            // Reversing the WMI order decides the pairing: after sorting, the device that WMI
            // listed last receives the lowest port number.
            instancePath.Reverse();
        }
        static void CreateFriendlyName(List<string> setablePortList, ref List<string> friendlyName)
        {
            foreach (var i in setablePortList)
            {
                // For COM3 this gives USB Serial Port (COM3).
                friendlyName.Add("USB Serial Port (" + i + ")");
            }
        }
        static void ShowListString(string listName, List<string> listString)
        {
            Console.WriteLine(listName);
            foreach (var i in listString)
            {
                Console.WriteLine(i);
            }
            Console.WriteLine();
        }
        static void ChangePortParameter(List<string> instancePath, List<string> friendlyName, List<string> setablePortNumber)
        {
            // The three lists are aligned by index, so adapter i receives the i-th smallest port
            // and its matching name.
            for (int i = 0; i < instancePath.Count(); i++)
            {
                ChangePortFriendlyName(instancePath[i], friendlyName[i]);
                ChangePortNumber(instancePath[i], setablePortNumber[i]);
            }
        }
        static void ChangePortFriendlyName(string instancePath, string friendlyName)
        {
            List<string> registryPathList = new List<string>();
            // Both the ControlSet001 copy and the CurrentControlSet copy are written. OpenSubKey
            // with true requests write access and returns null when the key does not exist.
            registryPathList.Add("SYSTEM\\ControlSet001\\Enum\\" + instancePath);
            registryPathList.Add("SYSTEM\\CurrentControlSet\\Enum\\" + instancePath);
            bool written = true;
            foreach (var i in registryPathList)
            {
                RegistryKey subKey;
                subKey = Registry.LocalMachine.OpenSubKey(i, true);
                if (subKey != null)
                {
                    subKey.SetValue("FriendlyName", friendlyName);
                    subKey.Close();
                }
                else
                {
                    Console.WriteLine("Change {0} name error.", friendlyName);
                    written = false;
                }
            }
            // Success is reported only when both registry writes above succeeded.
            if (written)
                Console.WriteLine("Change {0} name successfully.", friendlyName);
        }

        static void ChangePortNumber(string instancePath, string setablePortNumber)
        {
            List<string> registryPathList = new List<string>();
            // These are the same two control sets as for the friendly name, but PortName lives in
            // the Device Parameters subkey, which is where GetCurrentPort reads it.
            registryPathList.Add("SYSTEM\\ControlSet001\\Enum\\" + instancePath + "\\Device Parameters");
            registryPathList.Add("SYSTEM\\CurrentControlSet\\Enum\\" + instancePath + "\\Device Parameters");
            bool written = true;
            foreach (var i in registryPathList)
            {
                RegistryKey subKey;
                subKey = Registry.LocalMachine.OpenSubKey(i, true);
                if (subKey != null)
                {
                    subKey.SetValue("PortName", setablePortNumber);
                    subKey.Close();
                }
                else
                {
                    Console.WriteLine("Change {0} error.", setablePortNumber);
                    written = false;
                }
            }
            if (written)
                Console.WriteLine("Change {0} successfully.", setablePortNumber);
        }
    }
}
