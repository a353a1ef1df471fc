/*
 * Exercises the site tree held in MainWindowViewModel.SiteLayout and the layout files on disk.
 * ViewModelSiteTests seeds the layout with one root folder of ID 1. It adds, sorts, renames,
 * removes, merges and prunes objects through the view model; Device builds a type 1 site object.
 * SiteLayoutFileTests points ActiveSiteLayout at a GUID-named layout folder under the common
 * application data folder. It writes or corrupts site-layout.json and its .BAK there and checks
 * what LoadSiteLayout and SaveSiteLayout make of them.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    /// <summary>
    /// The site tree and the site layouts, through the view model as the window drives them.
    /// </summary>
    public class ViewModelSiteTests : IDisposable
    {
        private readonly ViewModelSession session = new ViewModelSession();
        /// <summary>
        /// The root folder has ID 1; tests add to it either by that ID or by passing -1.
        /// </summary>
        private readonly SiteObject root = new SiteObject { SiteObjectID = 1, Name = "SITE", IsFolder = true };

        public ViewModelSiteTests()
        {
            session.ViewModel.SiteLayout.Add(root);
        }

        public void Dispose() => session.Dispose();

        private static SiteObject Device(int id, string name, string mac, string ip, int status = 0)
        {
            return new SiteObject { SiteObjectID = id, Name = name, MAC = mac, IPaddress = ip, DeviceType = 1, Status = status };
        }

        private static string[] Names(ObservableCollection<SiteObject> objects) => objects.Select(o => o.Name).ToArray();

        [Fact]
        public async Task ObjectsAreAddedInNameOrderAndSortedWithFoldersFirst()
        {
            // With parent -1 the object still lands in the root's list, as the first assertion
            // shows.
            await session.ViewModel.AddSiteObject(-1, session.ViewModel.SiteLayout, Device(10, "Lobby", "02:00:00:00:00:10", "10.0.0.10"));
            await session.ViewModel.AddSiteObject(-1, session.ViewModel.SiteLayout, new SiteObject { SiteObjectID = 11, Name = "Atrium", DeviceType = 6, IPaddress = "10.0.0.11" });
            // Parent 1 is the root. Parent 20 on the next line is this new folder, so Gate is
            // nested and not among the root's names.
            await session.ViewModel.AddSiteObject(1, session.ViewModel.SiteLayout, new SiteObject { SiteObjectID = 20, Name = "Wing B", IsFolder = true });
            await session.ViewModel.AddSiteObject(20, session.ViewModel.SiteLayout, Device(21, "Gate", "02:00:00:00:00:21", "10.0.0.21"));
            // Adding alone keeps name order, so the folder sits after Atrium and Lobby until the
            // sort.
            Assert.Equal(new[] { "Atrium", "Lobby", "Wing B" }, Names(root.SiteObjects));

            await session.ViewModel.SortSiteObjects(session.ViewModel.SiteLayout[0]);

            // After SortSiteObjects the folder comes first, then the devices in name order.
            Assert.Equal(new[] { "Wing B", "Atrium", "Lobby" }, Names(root.SiteObjects));
            Assert.Equal(1002, root.Status);
            Assert.Equal(1001, root.SiteObjects[0].Status);
            // DeviceCount over the root's list gives 2 for this tree.
            Assert.Equal(2, session.ViewModel.DeviceCount(root.SiteObjects));
            // Index 1 after the sort is Atrium, added with DeviceType 6, whose image resource ends
            // in SP2-Device.png.
            Assert.EndsWith("component/SP2-Device.png", root.SiteObjects[1].ImageSource);
        }

        [Fact]
        public async Task FolderIsRenamedAndANestedObjectRemoved()
        {
            SiteObject folder = new SiteObject { SiteObjectID = 20, Name = "Wing B", IsFolder = true };
            folder.SiteObjects.Add(Device(21, "Gate", "02:00:00:00:00:21", "10.0.0.21"));
            // Added straight to the collections, bypassing AddSiteObject, so that only rename and
            // remove are exercised.
            root.SiteObjects.Add(folder);

            await session.ViewModel.RenameFolder(20, session.ViewModel.SiteLayout, "Wing C");
            // ID 21 sits inside the folder, so removal must search below the root's own list.
            await session.ViewModel.RemoveSiteObject(21, session.ViewModel.SiteLayout);

            Assert.Equal("Wing C", folder.Name);
            Assert.Empty(folder.SiteObjects);
        }

        [Fact]
        public async Task DiscoveryReplyUpdatesTheSiteObjectWithTheSameMac()
        {
            SiteObject known = Device(10, "Old Name", "02:00:00:00:00:01", "10.0.0.99");
            // An hour-old LastContact, so that the refresh below is visible.
            known.LastContact = DateTime.Now.AddHours(-1);
            root.SiteObjects.Add(known);
            await session.ViewModel.DiscoverDevices();
            DiscoveryReplyData reply = await ViewModelSession.WaitFor(() => session.Replies.FirstOrDefault());

            // A new collection, so the search below fills it only with matches from this call.
            session.ViewModel.SiteObjectsFound = new ObservableCollection<SiteObject>();
            // Looks the object up by the reply's MAC, host name and address; the known device's
            // MAC matches the reply's.
            await session.ViewModel.FindSiteObject(-1, session.ViewModel.SiteLayout, reply.MAC, reply.Hostname, reply.IPaddress, false);
            // The update uses the found object's ID and takes name, address, port and contact time
            // from the reply.
            await session.ViewModel.UpdateDiscoveredSiteObject(session.ViewModel.SiteObjectsFound[0].SiteObjectID, session.ViewModel.SiteLayout, reply, null);

            Assert.Equal("Stand-in Device", known.Name);
            Assert.Equal("127.0.0.2", known.IPaddress);
            Assert.Equal(5050, known.Port);
            Assert.True(known.LastContact > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public async Task DuplicateMacAndBogusEntriesAreRemovedAndASharedIpIsWarned()
        {
            SiteObject first = Device(10, "Lobby", "02:00:00:00:00:10", "10.0.0.10");
            // The same MAC written with dashes is treated as a duplicate of first and removed.
            SiteObject sameMac = Device(11, "Lobby copy", "02-00-00-00-00-10", "10.0.0.11");
            SiteObject sameIp = Device(12, "Gate", "02:00:00:00:00:12", "10.0.0.10");
            // No name and no MAC: this entry is removed as well.
            SiteObject bogus = new SiteObject { SiteObjectID = 13, Name = "", IPaddress = "10.0.0.13" };
            foreach (SiteObject device in new[] { first, sameMac, sameIp, bogus })
            {
                root.SiteObjects.Add(device);
            }

            // ProcessDuplicateDevices marks entries and RemoveDesignatedDevices then removes the
            // marked ones, so the order of the two calls matters.
            await session.ViewModel.ProcessDuplicateDevices(session.ViewModel.SiteLayout);
            await session.ViewModel.RemoveDesignatedDevices();
            // Warnings are cleared, then set again on the devices sharing an address; first and
            // sameIp share one.
            await session.ViewModel.UnwarnDevicesWithDuplicateIPAddresses();
            await session.ViewModel.WarnDevicesWithDuplicateIPAddresses();

            Assert.Equal(new[] { "Lobby", "Gate" }, Names(root.SiteObjects));
            Assert.True(first.IPAddressWarning);
            Assert.True(sameIp.IPAddressWarning);
        }

        [Fact]
        public async Task DeviceSilentPastTheThresholdIsUnavailableAndRemoved()
        {
            SiteObject silent = Device(10, "Silent", "02:00:00:00:00:10", "10.0.0.10");
            // Last heard 31 seconds ago.
            silent.LastContact = DateTime.Now.AddSeconds(-31);
            SiteObject heard = Device(11, "Heard", "02:00:00:00:00:11", "10.0.0.11");
            root.SiteObjects.Add(silent);
            root.SiteObjects.Add(heard);

            await session.ViewModel.SortSiteObjects(root);
            await session.ViewModel.FindUnavailableDevices(session.ViewModel.SiteLayout);
            await session.ViewModel.RemoveDesignatedDevices();

            // The silent device is given status 999 and then removed with the other designated
            // devices.
            Assert.Equal(999, silent.Status);
            Assert.Equal(new[] { "Heard" }, Names(root.SiteObjects));
        }
    }

    /// <summary>
    /// Layout files, in the program's data folder: each test uses a layout folder of its own and
    /// removes it again.
    /// </summary>
    public class SiteLayoutFileTests : IDisposable
    {
        private readonly ViewModelSession session = new ViewModelSession();
        /// <summary>
        /// A GUID-based layout name, so each test's folder is its own.
        /// </summary>
        private readonly string layout = "uda-test-" + Guid.NewGuid().ToString("N");
        private readonly string folder;

        public SiteLayoutFileTests()
        {
            session.ViewModel.ActiveSiteLayout = layout;
            // The path under CommonApplicationData where the program keeps the named layout. It is
            // created ahead so the tests can write files into it.
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"GUDA\site-data\" + layout + "\\");
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The layout folder is deleted before the session is disposed.
            Directory.Delete(folder, true);
            session.Dispose();
        }

        private string LayoutFile => Path.Combine(folder, "site-layout.json");

        private const string Layout = "{\"SiteObjectID\":1,\"Name\":\"HQ\",\"IsFolder\":true,\"SiteObjects\":[{\"SiteObjectID\":2,\"Name\":\"Lobby\",\"DeviceType\":1},{\"SiteObjectID\":3,\"Name\":\"Wing\",\"IsFolder\":true}]}";

        [Fact]
        public async Task MissingLayoutStartsANewOneForTheUser()
        {
            await session.ViewModel.LoadSiteLayout();

            // With no file, a root named after the upper-cased user name plus 'S SITE LAYOUT is
            // created and saved at once.
            Assert.Equal(Environment.UserName.ToUpper() + "'S SITE LAYOUT", session.ViewModel.SiteLayout.Single().Name);
            Assert.Contains("'S SITE LAYOUT", File.ReadAllText(LayoutFile));
        }

        [Fact]
        public async Task LayoutIsLoadedWithFoldersFirst()
        {
            // Non-ASCII characters in the folder name must survive loading unchanged.
            File.WriteAllText(LayoutFile, Layout.Replace("Wing", "Flügel Süd"));

            await session.ViewModel.LoadSiteLayout();

            Assert.Equal("HQ", session.ViewModel.SiteLayout.Single().Name);
            Assert.Equal(new[] { "Flügel Süd", "Lobby" }, session.ViewModel.SiteLayout[0].SiteObjects.Select(o => o.Name));
        }

        [Fact]
        public async Task SaveAfterAFailedSaveStillBacksUpTheLayout()
        {
            // A first save runs before any file exists; then a layout file is written by hand.
            await session.ViewModel.SaveSiteLayout();
            File.WriteAllText(LayoutFile, Layout);

            await session.ViewModel.SaveSiteLayout();

            // The second save copies the file it replaces to .BAK, byte for byte.
            Assert.Equal(Layout, File.ReadAllText(LayoutFile + ".BAK"));
        }

        [Fact]
        public async Task LayoutThatIsNotValidJsonIsReplacedByItsBackup()
        {
            // Cut-off JSON in the main file, while the backup holds a whole layout.
            File.WriteAllText(LayoutFile, "{\"Name\":\"HQ\",");
            File.WriteAllText(LayoutFile + ".BAK", Layout);

            await session.ViewModel.LoadSiteLayout();

            Assert.Equal("HQ", session.ViewModel.SiteLayout.Single().Name);
            // Loading also writes the backup's content over the broken file.
            Assert.Equal(Layout, File.ReadAllText(LayoutFile));
        }
    }
}
