using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UniversalDeviceApplication.Models;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    public class NetworkCommTests : IDisposable
    {
        private readonly StandInSession session = new StandInSession();

        public void Dispose() => session.Dispose();

        [Fact]
        public async Task DiscoveryFindsTheDevice()
        {
            await session.Comm.DeviceDiscovery();

            JObject reply = await session.WaitForPacket(PacketTypes.DISC_RPLY);
            Assert.Equal("Stand-in Device", (string)reply["P_DATA"]["Name"]);
            Assert.Equal(5050, (int)reply["P_DATA"]["Port"]);
        }

        [Fact]
        public async Task LoginWithTheRightPasswordReceivesConfigurationAndStatus()
        {
            Assert.Equal(1, await session.Login("admin", "admin"));

            JObject config = await session.WaitForPacket(PacketTypes.CONFIGURATION);
            JObject status = await session.WaitForPacket(PacketTypes.STATUS);
            Assert.Equal("volume", (string)config.SelectToken("$..Settings[1].Ident"));
            Assert.Equal("System", (string)status.SelectToken("P_DATA.Sections[0].Title"));
        }

        [Fact]
        public async Task LoginWithAWrongPasswordIsRefused()
        {
            Assert.Equal(0, await session.Login("admin", "wrong"));

            await Task.Delay(200);
            Assert.DoesNotContain(session.Packets, p => p.Contains("\"P_TYPE\":4,"));
        }

        [Fact]
        public async Task ConfigurationChangeReachesTheDevice()
        {
            await session.Login("admin", "admin");
            ConfigPacket config = (await session.WaitForPacket(PacketTypes.CONFIGURATION)).ToObject<ConfigPacket>();
            config.P_DATA.Sections[0].Settings.Single(s => s.Ident == "volume").Value = "7";

            await session.Comm.UpdateConfig(config.P_DATA);

            await session.WaitForPacket(PacketTypes.CMD_ACK);
            Assert.Equal("7", session.Device.Settings.Configuration.Sections[0].Settings.Single(s => s.Ident == "volume").Value);
        }

        [Fact]
        public async Task UserAndPasswordChangeIsAcknowledgedAndApplied()
        {
            await session.Login("admin", "admin");

            await session.Comm.SetUsernamePassword("operator", "s3cret");

            await session.WaitForPacket(PacketTypes.CMD_ACK);
            Assert.Equal("operator", session.Device.Settings.User);
            Assert.Equal("s3cret", session.Device.Settings.Password);
        }

        [Fact]
        public async Task FirmwareFileArrivesWhole()
        {
            await session.Login("admin", "admin");
            byte[] firmware = new byte[1300000];
            new Random(1).NextBytes(firmware);
            Directory.CreateDirectory(session.Folder);
            string path = Path.Combine(session.Folder, "firmware.bin");
            File.WriteAllBytes(path, firmware);

            await session.Comm.StartUpdateFileServer(path, (ushort)CommandsCodes.FIRMWARE_UPDATE);

            string received = Path.Combine(session.Device.Settings.FilesFolder, "received-6.bin");
            await StandInSession.WaitUntil(() => File.Exists(received));
            Assert.Equal(firmware, File.ReadAllBytes(received));
            Assert.Equal(new long[] { 0, 0 }, session.Progress.Last());
            Assert.Contains(session.Progress, p => p[0] > 0 && p[0] < p[1]);
        }

        [Fact]
        public async Task SnapshotDownloadArrivesWholeWithTheAnnouncedSizeAndChecksum()
        {
            byte[] snapshots = new byte[700000];
            new Random(2).NextBytes(snapshots);
            File.WriteAllBytes(Path.Combine(session.Device.Settings.FilesFolder, "snapshots.zip"), snapshots);
            await session.Login("admin", "admin");

            await session.Comm.InitSnapshotDownloadSequence();
            JObject announced = await session.WaitForPacket(PacketTypes.COMMAND, p => (int)p["P_DATA"]["CMD"] == (int)CommandsCodes.CMD_SNAPSHOT_DOWNLOAD);
            session.Comm.DownloadFileSize = (int)announced["P_DATA"]["CMD_DATA"]["Size"];
            session.Comm.DownloadFileCSUM = (long)announced["P_DATA"]["CMD_DATA"]["CSUM"];
            await session.Comm.StartSnapShotDownload(session.Folder, "Lobby");

            Assert.Equal(snapshots.Length, session.Comm.DownloadFileSize);
            Assert.Equal(snapshots.Sum(b => (long)b), session.Comm.DownloadFileCSUM);
            Assert.Equal(snapshots, File.ReadAllBytes(Path.Combine(session.Folder, "Lobby_Snapshots.zip")));
            Assert.Equal(new long[] { 0, 0 }, session.Progress.Last());
        }
    }
}
