// Starts the device stand-in (see DeviceStandIn.cs) with the settings file named on the command
// line, or device.json beside it, and runs until Enter is pressed.
using System;
using System.IO;
using Newtonsoft.Json;

namespace DeviceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.json");
            DeviceSettings settings = JsonConvert.DeserializeObject<DeviceSettings>(File.ReadAllText(path));
            using (Device device = new Device(settings))
            {
                device.Start();
                Console.WriteLine("Device stand-in \"" + settings.Reply["Name"] + "\": discovery on " + settings.DiscoveryAddress + ":" + settings.DiscoveryPort +
                    ", sessions on " + settings.Reply["IPaddress"] + ":" + settings.Reply["Port"] + ". Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
