/*
 * Pairs one MainWindowViewModel with one Device for a test. The constructor makes a temp folder,
 * starts the device with its files there, and gives the view model a fresh loopback address. It
 * also subscribes to each view model event, recording the arguments in public lists. Handlers add
 * through Add under each list's lock, and the session's own readers lock the same list. WaitFor
 * turns events into awaitable results, and Login chains discovery, connection, key receipt and
 * login in the window's order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceStandIn;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    /// <summary>
    /// The view model with every event the window listens to recorded, and the device stand-in
    /// on loopback. The window adds each configuration it is given to currentConfigData.
    /// </summary>
    internal sealed class ViewModelSession : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder under the temp path for each session, so sessions never share
        /// files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "uda-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Device Device;
        public readonly MainWindowViewModel ViewModel = new MainWindowViewModel();
        public readonly List<int> LoginResults = new List<int>();
        public readonly List<ConfigData> Configs = new List<ConfigData>();
        public readonly List<StatusData> Statuses = new List<StatusData>();
        public readonly List<MessageData> Messages = new List<MessageData>();
        public readonly List<DiscoveryReplyData> Replies = new List<DiscoveryReplyData>();
        public readonly List<string> MessageBoxes = new List<string>();
        /// <summary>
        /// Each progress event is kept as { position, total }; the speed argument is dropped.
        /// </summary>
        public readonly List<long[]> Progress = new List<long[]>();
        public readonly List<bool[]> CardStatus = new List<bool[]>();

        public ViewModelSession()
        {
            // The program finds its data files at BaseDirectory + name; under the test runner the
            // base folder has no closing separator, so the files are put where that points.
            string baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            // With a trailing separator the list is empty and nothing is copied.
            foreach (string dataFile in baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? new string[0] : new[] { "tzones.json", "NFC_AccessControl_DataTemplate.json" })
            {
                // The target is the plain concatenation, so a base folder ending in bin gives a
                // file named bintzones.json beside it. That is where the program looks. Overwrite
                // is on so that a rerun does not fail.
                File.Copy(Path.Combine(baseFolder, dataFile), baseFolder + dataFile, true);
            }
            Directory.CreateDirectory(Folder);
            Device = StandInSession.StartDevice(Folder);
            // Each session takes a new loopback address from NextLocalAddress.
            ViewModel.SelectedNetworkIPAddress = StandInSession.NextLocalAddress();
            ViewModel.OnLoginResults += status => Add(LoginResults, status);
            // Replaces the contents of currentConfigData with the one configuration received, so
            // it only ever holds the newest.
            ViewModel.OnUpdatedConfig += config => { Add(Configs, config); ViewModel.currentConfigData.Clear(); ViewModel.currentConfigData.Add(config); };
            ViewModel.OnUpdatedStatus += status => Add(Statuses, status);
            ViewModel.OnUpdatedMessage += message => Add(Messages, message);
            ViewModel.OnReceiveDiscoveryReply += reply => Add(Replies, reply);
            ViewModel.OnDisplayMessageBox += (content, title) => Add(MessageBoxes, title + ": " + content);
            ViewModel.OnUpdateProgress += (position, total, speed) => Add(Progress, new[] { position, total });
            ViewModel.OnNfcCardStatusChange += (processing, finished, message) => Add(CardStatus, new[] { processing, finished });
            // Events the tests do not inspect get empty handlers.
            ViewModel.OnCustomDebugger += (message, level) => { };
            ViewModel.OnSiteLayoutChanged += () => { };
            ViewModel.OnUDPConnectionStatusChange += (connected, message) => { };
        }

        private static void Add<T>(List<T> list, T item)
        {
            lock (list)
            {
                list.Add(item);
            }
        }

        public static async Task<T> WaitFor<T>(Func<T> value) where T : class
        {
            // 250 tries 20 ms apart give about five seconds before TimeoutException.
            for (int tries = 0; tries < 250; tries++)
            {
                T found = value();
                if (found != null)
                {
                    return found;
                }
                await Task.Delay(20);
            }
            throw new TimeoutException();
        }

        public Task<CommandData> WaitForCommand(CommandsCodes code)
        {
            // Returns the most recent command with that code, read under the lock on
            // Device.Commands.
            return WaitFor(() => { lock (Device.Commands) { return Device.Commands.LastOrDefault(c => c.CMD == (int)code); } });
        }

        /// <summary>
        /// Discovers the device, opens its connection and logs in, as the window does; returns
        /// the login result.
        /// </summary>
        public async Task<int> Login(string user = "admin", string password = "admin")
        {
            await ViewModel.DiscoverDevices();
            DiscoveryReplyData reply = await WaitFor(() => { lock (Replies) { return Replies.FirstOrDefault(); } });
            // The selected site object is built, with ID 1, from the first discovery reply.
            ViewModel.SelectedDeviceSiteObj = new SiteObject { SiteObjectID = 1, Name = reply.Name, IPaddress = reply.IPaddress, Port = reply.Port, DeviceType = reply.DeviceType, MAC = reply.MAC };
            // Reset before connecting so the wait below only ends on a key from this connection.
            ViewModel.IsKeyReceived = false;
            Assert.True(await ViewModel.OpenTCPConnection(ViewModel.SelectedDeviceSiteObj));
            await WaitFor(() => ViewModel.IsKeyReceived ? "" : null);
            await ViewModel.DeviceLogin(user, password);
            // Results are ints, which WaitFor cannot return as null. The first one is polled as a
            // string and parsed back.
            return int.Parse(await WaitFor(() => { lock (LoginResults) { return LoginResults.Select(r => r.ToString()).FirstOrDefault(); } }));
        }

        public async Task<ConfigData> LoginAndGetConfiguration()
        {
            Assert.Equal(1, await Login());
            return await WaitFor(() => { lock (Configs) { return Configs.FirstOrDefault(); } });
        }

        public void Dispose()
        {
            Device.Dispose();
            // Only closes when a port has been set on NetworkComm.
            if (ViewModel.NetworkCommObj != null && ViewModel.NetworkCommObj.TCP_Port != 0)
            {
                ViewModel.NetworkCommObj.CloseTCPConnection();
            }
            // Blocks until the view model's network work is cancelled, before the folder holding
            // the device files is removed.
            ViewModel.CancelNetworkComm().Wait();
            Directory.Delete(Folder, true);
        }
    }
}
