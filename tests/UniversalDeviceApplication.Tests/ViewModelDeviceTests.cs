/*
 * Drives the device jobs through MainWindowViewModel against the Device that ViewModelSession
 * starts on loopback. xUnit builds the class anew for each test and disposes it after, so every
 * test gets a fresh session. Most tests log in, call the view model method the window would call,
 * then poll with WaitFor until the effect shows. The effect is checked in Device.Commands,
 * Device.Settings, a received-N.bin file under FilesFolder, or the events the session records.
 * Downloads take two steps: an Initiate call, a wait for the device's transfer message, then the
 * matching Start call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UniversalDeviceApplication.Models;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    /// <summary>
    /// The device jobs through the view model, as the window drives them, against the stand-in.
    /// </summary>
    public class ViewModelDeviceTests : IDisposable
    {
        private readonly ViewModelSession session = new ViewModelSession();

        public void Dispose() => session.Dispose();

        [Fact]
        public async Task DiscoveryKeepsTheReplyNamedByTheDisplaySetting()
        {
            // Display setting 3 decides which reply fields fill DeviceNameLine1 and
            // DeviceNameLine2. The two assertions below pin the result for that setting.
            session.ViewModel.DeviceDisplayName = 3;

            await session.ViewModel.DiscoverDevices();

            DiscoveryReplyData reply = await ViewModelSession.WaitFor(() => session.ViewModel.DiscoveredDevices.FirstOrDefault());
            Assert.Equal("standin-01", reply.DeviceNameLine1);
            Assert.Equal("Stand-in Device", reply.DeviceNameLine2);
            // Same, not Equal: the object kept in DiscoveredDevices is the very instance the reply
            // event delivered, and only one reply arrived.
            Assert.Same(reply, session.Replies.Single());
        }

        [Fact]
        public async Task LoginConnectsAndDeliversConfigurationAndStatus()
        {
            ConfigData config = await session.LoginAndGetConfiguration();

            Assert.True(session.ViewModel.IsDeviceConnected);
            Assert.Equal("Stand-in Device", config.Title);
            // The status comes through its own event after login, so it is polled separately from
            // the configuration.
            StatusData status = await ViewModelSession.WaitFor(() => session.Statuses.FirstOrDefault());
            Assert.Equal("System", status.Sections[0].Title);
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            // A refused login reports 0 through OnLoginResults and leaves the connection flag
            // false.
            Assert.Equal(0, await session.Login("admin", "nope"));

            Assert.False(session.ViewModel.IsDeviceConnected);
        }

        [Fact]
        public async Task LogoutTellsTheDeviceAndClearsTheScreens()
        {
            await session.LoginAndGetConfiguration();

            await session.ViewModel.DeviceLogout();

            // The device records each command it receives. Waiting for CMD_LOGOUT proves the
            // logout went over the wire before the local state is checked.
            await session.WaitForCommand(CommandsCodes.CMD_LOGOUT);
            Assert.False(session.ViewModel.IsDeviceConnected);
            // The configuration list that the session's handler filled at login is empty again.
            Assert.Empty(session.ViewModel.currentConfigData);
        }

        [Fact]
        public async Task UserNameAndPasswordChangeReachesTheDevice()
        {
            await session.Login();

            await session.ViewModel.ChangeUsernamePassword("operator", "n3w");

            await session.WaitForCommand(CommandsCodes.CMD_SET_USERPASS);
            // The device applied the change to its own account table, keyed by the new user name.
            Assert.Equal("n3w", session.Device.Settings.Accounts["operator"]);
        }

        [Fact]
        public async Task ValidConfigurationChangeIsSentToTheDevice()
        {
            ConfigData config = await session.LoginAndGetConfiguration();
            // Edits the object held in currentConfigData, since the session's handler put this
            // same instance there.
            config.Sections[0].Settings.Single(s => s.Ident == "volume").Value = "8";

            // The counter is zeroed first so the assertion reflects this single validation pass
            // only.
            session.ViewModel.InvalidConfigurationFields = 0;
            await session.ViewModel.ValidateConfigurationData(session.ViewModel.currentConfigData);
            Assert.Equal(0, session.ViewModel.InvalidConfigurationFields);
            // UpdateDevice is not awaited, so the result is polled on the device below.
            session.ViewModel.UpdateDevice();

            // WaitFor needs a reference type, so the condition becomes "" when met and null
            // otherwise. The volume is read straight from the device's stored configuration JSON.
            await ViewModelSession.WaitFor(() => (string)session.Device.Settings.Configuration["Sections"][0]["Settings"].Single(s => (string)s["Ident"] == "volume")["Value"] == "8" ? "" : null);
            // By the time the update has landed, two login results of 1 have been recorded.
            Assert.Equal(new[] { 1, 1 }, session.LoginResults);
        }

        [Fact]
        public async Task InvalidSettingsAreCountedInEverySection()
        {
            ConfigData config = await session.LoginAndGetConfiguration();
            // Two settings in the first section are marked invalid by hand, so validation must
            // count each of them, giving 2.
            config.Sections[0].Settings[0].IsValidData = false;
            config.Sections[0].Settings[1].IsValidData = false;

            session.ViewModel.InvalidConfigurationFields = 0;
            await session.ViewModel.ValidateConfigurationData(session.ViewModel.currentConfigData);

            Assert.Equal(2, session.ViewModel.InvalidConfigurationFields);
        }

        [Fact]
        public async Task SavedConfigurationIsImportedAgain()
        {
            ConfigData config = await session.LoginAndGetConfiguration();
            config.Sections[0].Settings.Single(s => s.Ident == "volume").Value = "3";
            string path = Path.Combine(session.Folder, "saved.json");

            // The saved file begins with a DeviceType[n] header line before the JSON, as checked
            // below.
            await session.ViewModel.SaveConfigLocally(path, config, false);
            // Changed after saving so that the import must bring back 3 from the file rather than
            // keep the live value.
            config.Sections[0].Settings.Single(s => s.Ident == "volume").Value = "9";
            await session.ViewModel.ImportLocalConfig(true, path);

            Assert.StartsWith("DeviceType[1]", File.ReadAllText(path));
            Assert.Equal("3", session.ViewModel.currentConfigData[0].Sections[0].Settings.Single(s => s.Ident == "volume").Value);
            // The import is also delivered through OnUpdatedConfig, so the last recorded
            // configuration carries the file's value.
            Assert.Equal("3", session.Configs.Last().Sections[0].Settings.Single(s => s.Ident == "volume").Value);
        }

        [Fact]
        public async Task ImportRefusesAnotherDeviceTypeAndACorruptFile()
        {
            // The selected device is type 1, so a file headed DeviceType[2] does not match.
            session.ViewModel.SelectedDeviceSiteObj.DeviceType = 1;
            string otherType = Path.Combine(session.Folder, "other.json");
            string corrupt = Path.Combine(session.Folder, "corrupt.json");
            File.WriteAllText(otherType, "DeviceType[2]\n{\"Title\":\"X\"}\n");
            // The header matches, but the JSON stops after a key, so parsing fails.
            File.WriteAllText(corrupt, "DeviceType[1]\n{\"Title\":\n");

            await session.ViewModel.ImportLocalConfig(true, otherType);
            await session.ViewModel.ImportLocalConfig(true, corrupt);

            // Each refused file raises one message box, in call order: a warning for the type
            // mismatch, then a failure for the corrupt file.
            Assert.Equal(2, session.MessageBoxes.Count);
            Assert.StartsWith("Import Configuration Data Warning", session.MessageBoxes[0]);
            Assert.StartsWith("Import Configuration Data Failed", session.MessageBoxes[1]);
            // Neither import reached currentConfigData.
            Assert.Empty(session.ViewModel.currentConfigData);
        }

        [Fact]
        public async Task TimeZoneAndTimeAreSetFromTheRegionList()
        {
            // The region list is built from tzones.json, which ViewModelSession copies to where
            // the program looks for it.
            await session.ViewModel.BuildTimeZoneRegions();
            int region = session.ViewModel.FindRegionIndex("Europe");
            Regions europe = session.ViewModel.CustomTimeZoneObj.Region[region];
            Assert.True(session.ViewModel.FindZoneIndex("Paris", europe.Zone) >= 0);
            await session.Login();

            session.ViewModel.SelectedTimeZoneRegion = europe.Name;
            session.ViewModel.SelectedLocalTimeZone = "Paris";
            // One call sends both commands. The device records CMD_SET_TIMEZONE and CMD_SET_TIME,
            // which are awaited below.
            session.ViewModel.UpdateLocalTimeZoneTime();

            CommandData zone = await session.WaitForCommand(CommandsCodes.CMD_SET_TIMEZONE);
            CommandData time = await session.WaitForCommand(CommandsCodes.CMD_SET_TIME);
            Assert.Equal("Europe/Paris", zone.CMD_DATA.Region + "/" + zone.CMD_DATA.Zone);
            // The time is sent as Unix seconds and must fall within the last minute of UTC.
            Assert.InRange(DateTimeOffset.FromUnixTimeSeconds(time.CMD_DATA.Time).UtcDateTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        }

        [Theory]
        [InlineData("reboot", CommandsCodes.CMD_REBOOT)]
        [InlineData("enable", CommandsCodes.CMD_ENABLE_DISABLE)]
        [InlineData("pins", CommandsCodes.CMD_CLEAR_USERPINS)]
        [InlineData("calibrate", CommandsCodes.CMD_SPEAKERCALIBRATION_A)]
        [InlineData("factory", CommandsCodes.CMD_FACTORYRESET)]
        [InlineData("locate", CommandsCodes.CMD_SP2_LOCATE)]
        public async Task AdminCommandReachesTheDevice(string job, CommandsCodes code)
        {
            await session.Login();

            // Each job name picks the view model method the window calls for that command.
            switch (job)
            {
                case "reboot": await session.ViewModel.DeviceReset(); break;
                case "enable": await session.ViewModel.DeviceEnableDisable(); break;
                case "pins": await session.ViewModel.ClearUserPins(); break;
                // The calibration method takes the command code itself as its argument.
                case "calibrate": await session.ViewModel.SpeakerCalibration((int)code); break;
                case "factory": await session.ViewModel.FactoryReset(); break;
                case "locate": await session.ViewModel.LocateSp2Unit(); break;
            }

            Assert.NotNull(await session.WaitForCommand(code));
        }

        [Fact]
        public async Task FirmwareFileArrivesWhole()
        {
            await session.Login();
            // 900000 bytes from i * 7, cut to a byte, so a dropped, doubled or reordered chunk
            // changes the content.
            byte[] firmware = Enumerable.Range(0, 900000).Select(i => (byte)(i * 7)).ToArray();
            session.ViewModel.FirmwareFilePath = Path.Combine(session.Folder, "update.bin");
            File.WriteAllBytes(session.ViewModel.FirmwareFilePath, firmware);

            await session.ViewModel.UpdateFirmware();

            // The device stores each received upload as received-N.bin under its FilesFolder; the
            // firmware arrives as N = 6.
            string received = Path.Combine(session.Device.Settings.FilesFolder, "received-6.bin");
            await ViewModelSession.WaitFor(() => File.Exists(received) ? received : null);
            Assert.Equal(firmware, File.ReadAllBytes(received));
            // The last progress report is position 0 of total 0.
            Assert.Equal(new long[] { 0, 0 }, session.Progress.Last());
        }

        [Fact]
        public async Task FirmwareUpdateFromAnAddressNotOnThisMachineEndsAsInterrupted()
        {
            await session.Login();
            session.ViewModel.FirmwareFilePath = Path.Combine(session.Folder, "update.bin");
            File.WriteAllBytes(session.ViewModel.FirmwareFilePath, new byte[100]);
            // An address that no interface on this machine holds, set on the view model's
            // NetworkComm before the update starts.
            session.ViewModel.NetworkCommObj.LocalNetworkIPAddress = "2001:db8::1";

            Task update = session.ViewModel.UpdateFirmware();

            // The update must finish within five seconds rather than hang. WhenAny returns the
            // update task itself only if it completed first.
            Assert.Same(update, await Task.WhenAny(update, Task.Delay(5000)));
            // It ends by reporting -999 for both position and total.
            Assert.Equal(new long[] { -999, -999 }, session.Progress.Last());
        }

        [Fact]
        public async Task Sp2DeviceNamesTheFileForAMultiDeviceUpdate()
        {
            await session.Login();
            // Cleared so that the wait below sees the path the device names after the request.
            session.ViewModel.FirmwareFilePath = "";

            await session.ViewModel.Sp2FirmwareUpdateRequest("2.1.0");

            // The requested version comes back, with .LDR appended, as the file path.
            Assert.Equal("2.1.0.LDR", await ViewModelSession.WaitFor(() => session.ViewModel.FirmwareFilePath == "" ? null : session.ViewModel.FirmwareFilePath));
        }

        [Theory]
        [InlineData("sp2config", 9)]
        [InlineData("wav", 21)]
        [InlineData("certificate", 19)]
        [InlineData("images", 12)]
        public async Task UploadArrivesWhole(string job, int code)
        {
            await session.Login();
            string path = Path.Combine(session.Folder, job + ".bin");
            // 5000 bytes offset by the code, so each upload's content differs from the others.
            File.WriteAllBytes(path, Enumerable.Range(0, 5000).Select(i => (byte)(i + code)).ToArray());

            switch (job)
            {
                case "sp2config": session.ViewModel.SP2ConfigFilePath = path; await session.ViewModel.UpdateSP2ConfigStart(); break;
                case "wav": session.ViewModel.WavFilePath = path; await session.ViewModel.UploadWavFileStart(); break;
                case "certificate": session.ViewModel.SslCertFilePath = path; await session.ViewModel.UploadSslCertFileStart(); break;
                // The graphics job uploads two images, and both paths point at the same file. The
                // one stored as received-11.bin is checked here. The received-12.bin one is
                // checked by the shared check after the switch.
                case "images":
                    session.ViewModel.EntryStationLandscapeImagePath = path;
                    session.ViewModel.EntryStationPortraitImagePath = path;
                    await session.ViewModel.UpdateEntryStationGraphicsStart();
                    string left = Path.Combine(session.Device.Settings.FilesFolder, "received-11.bin");
                    Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(await ViewModelSession.WaitFor(() => File.Exists(left) ? left : null)));
                    break;
            }

            // The file name uses the InlineData code, so this one check serves all four jobs.
            string received = Path.Combine(session.Device.Settings.FilesFolder, "received-" + code + ".bin");
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(await ViewModelSession.WaitFor(() => File.Exists(received) ? received : null)));
        }

        /// <summary>
        /// The window starts the download when the device's "Beginning File Transfer" message
        /// arrives.
        /// </summary>
        private async Task<MessageData> WaitForTransferMessage()
        {
            // The list is locked because the message event adds to it while this poll reads it.
            // The last entry is the newest message.
            return await ViewModelSession.WaitFor(() => { lock (session.Messages) { return session.Messages.LastOrDefault(); } });
        }

        [Fact]
        public async Task SnapshotDownloadArrivesWhole()
        {
            // 300000 bytes of i % 251. The file is placed in the device's folder before login so
            // the device has snapshots to send.
            byte[] zip = Enumerable.Range(0, 300000).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(Path.Combine(session.Device.Settings.FilesFolder, "snapshots.zip"), zip);
            await session.Login();
            session.ViewModel.SnapshotDownloadPath = session.Folder;

            // Initiate asks the device for the file. The download itself starts only after the
            // transfer message arrives.
            await session.ViewModel.InitiateSnapshotDownload();
            Assert.Equal("Beginning File Transfer", (await WaitForTransferMessage()).Title);
            await session.ViewModel.SnapshotDownloadStart();

            // The download is saved in SnapshotDownloadPath under the device's title followed by
            // _Snapshots.zip.
            Assert.Equal(zip, File.ReadAllBytes(Path.Combine(session.Folder, "Stand-in Device_Snapshots.zip")));
            // DownloadFileCSUM is the plain sum of all received bytes, as a long.
            Assert.Equal(zip.Sum(b => (long)b), session.ViewModel.NetworkCommObj.DownloadFileCSUM);
        }

        [Fact]
        public async Task SnapshotDownloadIsCanceledWhenTheDeviceHasNoImages()
        {
            // No snapshots.zip is written here, so the device answers with a cancel message
            // instead of a transfer.
            await session.Login();
            session.ViewModel.SnapshotDownloadPath = session.Folder;

            await session.ViewModel.InitiateSnapshotDownload();

            MessageData message = await WaitForTransferMessage();
            Assert.Equal("Canceling File Transfer", message.Title);
            Assert.Equal("There are no images found on the device.", message.Detail);
        }

        [Fact]
        public async Task DiagnosticLogsDownloadArrivesWhole()
        {
            byte[] zip = Enumerable.Range(0, 40000).Select(i => (byte)(i % 13)).ToArray();
            // The logs archive goes into the device's folder before login, as with snapshots.
            File.WriteAllBytes(Path.Combine(session.Device.Settings.FilesFolder, "logs.zip"), zip);
            await session.Login();
            session.ViewModel.DiagnosticLogsDownloadPath = session.Folder;

            await session.ViewModel.InitiateDiagnosticLogsDownload();
            Assert.Equal("Beginning File Transfer", (await WaitForTransferMessage()).Title);
            await session.ViewModel.DiagnosticLogsDownloadStart();

            // UpdateFilePath holds where the download was written, so the saved file can be
            // compared byte for byte.
            Assert.Equal(zip, File.ReadAllBytes(session.ViewModel.NetworkCommObj.UpdateFilePath));
        }

        [Fact]
        public async Task CsrIsCreatedOnTheDeviceAndDownloaded()
        {
            await session.Login();
            await session.ViewModel.InitiateCheckForCsrFile();
            Assert.False(session.ViewModel.IsCsrFileOnDevice);
            session.ViewModel.CsrDownloadPath = session.Folder;

            // Subject fields for the request. The organization shows up as O=Acme in the
            // downloaded file.
            await session.ViewModel.InitiateCsrFileDownload("Acme", "Security", "US", "TX", "Austin", "door.example", "", "", "", "127.0.0.2");
            Assert.Equal("Beginning File Transfer", (await WaitForTransferMessage()).Title);
            await session.ViewModel.CsrFileDownloadStart();

            Assert.Contains("O=Acme", File.ReadAllText(session.ViewModel.NetworkCommObj.UpdateFilePath));
            await session.ViewModel.InitiateCheckForCsrFile();
            // Once the CSR has been created, the device reports it as present.
            Assert.True(session.ViewModel.IsCsrFileOnDevice);
        }
    }
}
