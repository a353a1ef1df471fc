using System;
using System.IO;
using System.Threading;
using DeviceStandIn;
using Newtonsoft.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalDeviceApplication.Tests
{
    /// <summary>
    /// The device stand-in on loopback, started the way the tests' sessions use it.
    /// </summary>
    internal static class StandInSession
    {
        private static int lastAddress;

        /// <summary>
        /// A loopback address of its own for each session's network interface: a discovery
        /// socket joined to a loopback "group" cannot drop it, so it stays open after its session.
        /// </summary>
        public static string NextLocalAddress()
        {
            return "127.0.1." + Interlocked.Increment(ref lastAddress);
        }

        /// <summary>
        /// Starts the stand-in with its own settings file, its files under the given folder, and
        /// points the program's discovery setting at it.
        /// </summary>
        public static Device StartDevice(string folder)
        {
            DeviceSettings settings = JsonConvert.DeserializeObject<DeviceSettings>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.json")));
            settings.FilesFolder = Path.Combine(folder, "device");
            Device device = new Device(settings);
            device.Start();
            Properties.Settings.Default.myDiscoveryAddress = settings.DiscoveryAddress;
            return device;
        }
    }
}
