using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UniversalDeviceApplication.Models;

namespace UniversalDeviceApplication.ViewModels {
    /// <summary>
    /// One IPv4 address of a local network adapter. Name is the adapter name, which is not unique
    /// across entries.
    /// </summary>
    public class NetworkDevice {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IPAddress { get; set; }
    }
}
