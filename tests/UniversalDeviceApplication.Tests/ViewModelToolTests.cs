/*
 * Tests drive MainWindowViewModel through a ViewModelSession to check three areas: multi-site
 * layout files and folders under the common application data folder, writing and reading an
 * access-control card through an attached NfcReader, and the version file written on a first run.
 * Tests that change real data files wrap their work in KeepingFile, so the file's earlier content
 * is restored afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NfcReaderStandIn;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    /// <summary>
    /// Multi-site layouts, the NFC card tool and the version check, through the view model.
    /// </summary>
    public class ViewModelToolTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// session, and Dispose releases it.
        /// </summary>
        private readonly ViewModelSession session = new ViewModelSession();
        private readonly string dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public void Dispose() => session.Dispose();

        /// <summary>
        /// Runs a job on a file of the program's data folder and puts the file back as it was.
        /// </summary>
        private static async Task KeepingFile(string path, Func<Task> job)
        {
            // Null records that the file did not exist. An existing empty file reads as "", so it
            // is written back empty rather than deleted.
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                await job();
            }
            finally
            {
                // This runs even when the job throws or an assertion fails, so a failing test
                // still leaves the data folder as it found it.
                if (saved == null)
                {
                    File.Delete(path);
                }
                else
                {
                    File.WriteAllText(path, saved);
                }
            }
        }

        [Fact]
        public async Task MultiSiteLayoutIsCreatedRenamedAndDeleted()
        {
            string siteData = Path.Combine(dataFolder, @"GUDA\site-data\");
            // The "N" format gives 32 hex digits with no dashes, so the name will not clash with
            // any existing layout.
            string name = "UDA TEST " + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(siteData);
            await KeepingFile(Path.Combine(siteData, "multi-site-layouts.json"), async () =>
            {
                // Resetting the list to an empty JSON array makes the renamed layout the only
                // expected entry.
                File.WriteAllText(Path.Combine(siteData, "multi-site-layouts.json"), "[]");
                await session.ViewModel.LoadMultiSiteLayouts();

                await session.ViewModel.CreateMultiSiteLayout(name);
                await session.ViewModel.RenameMultiSiteLayout(name, name + " B");
                // A fresh view model loads from disk, so this checks that the rename was saved and
                // not only held in memory.
                MainWindowViewModel reloaded = new MainWindowViewModel();
                await reloaded.LoadMultiSiteLayouts();

                Assert.Equal(new[] { name + " B" }, reloaded.multiSiteLayouts.Select(l => l.Name));
                Assert.True(Directory.Exists(Path.Combine(siteData, name + " B")));
                Assert.False(Directory.Exists(Path.Combine(siteData, name)));

                await session.ViewModel.DeleteMultiSiteLayout(name + " B");

                Assert.Empty(session.ViewModel.multiSiteLayouts);
                Assert.False(Directory.Exists(Path.Combine(siteData, name + " B")));
                Assert.Equal("[]", File.ReadAllText(Path.Combine(siteData, "multi-site-layouts.json")).Trim());
            });
        }

        [Fact]
        public async Task AccessControlTemplateIsWrittenToTheCardAndReadBack()
        {
            // Single throws unless exactly one reader is attached.
            NfcReader reader = NfcReader.Attached.Single();
            NfcCard card = new NfcCard();
            reader.Card = null;
            Assert.Equal(new[] { reader.Name }, session.ViewModel.FindNfcReaders());
            session.ViewModel.ConnectToNfcReader(reader.Name);
            Assert.True(session.ViewModel.IsNfcCardReaderConnected());
            await session.ViewModel.BuildNfcAccessControlTemplate();

            reader.Card = card;
            // WaitFor polls until the function returns non-null, which here means the newest
            // CardStatus entry has its second flag set.
            await ViewModelSession.WaitFor(() => session.CardStatus.LastOrDefault()?[1] == true ? "" : null);
            // The serialize-and-deserialize round trip gives a separate copy, so the edit below
            // does not touch NfcConfigData[0] itself.
            ConfigData accessControl = JsonConvert.DeserializeObject<ConfigData>(JsonConvert.SerializeObject(session.ViewModel.NfcConfigData[0]));
            accessControl.Sections[0].Settings[0].Value = "Identity Desk 3";
            await session.ViewModel.WriteNfcConfig(accessControl);
            // Clearing old statuses makes the next wait see a fresh read, not the one left over
            // from before the write.
            session.CardStatus.Clear();
            reader.Card = card;
            await ViewModelSession.WaitFor(() => session.CardStatus.LastOrDefault()?[1] == true ? "" : null);

            JArray written = JArray.Parse(session.ViewModel.GetJsonTextRead());
            // The card holds compact JSON with short keys (T, S, I, V), and labels are not stored
            // on it.
            Assert.Equal(new[] { "01", "02", "03" }, written.Select(section => (string)section["T"]));
            Assert.Equal("door1", (string)written[1]["S"][0]["I"]);
            Assert.Equal("Identity Desk 3", (string)written[0]["S"][0]["V"]);
            Assert.Null(written[1]["S"][0]["Label"]);

            await session.ViewModel.FormatCard();
            session.CardStatus.Clear();
            reader.Card = card;
            await ViewModelSession.WaitFor(() => session.CardStatus.LastOrDefault()?[1] == true ? "" : null);
            Assert.Equal("", session.ViewModel.GetJsonTextRead());
        }

        [Fact]
        public async Task AccessControlTemplateIsBuiltWhileAnotherProgramReadsIt()
        {
            // The template is held open with read-only sharing. The build can only succeed if it
            // opens the file for reading and allows this existing reader.
            using (new FileStream(AppDomain.CurrentDomain.BaseDirectory + "NFC_AccessControl_DataTemplate.json", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                await session.ViewModel.BuildNfcAccessControlTemplate();
            }

            Assert.Single(session.ViewModel.NfcConfigData);
        }

        [Fact]
        public async Task FirstRunRecordsTheInstalledVersion()
        {
            string versionFile = Path.Combine(dataFolder + "\\GUDA\\", "ver.txt");
            session.ViewModel.SiteLayout.Add(new SiteObject { Name = "HQ", IsFolder = true });
            await KeepingFile(versionFile, async () =>
            {
                // Deleting the file simulates a first run with no recorded version.
                File.Delete(versionFile);

                await session.ViewModel.ValidateCurrentVersion();

                Version version = typeof(MainWindowViewModel).Assembly.GetName().Version;
                Assert.Equal(version.Major + version.Minor.ToString("D3") + version.Build.ToString("D3") + version.Revision.ToString("D3"), File.ReadAllLines(versionFile)[0]);
            });
        }
    }
}
