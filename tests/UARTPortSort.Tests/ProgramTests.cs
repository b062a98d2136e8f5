/*
 * Runs the program as a separate mono process against a registry rooted under the temp directory,
 * then reads that registry back to check what it wrote. The static constructor sets the registry
 * path before any registry call, and each test's constructor wipes it. AddDevice seeds device
 * keys, Run captures the program's standard output, and AssertDevice checks each key's
 * FriendlyName and PortName afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UARTPortSort.Tests
{
    // Each test lays devices into a scratch Mono registry, runs UARTPortSort.exe under mono on it,
    // and reads the registry afterwards.
    public class ProgramTests
    {
        /// <summary>
        /// Shared by every test; xUnit runs tests within one class one at a time, so wiping it per
        /// test is enough.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "uartportsort-tests");
        const string A = @"FTDIBUS\VID_0403+PID_6015+A\0000";
        const string B = @"FTDIBUS\VID_0403+PID_6015+B\0000";
        const string C = @"FTDIBUS\VID_0403+PID_6011+C\0000";
        const string Other = @"USB\VID_067B&PID_2303\0000";
        /// <summary>
        /// Each set gets its own separate copy of each device, so the tests can check writes under
        /// both.
        /// </summary>
        static readonly string[] ControlSets = { "ControlSet001", "CurrentControlSet" };

        static ProgramTests()
        {
            // Mono reads MONO_REGISTRY_PATH once, at the first registry call; the child process inherits it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root);
        }

        public ProgramTests()
        {
            // xUnit builds a new instance for every test, so each test starts from an empty
            // registry.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        // A null port leaves out the Device Parameters key.
        static void AddDevice(string id, string port, params string[] controlSets)
        {
            // With no sets given, the device is written under both default control sets.
            foreach (string controlSet in controlSets.Length == 0 ? ControlSets : controlSets)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\" + controlSet + @"\Enum\" + id))
                {
                    // "Old name" marks a device whose FriendlyName the program has not rewritten.
                    key.SetValue("FriendlyName", "Old name");
                    if (port != null)
                        using (RegistryKey parameters = key.CreateSubKey("Device Parameters"))
                            parameters.SetValue("PortName", port);
                }
        }

        static string Run()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UARTPortSort.exe");
            // Redirecting output requires UseShellExecute off, and the quotes keep a path
            // containing spaces as one argument.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // Reading to the end before waiting keeps a full output pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static void AssertDevice(string controlSet, string id, string port, string friendlyName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\" + controlSet + @"\Enum\" + id))
            using (RegistryKey parameters = key.OpenSubKey("Device Parameters"))
            {
                Assert.Equal(friendlyName, key.GetValue("FriendlyName"));
                // A missing Device Parameters key compares as a null port.
                Assert.Equal(port, parameters == null ? null : parameters.GetValue("PortName"));
            }
        }

        [Fact]
        public void SortsAdapterPortsUnderBothControlSets()
        {
            AddDevice(A, "COM10");
            AddDevice(B, "COM3");
            AddDevice(C, "COM9");
            AddDevice(Other, "COM1");

            string output = Run();

            Assert.EndsWith("Please restart the computer." + Environment.NewLine, output);
            // The expected pairs hold only if ports are ordered by number (COM3, COM9, COM10);
            // ordinal string order would put COM10 first.
            foreach (string controlSet in ControlSets)
            {
                // Query order is C, A, B by name; the program reverses it before pairing.
                AssertDevice(controlSet, B, "COM3", "USB Serial Port (COM3)");
                AssertDevice(controlSet, A, "COM9", "USB Serial Port (COM9)");
                AssertDevice(controlSet, C, "COM10", "USB Serial Port (COM10)");
                // Devices outside FTDIBUS keep their port and name.
                AssertDevice(controlSet, Other, "COM1", "Old name");
            }
        }

        [Fact]
        public void WritesNothingWithoutAnAdapter()
        {
            AddDevice(Other, "COM1");

            Assert.Equal("Not Find FTDI Device." + Environment.NewLine, Run());
            AssertDevice("CurrentControlSet", Other, "COM1", "Old name");
        }

        [Fact]
        public void StopsBeforeWritingWhenDeviceParametersIsMissing()
        {
            AddDevice(A, "COM10");
            AddDevice(B, null);

            // A is unchanged as well, so the program checks every adapter's key before writing
            // any.
            Assert.Equal("Instance path error." + Environment.NewLine, Run());
            AssertDevice("CurrentControlSet", A, "COM10", "Old name");
            AssertDevice("CurrentControlSet", B, null, "Old name");
        }

        [Fact]
        public void ReportsAMissingControlSetAndWritesTheOther()
        {
            // The program finds A and writes CurrentControlSet, but ControlSet001 has no key for
            // A, which yields both error lines.
            AddDevice(A, "COM10", "CurrentControlSet");

            string output = Run();

            Assert.Contains("Change USB Serial Port (COM10) name error.", output);
            Assert.Contains("Change COM10 error.", output);
            Assert.DoesNotContain("successfully", output);
            AssertDevice("CurrentControlSet", A, "COM10", "USB Serial Port (COM10)");
        }
    }
}
