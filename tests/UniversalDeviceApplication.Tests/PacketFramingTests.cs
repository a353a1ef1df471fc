/*
 * Feeds framed packets to NetworkComm over a real loopback socket and records every string its
 * OnDataRecived event hands on. A frame is one 0x02 byte, the JSON length in ASCII digits, one
 * 0x00 byte, then the JSON itself. Receive writes the given byte chunks 300 ms apart on the
 * accepted connection. Each test checks that, however the chunks cut the frames, the event yields
 * both JSON texts whole and in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UniversalDeviceApplication.ViewModels;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    /// <summary>
    /// How NetworkComm cuts the TCP stream into packets, fed by a plain socket in chunks.
    /// </summary>
    public class PacketFramingTests
    {
        private const string Config = "{\"P_TYPE\":4,\"PID\":1,\"P_DATA\":{\"Title\":\"Network\",\"Settings\":[{\"Ident\":\"ip\",\"Value\":\"10.0.0.5\"}]}}";
        private const string Status = "{\"P_TYPE\":5,\"PID\":2,\"P_DATA\":{\"Title\":\"System\"}}";

        private static byte[] Frame(string json)
        {
            // For example, the 48-character Status text gives the header bytes 0x02, '4', '8',
            // 0x00, followed by its 48 ASCII bytes.
            return new byte[] { 0x02 }.Concat(Encoding.ASCII.GetBytes(json.Length.ToString())).Concat(new byte[] { 0x00 }).Concat(Encoding.ASCII.GetBytes(json)).ToArray();
        }

        private static async Task<List<string>> Receive(params byte[][] reads)
        {
            TcpListener device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            NetworkComm comm = new NetworkComm { TCP_IPaddress = "127.0.0.1", TCP_Port = ((IPEndPoint)device.LocalEndpoint).Port };
            List<string> packets = new List<string>();
            // The list is locked because the event may fire on another thread while the test later
            // reads the list.
            comm.OnDataRecived += data => { lock (packets) { packets.Add(data); } };

            await comm.StartTCPClient();
            // The using block closes the device side of the connection after the last write,
            // before the client side is closed and the listener stopped.
            using (TcpClient connection = await device.AcceptTcpClientAsync())
            {
                foreach (byte[] read in reads)
                {
                    await connection.GetStream().WriteAsync(read, 0, read.Length);
                    await Task.Delay(300);
                }
            }
            comm.CloseTCPConnection();
            device.Stop();
            return packets;
        }

        [Fact]
        public async Task PacketSplitOverTwoReadsIsJoinedAndTheNextPacketKept()
        {
            byte[] config = Frame(Config);

            // Config is 96 characters long, so its header is 4 bytes. The first read carries that
            // header and the first 26 JSON characters. The second read carries the remaining 70
            // characters plus the whole Status frame.
            List<string> packets = await Receive(config.Take(30).ToArray(), config.Skip(30).Concat(Frame(Status)).ToArray());

            Assert.Equal(new[] { Config, Status }, packets);
        }

        [Fact]
        public async Task ReadEndingInsideTheNextHeaderKeepsThatPacket()
        {
            byte[] status = Frame(Status);

            // status.Take(2) is 0x02 and '4', so the first read stops inside the length digits of
            // the second frame. The rest of that header arrives with the next read.
            List<string> packets = await Receive(Frame(Config).Concat(status.Take(2)).ToArray(), status.Skip(2).ToArray());

            Assert.Equal(new[] { Config, Status }, packets);
        }

        [Fact]
        public async Task TwoPacketsInOneReadAreBothHandedOn()
        {
            List<string> packets = await Receive(Frame(Config).Concat(Frame(Status)).ToArray());

            Assert.Equal(new[] { Config, Status }, packets);
        }
    }
}
