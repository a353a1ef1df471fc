using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalDeviceApplication.Tests
{
    /// <summary>
    /// The device stand-in on loopback, with its files in a folder of its own, and the program's
    /// NetworkComm pointed at it the way the program sets it up.
    /// </summary>
    internal sealed class StandInSession : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "uda-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Device Device;
        public readonly NetworkComm Comm;
        public readonly List<string> Packets = new List<string>();
        public readonly List<long[]> Progress = new List<long[]>();

        public StandInSession()
        {
            Device = StartDevice(Folder);
            Comm = new NetworkComm();
            Comm.LocalNetworkIPAddress = NextLocalAddress();
            Comm.OnDataRecived += data => { lock (Packets) { Packets.Add(data); } };
            Comm.OnUpdateProgress += (position, total, speed) => { lock (Progress) { Progress.Add(new[] { position, total }); } };
        }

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

        public async Task<JObject> WaitForPacket(PacketTypes type, Func<JObject, bool> match = null)
        {
            for (int tries = 0; tries < 250; tries++)
            {
                lock (Packets)
                {
                    JObject found = Packets.Select(JObject.Parse).FirstOrDefault(p => (int)p["P_TYPE"] == (int)type && (match == null || match(p)));
                    if (found != null)
                    {
                        return found;
                    }
                }
                await Task.Delay(20);
            }
            throw new TimeoutException("No packet of type " + type);
        }

        public static async Task WaitUntil(Func<bool> condition)
        {
            for (int tries = 0; tries < 250 && !condition(); tries++)
            {
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Connects, takes the key as the view model does, and logs in; returns the AUTH status.
        /// </summary>
        public async Task<int> Login(string user, string password)
        {
            Comm.TCP_IPaddress = Device.Settings.Reply.IPaddress;
            Comm.TCP_Port = Device.Settings.Reply.Port;
            await Comm.StartTCPClient();
            JObject key = await WaitForPacket(PacketTypes.KEY);
            Comm.EncryptionKey = Encoding.Default.GetBytes((string)key["P_DATA"]["Key"]);
            await Comm.TryLogin(user, password);
            return (int)(await WaitForPacket(PacketTypes.AUTH))["P_DATA"]["Status"];
        }

        public void Dispose()
        {
            Device.Dispose();
            if (Comm.TCP_Port != 0)
            {
                Comm.CloseTCPConnection();
            }
            Comm.CancelMulticastUdpClient().Wait();
            Directory.Delete(Folder, true);
        }
    }
}
