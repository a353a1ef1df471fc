// Stand-in for a network device, which is not rebuilt. It lets the program's own code run on this
// machine, on loopback only: it answers the discovery packet with the reply in its settings, gives
// its key on each TCP connection, checks the login against the accounts it accepts, sends its
// configuration and status as its settings hold them, applies a configuration update and sends the
// configuration back, acknowledges commands (and applies a user/password change to the account
// logged in), and for a file transfer connects to the port the program opened and
// sends or receives the file with its size and checksum. Files it sends come from its files folder
// (snapshots.zip, logs.zip, request.csr); a file it receives whole is written there as
// received-<command>.bin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UniversalDeviceApplication.Models;

namespace DeviceStandIn
{
    public class DeviceSettings
    {
        public string DiscoveryAddress { get; set; } = "127.0.0.2";
        public int DiscoveryPort { get; set; } = 64010;
        /// <summary>
        /// The discovery reply; its IPaddress and Port are where the device takes TCP connections.
        /// </summary>
        public JObject Reply { get; set; }
        /// <summary>
        /// The accounts the device accepts, each user with its password.
        /// </summary>
        public Dictionary<string, string> Accounts { get; set; }
        public string Key { get; set; }
        public JObject Configuration { get; set; }
        public JObject Status { get; set; }
        public string FilesFolder { get; set; } = "files";
    }

    public class Device : IDisposable
    {
        private UdpClient udp;
        private TcpListener listener;
        private volatile bool stopped;
        private int packetId;

        public Device(DeviceSettings settings)
        {
            Settings = settings;
        }

        public DeviceSettings Settings { get; }

        /// <summary>
        /// Every command received, in order.
        /// </summary>
        public List<CommandData> Commands { get; } = new List<CommandData>();

        public void Start()
        {
            Directory.CreateDirectory(Settings.FilesFolder);
            udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Settings.DiscoveryAddress), Settings.DiscoveryPort));
            listener = new TcpListener(IPAddress.Parse((string)Settings.Reply["IPaddress"]), (int)Settings.Reply["Port"]);
            listener.Start();
            Task.Run(AnswerDiscovery);
            Task.Run(AcceptSessions);
        }

        public void Dispose()
        {
            stopped = true;
            udp?.Close();
            listener?.Stop();
        }

        private async Task AnswerDiscovery()
        {
            while (!stopped)
            {
                UdpReceiveResult datagram;
                try { datagram = await udp.ReceiveAsync(); } catch (Exception) { return; }

                foreach (JObject packet in Unframe(new List<byte>(datagram.Buffer)))
                {
                    if ((int)packet["P_TYPE"] == (short)PacketTypes.DISCOVERY)
                    {
                        byte[] reply = Frame(PacketTypes.DISC_RPLY, NextId(), Settings.Reply);
                        await udp.SendAsync(reply, reply.Length, datagram.RemoteEndPoint);
                    }
                }
            }
        }

        private async Task AcceptSessions()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                Task session = Task.Run(() => RunSession(client));
            }
        }

        private async Task RunSession(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    Send(stream, PacketTypes.KEY, new KeyData { Key = Encoding.ASCII.GetString(Encode(Encoding.ASCII.GetBytes(Settings.Key))) });

                    string user = null;
                    List<byte> received = new List<byte>();
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        received.AddRange(buffer.Take(read));
                        foreach (JObject packet in Unframe(received))
                        {
                            Answer(stream, packet, ref user);
                        }
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Answers one packet of a session; user is the account that session logged in with.
        /// </summary>
        private void Answer(NetworkStream stream, JObject packet, ref string user)
        {
            int type = (int)packet["P_TYPE"];
            if (type == (short)PacketTypes.CONFIGURATION)
            {
                foreach (JToken setting in packet["P_DATA"].SelectTokens("$..Settings[*]"))
                {
                    foreach (JToken own in Settings.Configuration.SelectTokens("$..Settings[*]").Where(s => (string)s["Ident"] == (string)setting["Ident"]))
                    {
                        own["Value"] = setting["Value"];
                    }
                }
                Acknowledge(stream, packet);
                Send(stream, PacketTypes.CONFIGURATION, Settings.Configuration);
                return;
            }
            if (type != (short)PacketTypes.COMMAND)
            {
                return;
            }

            CommandData command = packet["P_DATA"].ToObject<CommandData>();
            CommandDataSettings data = command.CMD_DATA ?? new CommandDataSettings();
            lock (Commands)
            {
                Commands.Add(command);
            }
            switch ((CommandsCodes)command.CMD)
            {
                case CommandsCodes.CMD_LOGIN:
                    bool accepted = data.UN != null && Settings.Accounts.TryGetValue(data.UN, out string password) && DecryptPassword(data.PW) == password;
                    Send(stream, PacketTypes.AUTH, new AuthData { Status = accepted ? 1 : 0 });
                    if (accepted)
                    {
                        user = data.UN;
                        Send(stream, PacketTypes.CONFIGURATION, Settings.Configuration);
                        Send(stream, PacketTypes.STATUS, Settings.Status);
                    }
                    return;
                case CommandsCodes.CMD_SET_USERPASS:
                    if (user != null)
                        Settings.Accounts.Remove(user);
                    Settings.Accounts[data.UN] = DecryptPassword(data.PW);
                    user = data.UN;
                    break;
                case CommandsCodes.CMD_FIRMWARE_UPDATE_REQUEST:
                    Send(stream, PacketTypes.COMMAND, new CommandData { CMD = command.CMD, CMD_DATA = new CommandDataSettings { Filename = data.Filename + ".LDR" } });
                    return;
                case CommandsCodes.CMD_SNAPSHOT_DOWNLOAD:
                case CommandsCodes.CMD_DUMP_LOGS:
                case CommandsCodes.CMD_CREATE_CSR:
                    AnswerDownload(stream, command.CMD, data);
                    return;
            }
            if (data.Port != 0)
            {
                Task.Run(() => ReceiveFile(command.CMD, data));
            }
            Acknowledge(stream, packet);
        }

        /// <summary>
        /// Without a port the device tells the size and checksum of the file it has (or, for a CSR
        /// check, whether it has one); with a port it connects there and sends the file.
        /// </summary>
        private void AnswerDownload(NetworkStream stream, int cmd, CommandDataSettings data)
        {
            string path = Path.Combine(Settings.FilesFolder, cmd == (ushort)CommandsCodes.CMD_SNAPSHOT_DOWNLOAD ? "snapshots.zip" : cmd == (ushort)CommandsCodes.CMD_DUMP_LOGS ? "logs.zip" : "request.csr");
            if (data.Port != 0)
            {
                Task.Run(() => SendFile(path, data));
                return;
            }
            CommandDataSettings reply = new CommandDataSettings();
            if (cmd == (ushort)CommandsCodes.CMD_CREATE_CSR && data.CheckFileExists)
            {
                reply.CheckFileExists = File.Exists(path);
            }
            else
            {
                // "-" in every field asks for the request already on the device
                if (cmd == (ushort)CommandsCodes.CMD_CREATE_CSR && data.CompanyName != "-")
                {
                    File.WriteAllText(path, string.Join("\n", "O=" + data.CompanyName, "OU=" + data.CompanyDivision, "C=" + data.Country, "ST=" + data.State,
                        "L=" + data.Locality, "DNS=" + data.DomainName1, "DNS=" + data.DomainName2, "DNS=" + data.DomainName3, "DNS=" + data.DomainName4, "IP=" + data.CertIPaddress));
                }
                byte[] file = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
                reply.Size = file.Length;
                reply.CSUM = file.Sum(b => (long)b);
            }
            Send(stream, PacketTypes.COMMAND, new CommandData { CMD = cmd, CMD_DATA = reply });
        }

        private static async Task SendFile(string path, CommandDataSettings data)
        {
            using (TcpClient client = new TcpClient())
            {
                await client.ConnectAsync(data.IPaddress, data.Port);
                byte[] file = File.ReadAllBytes(path);
                await client.GetStream().WriteAsync(file, 0, file.Length);
            }
        }

        private async Task ReceiveFile(int cmd, CommandDataSettings data)
        {
            using (TcpClient client = new TcpClient())
            {
                await client.ConnectAsync(data.IPaddress, data.Port);
                MemoryStream file = new MemoryStream();
                await client.GetStream().CopyToAsync(file);
                byte[] bytes = file.ToArray();
                if (bytes.Length == data.Size && bytes.Sum(b => (long)b) == data.CSUM)
                {
                    // Written under another name and moved, so that it appears only whole.
                    string received = Path.Combine(Settings.FilesFolder, "received-" + cmd + ".bin");
                    File.WriteAllBytes(received + ".part", bytes);
                    File.Delete(received);
                    File.Move(received + ".part", received);
                }
            }
        }

        private void Acknowledge(NetworkStream stream, JObject packet)
        {
            byte[] ack = Frame(new JObject { ["P_TYPE"] = (int)PacketTypes.CMD_ACK, ["PID"] = packet["PID"] });
            stream.Write(ack, 0, ack.Length);
        }

        private void Send(NetworkStream stream, PacketTypes type, object data)
        {
            byte[] packet = Frame(type, NextId(), data);
            stream.Write(packet, 0, packet.Length);
        }

        private int NextId()
        {
            return Interlocked.Increment(ref packetId);
        }

        private static byte[] Frame(PacketTypes type, int id, object data)
        {
            return Frame(new JObject { ["P_TYPE"] = (int)type, ["PID"] = id, ["P_DATA"] = JToken.FromObject(data) });
        }

        /// <summary>
        /// A packet is 0x02, its length in ASCII digits, 0x00 and the JSON. The program's
        /// obfuscation key is all zeros, so the JSON goes as it is.
        /// </summary>
        private static byte[] Frame(JObject packet)
        {
            byte[] json = Encoding.Default.GetBytes(packet.ToString(Formatting.None));
            byte[] length = Encoding.ASCII.GetBytes(json.Length.ToString());
            return new byte[] { 0x02 }.Concat(length).Concat(new byte[] { 0x00 }).Concat(json).ToArray();
        }

        /// <summary>
        /// Takes every whole packet off the front of the bytes received so far.
        /// </summary>
        private static List<JObject> Unframe(List<byte> received)
        {
            List<JObject> packets = new List<JObject>();
            int end;
            while (received.Count > 0 && (end = received.IndexOf(0)) > 0)
            {
                int length = int.Parse(Encoding.ASCII.GetString(received.GetRange(1, end - 1).ToArray()));
                if (received.Count < end + 1 + length)
                {
                    break;
                }
                packets.Add(JObject.Parse(Encoding.Default.GetString(received.GetRange(end + 1, length).ToArray())));
                received.RemoveRange(0, end + 1 + length);
            }
            return packets;
        }

        /// <summary>
        /// The password comes XORed with the key and written two characters a byte, the way
        /// the program's login encodes it.
        /// </summary>
        private string DecryptPassword(string encoded)
        {
            byte[] key = Encoding.ASCII.GetBytes(Settings.Key);
            byte[] pairs = Encoding.ASCII.GetBytes(encoded ?? "");
            byte[] password = new byte[pairs.Length / 2];
            for (int i = 0; i < password.Length; i++)
            {
                int high = (pairs[i * 2] - 51 - i % 6) / 2;
                int low = (pairs[i * 2 + 1] - 48 - i % 8) / 2;
                password[i] = (byte)((high * 16 + low) ^ key[i % key.Length]);
            }
            return Encoding.ASCII.GetString(password);
        }

        private static byte[] Encode(byte[] bytes)
        {
            byte[] pairs = new byte[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                pairs[i * 2] = (byte)(bytes[i] / 16 * 2 + i % 6 + 51);
                pairs[i * 2 + 1] = (byte)(bytes[i] % 16 * 2 + i % 8 + 48);
            }
            return pairs;
        }
    }
}
