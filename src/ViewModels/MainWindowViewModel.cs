using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.Properties;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Serilog;
using Path = System.IO.Path;

namespace UniversalDeviceApplication.ViewModels
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Receives the exceptions caught in this class through CaughtErrorMsg or ErrorCollection,
        /// and explicit failure reports through ForcedErrorMsg.
        /// </summary>
        public ErrorReport ErrorFile = new ErrorReport();
        /// <summary>
        /// Holds the connected device's configuration tree. Code here always reads the root at
        /// index 0, so the collection must be non-empty before SaveConfigLocally's dialog path, the
        /// import-all merge or UpdateDevice run. ImportLocalConfig called with a path replaces this
        /// property with a new collection instance.
        /// </summary>
        public ObservableCollection<ConfigData> currentConfigData { get; set; } = new ObservableCollection<ConfigData>();
        public ObservableCollection<ConfigSettings> currentSettingsData { get; set; } = new ObservableCollection<ConfigSettings>();
        public ObservableCollection<StatusData> currentStatusData { get; set; } = new ObservableCollection<StatusData>();
        public ObservableCollection<StatusStatus> currentStatusStatus { get; set; } = new ObservableCollection<StatusStatus>();
        public ObservableCollection<SiteObject> SelectedSiteObjects { get; set; } = new ObservableCollection<SiteObject>();
        /// <summary>
        /// Discovery replies for the current scan, kept in display order by InsertNewDeviceFound.
        /// The list is cleared at the start of each scan, after a successful login and by
        /// CleanupUI.
        /// </summary>
        public ObservableCollection<DiscoveryReplyData> DiscoveredDevices { get; set; } = new ObservableCollection<DiscoveryReplyData>();
        /// <summary>
        /// One entry per IPv4 address on each interface that is up, rebuilt by
        /// BuildNetworkDeviceList.
        /// </summary>
        public ObservableCollection<NetworkDevice> LocalNetworkDevices { get; set; } = new ObservableCollection<NetworkDevice>();
        /// <summary>
        /// Root of the site tree. Index 0 is the top folder that LoadSiteLayout adds and
        /// SaveSiteLayout writes, and devices and subfolders nest through SiteObjects. NewObjectID,
        /// the duplicate scans and the removal helpers all search from here.
        /// </summary>
        public ObservableCollection<SiteObject> SiteLayout { get; set; } = new ObservableCollection<SiteObject>();
        /// <summary>
        /// Index of named site layouts, where each name is also a subfolder of the site-data
        /// folder. The load, create and rename methods replace this instance with a name-sorted
        /// copy, so anything bound to an earlier instance does not see later changes.
        /// </summary>
        public ObservableCollection<MultiSiteLayout> multiSiteLayouts { get; set; } = new ObservableCollection<MultiSiteLayout>();
        /// <summary>
        /// Name of the layout subfolder that LoadSiteLayout and SaveSiteLayout use. An empty name
        /// means the site-data folder itself.
        /// </summary>
        public string ActiveSiteLayout = "";
        public CustomTimeZones CustomTimeZoneObj = new CustomTimeZones();
        /// <summary>
        /// Region and zone names that UpdateLocalTimeZoneTime sends to the device.
        /// </summary>
        public string SelectedTimeZoneRegion = "";
        public string SelectedLocalTimeZone = "";
        /// <summary>
        /// Created and wired by DiscoverDevices and dropped by CancelNetworkComm. The command,
        /// upload and download methods assume it is already set.
        /// </summary>
        public NetworkComm NetworkCommObj;
        public string QueuedIpAddress = "";
        public long _PackIDValue = 0;
        /// <summary>
        /// Set when a KEY packet supplies the encryption key. It is cleared on logout, on a normal
        /// reset, on a factory reset, after speaker calibration and when the TCP connection drops.
        /// </summary>
        public bool IsKeyReceived;
        public bool IsCsrFileOnDevice;
        /// <summary>
        /// Polled by InitiateCheckForCsrFile. The COMMAND handler clears it and fills
        /// IsCsrFileOnDevice when a CREATE_CSR reply arrives.
        /// </summary>
        public bool IsCheckingForCsrFile;
        /// <summary>
        /// Set by a successful AUTH reply and cleared when any CONFIGURATION packet arrives,
        /// whether or not that packet parses.
        /// </summary>
        public bool IsWaitingForConfigPacket;
        public int LoginAttempts;
        /// <summary>
        /// Number of settings that UpdateCurrentSetting wrote during one import. It is reset to 0
        /// just before each import walk.
        /// </summary>
        private int NumImportedSettings;
        /// <summary>
        /// Accumulates across calls of ValidateConfigurationData and is never reset there, so a
        /// caller must set it to zero before a validation pass.
        /// </summary>
        public int InvalidConfigurationFields;
        private NFC_Support NfcCommObj = new NFC_Support();
        public event PropertyChangedEventHandler PropertyChanged;
        public event LoginResults OnLoginResults;
        public event UpdatedStatus OnUpdatedStatus;
        public event UpdatedConfig OnUpdatedConfig;
        public event UpdateProgress OnUpdateProgress;
        public event UpdatedMessage OnUpdatedMessage;
        public event SiteLayoutChanged OnSiteLayoutChanged;
        public event ReceiveDiscoveryReply OnReceiveDiscoveryReply;
        public event DisplayMessageBox OnDisplayMessageBox;
        public event NfcCardStatusChange OnNfcCardStatusChange;
        public event UDPConnectionStatusChange OnUDPConnectionStatusChange;
        public event CustomDebugger OnCustomDebugger;
        public ObservableCollection<ConfigData> NfcConfigData { get; set; } = new ObservableCollection<ConfigData>();
        public ObservableCollection<ConfigSettings> NfcSettingsData { get; set; } = new ObservableCollection<ConfigSettings>();
        /// <summary>
        /// IPv4 address of the chosen local interface, handed to NetworkComm before each discovery.
        /// </summary>
        public string SelectedNetworkIPAddress = "";
        /// <summary>
        /// Device the UI has selected. Several methods use it whenever ActiveDeviceUpdating is
        /// null.
        /// </summary>
        public SiteObject SelectedDeviceSiteObj { get; set; } = new SiteObject();
        public string FirmwareFilePath = "";
        public string SP2ConfigFilePath = "";
        public string WavFilePath = "";
        public string SslCertFilePath = "";
        public string EntryStationLandscapeImagePath = "";
        public string EntryStationPortraitImagePath = "";
        public string SnapshotDownloadPath = "";
        public string DiagnosticLogsDownloadPath = "";
        public string FullDiagnosticLogsDownloadPath = "";
        /// <summary>
        /// Folder chosen for a type 6 or 8 firmware update. LocateFirmwareUpdateFile compares it
        /// with FirmwareFilePath to detect a request the device never answered.
        /// </summary>
        public string Sp2UpdateFolder = "";
        public string CsrDownloadPath = "";
        /// <summary>
        /// Compared with the Views.DEVICE_NAME_DISPLAY cases to decide which of name and hostname
        /// fill the two display lines of a discovery reply.
        /// </summary>
        public int DeviceDisplayName;
        /// <summary>
        /// When this is 1, sorted inserts place devices by Hostname; any other value sorts them by
        /// Name.
        /// </summary>
        public int DeviceDisplayOrder;
        /// <summary>
        /// Chooses the silence threshold in IsPossiblyOutOfService for devices without a MAC. The
        /// starting value of -1 falls to the default case and gives 35 seconds, unless it equals
        /// the DISABLED constant.
        /// </summary>
        public int AutoDiscoveryInterval = -1;
        /// <summary>
        /// IDs collected by the bogus, duplicate and unavailable scans. RemoveDesignatedDevices
        /// removes these entries from the tree and then clears the list.
        /// </summary>
        public List<int> DevicesToRemove = new List<int>();
        /// <summary>
        /// IDs whose IP address matches another device's, applied and cleared by
        /// WarnDevicesWithDuplicateIPAddresses. DevicesToUnwarn is the matching queue for clearing
        /// the warning and never takes the same ID twice.
        /// </summary>
        public List<int> DevicesWithWarning = new List<int>();
        public List<int> DevicesToUnwarn = new List<int>();
        public double DeviceUnavailableThreshold = 20;
        public NetworkInterface currentNIC;
        /// <summary>
        /// While this is true, SortSiteObjects leaves IsCopying set on children; otherwise it
        /// clears the flag.
        /// </summary>
        public bool IsCuttingAndPasting;
        /// <summary>
        /// Makes a SaveSiteLayout call that starts while another save is still awaiting return at
        /// once without saving.
        /// </summary>
        private bool IsSavingSiteLayout = false;
        /// <summary>
        /// Same kind of guard for BuildNfcAccessControlTemplate.
        /// </summary>
        private bool IsBuildingNfcTemplate = false;
        /// <summary>
        /// When set, this device replaces SelectedDeviceSiteObj as the one whose type or name is
        /// used for saved headers and downloads.
        /// </summary>
        public SiteObject ActiveDeviceUpdating;
        /// <summary>
        /// When true, SortSiteObjects gives folders a Status of 2000 plus their direct device count
        /// instead of 1000 plus that count.
        /// </summary>
        public bool IsTransparentFoldersEnabled = false;
        /// <summary>
        /// Shared result buffer for FindSiteObject. Callers clear or create it before a search, and
        /// IsObjectIDUnique and FindDuplicateDevices set it to null afterwards.
        /// </summary>
        public ObservableCollection<SiteObject> SiteObjectsFound { get; set; }
        /// <summary>
        /// Running pixel widths for the six device columns (name, hostname, model, MAC, IP address
        /// and firmware), filled by SortSiteObjects and OverrideColumnWidths and copied onto every
        /// row.
        /// </summary>
        public double CDV_maxcolwidth1 = 0;
        public double CDV_maxcolwidth2 = 0;
        public double CDV_maxcolwidth3 = 0;
        public double CDV_maxcolwidth4 = 0;
        public double CDV_maxcolwidth5 = 0;
        public double CDV_maxcolwidth6 = 0;

        private string _statusBarMessage { get; set; }
        public string StatusBarMessage
        {
            get { return _statusBarMessage; }
            set { _statusBarMessage = value; OnPropertyChanged("StatusBarMessage"); }
        }
        private string _secondaryStatusMessage { get; set; }
        public string SecondaryStatusMessage
        {
            get { return _secondaryStatusMessage; }
            set { _secondaryStatusMessage = value; OnPropertyChanged("SecondaryStatusMessage"); }
        }
        private bool _isDeviceConnected { get; set; }
        public bool IsDeviceConnected
        {
            get { return _isDeviceConnected; }
            set { _isDeviceConnected = value; OnPropertyChanged("IsDeviceConnected"); }
        }
        private bool _isNeedingReboot { get; set; }
        public bool IsNeedingReboot
        {
            get { return _isNeedingReboot; }
            set { _isNeedingReboot = value; OnPropertyChanged("IsNeedingReboot"); }
        }
        private double _gridAreaHeight { get; set; }
        public double GridAreaHeight
        {
            get { return _gridAreaHeight; }
            // Setting the grid height also sets the site area to the grid height plus 90 and
            // notifies both properties. For example, 400 gives a site area of 490.
            set { _gridAreaHeight = value; _siteAreaHeight = _gridAreaHeight + 90; OnPropertyChanged("SiteAreaHeight"); OnPropertyChanged("GridAreaHeight"); }
        }
        private double _siteAreaHeight { get; set; }
        public double SiteAreaHeight
        {
            get { return _siteAreaHeight; }
            set { _siteAreaHeight = value; OnPropertyChanged("SiteAreaHeight"); }
        }
        public string GetSafeFilename(string filename)
        {
            // Splitting on every invalid file-name character and joining with underscores replaces
            // each such character with one underscore, so "A/B:C" becomes "A_B_C". A null name
            // throws.
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }
        /// <summary>
        /// Writes a configuration as indented JSON to a file chosen in a save dialog, which always
        /// serializes currentConfigData[0], or to FilePath using configData. Files that are not NFC
        /// files start with a DeviceType[n] header line that ImportLocalConfig checks. Every
        /// written file gets a full-control rule for the world SID, and a cancelled dialog writes
        /// nothing.
        /// </summary>
        public async Task SaveConfigLocally(string FilePath = null, ConfigData configData = null, bool IsNfcConfig = false)
        {
            try
            {
                string jsonFileName = "";
                string ConfigJsonString = "";
                bool IsGoodToSave = false;
                SiteObject activeDevice = new SiteObject();

                // ActiveDeviceUpdating takes priority, so the header reflects the device currently
                // being updated whenever one is set.
                if (ActiveDeviceUpdating == null)
                {
                    activeDevice = SelectedDeviceSiteObj;
                }
                else
                {
                    activeDevice = ActiveDeviceUpdating;
                }

                if (FilePath == null)
                {
                    var sveConfigDialog = new Microsoft.Win32.SaveFileDialog();
                    sveConfigDialog.CreatePrompt = true;
                    sveConfigDialog.OverwritePrompt = true;
                    sveConfigDialog.DefaultExt = "json";
                    sveConfigDialog.Filter = "JSON Files (*.json)|*.json";
                    // The suggested file name always comes from the selected device, even when the
                    // header below uses ActiveDeviceUpdating.
                    sveConfigDialog.FileName = GetSafeFilename(SelectedDeviceSiteObj.Name);
                    sveConfigDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    // ShowDialog returns a nullable bool; the cast turns a cancelled dialog into
                    // false, which skips the write.
                    IsGoodToSave = (bool)sveConfigDialog.ShowDialog();
                    jsonFileName = sveConfigDialog.FileName;
                    sveConfigDialog = null;
                    // Null properties are left out and JsonPropertiesResolver decides which
                    // members appear, so the file can hold fewer fields than ConfigData has.
                    ConfigJsonString = JsonConvert.SerializeObject(currentConfigData[0], Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore });
                }
                else
                {
                    jsonFileName = FilePath;
                    IsGoodToSave = true;
                    // Without configData the JSON string stays empty, so only the header line is
                    // written.
                    if (configData != null)
                    {
                        ConfigJsonString = JsonConvert.SerializeObject(configData, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore });
                    }
                }

                if (IsGoodToSave == true)
                {
                    FileInfo file = new FileInfo(jsonFileName);
                    // IsLocked probes by opening the file for writing, which also creates the file
                    // when it does not exist yet.
                    if (await IsLocked(file) == false)
                    {
                        using (StreamWriter sw = new StreamWriter(jsonFileName))
                        {
                            if (!IsNfcConfig)
                            {
                                // The header has the form DeviceType[6]. ImportLocalConfig reads
                                // exactly one character after the bracket, so only single-digit
                                // types round-trip.
                                await sw.WriteLineAsync("DeviceType[" + activeDevice.DeviceType.ToString() + "]");
                            }
                            await sw.WriteLineAsync(ConfigJsonString);
                            await sw.FlushAsync();
                            sw.Close();
                            sw.Dispose();
                        }

                        // WorldSid is the well-known Everyone group. Translating it gives the
                        // localized account name that the access rule needs.
                        var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                        AddFileSecurity(jsonFileName, account.Value, FileSystemRights.FullControl, AccessControlType.Allow);
                    }
                    else
                    {
                        OnCustomDebugger.Invoke("The local configuration file " + jsonFileName + " is locked by another process and cannot be saved at this time.");
                        StatusBarMessage = "The local configuration file " + jsonFileName + " is locked by another process and cannot be saved at this time.";
                    }
                    ConfigJsonString = null;
                }
                activeDevice = null;
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Reads a saved configuration file, from a dialog when localConfigPath is empty or from
        /// that path when the file exists, and applies its settings to currentConfigData. The file
        /// must start with the DeviceType header and match the selected device's type; otherwise
        /// only messages are produced. With IsImportAll, the whole file is first merged over the
        /// current root and raised through OnUpdatedConfig, before the per-setting walk runs.
        /// </summary>
        public async Task ImportLocalConfig(bool IsImportAll, string localConfigPath = "")
        {
            try
            {
                string jsonFileName = "";
                string ConfigFileString = "";
                bool IsGoodToOpen = false;
                ObservableCollection<ConfigData> ImportedConfigData = new ObservableCollection<ConfigData>();

                if (localConfigPath == "")
                {
                    var openConfigDialog = new Microsoft.Win32.OpenFileDialog();
                    openConfigDialog.DefaultExt = "json";
                    openConfigDialog.Filter = "JSON Files (*.json)|*.json";
                    openConfigDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (openConfigDialog.ShowDialog() == true)
                    {
                        jsonFileName = openConfigDialog.FileName;
                        IsGoodToOpen = true;
                    }
                }
                else
                {
                    if (File.Exists(localConfigPath))
                    {
                        IsGoodToOpen = true;
                        jsonFileName = localConfigPath;
                    }
                }
                if (IsGoodToOpen == true)
                {
                    byte[] bytes;

                    // The whole file is read into one buffer sized from the stream length and then
                    // decoded as UTF-8.
                    using (FileStream SourceStream = File.OpenRead(jsonFileName))
                    {
                        bytes = new byte[SourceStream.Length];
                        await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                    }

                    ConfigFileString = Encoding.UTF8.GetString(bytes);


                    // Files without the header are skipped silently, with no message.
                    if (ConfigFileString.StartsWith("DeviceType"))
                    {
                        // "DeviceType[" is 11 characters long, so index 11 holds the type digit:
                        // "DeviceType[6]" gives "6" and then 6. A non-digit at that position makes
                        // Convert throw, and the catch logs it.
                        string strDeviceType = ConfigFileString.Substring(11, 1);
                        short DeviceType = Convert.ToInt16(strDeviceType);
                        // Skipping 14 characters drops the 13-character header and the carriage
                        // return that WriteLineAsync added. The line feed that remains is
                        // whitespace the JSON parser accepts.
                        ConfigFileString = ConfigFileString.Substring(14);

                        // The check is against the selected device's type, even when
                        // ActiveDeviceUpdating is set.
                        if (DeviceType == SelectedDeviceSiteObj.DeviceType)
                        {
                            // The text is parsed once here as a test and again below to keep the
                            // result.
                            if (await IsValidJson(ConfigFileString, new ConfigData()))
                            {
                                ImportedConfigData.Add(JsonConvert.DeserializeObject<ConfigData>(ConfigFileString));
                                // With an explicit path, currentConfigData is replaced by the
                                // imported collection itself. The per-setting walk below therefore
                                // compares each imported setting with its own value.
                                if (localConfigPath != "")
                                {
                                    currentConfigData.Clear();
                                    currentConfigData = ImportedConfigData;
                                }

                                NumImportedSettings = 0;
                                if (localConfigPath == "")
                                {
                                    StatusBarMessage = "Importing device settings...";
                                }
                                else
                                {
                                    StatusBarMessage = "Reading device settings from " + localConfigPath + "...";
                                }
                                OnCustomDebugger.Invoke("<<<<<<<<<<<< BEGIN IMPORT SETTINGS >>>>>>>>>>>>");
                                if (IsImportAll)
                                {
                                    // The current root is serialized with the same resolver used
                                    // for saving, so both sides have the same shape before
                                    // merging.
                                    JObject jsonSource = JObject.Parse(JsonConvert.SerializeObject(currentConfigData[0], new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore }));
                                    JObject jsonToBeMerged = JObject.Parse(ConfigFileString);

                                    // Arrays from the file replace whole arrays in the current
                                    // data instead of being merged element by element. For
                                    // example, a Settings list of 3 items in the file replaces a
                                    // current list of 10 entirely.
                                    JsonMergeSettings jsonMergeSettings = new JsonMergeSettings()
                                    {
                                        MergeArrayHandling = MergeArrayHandling.Replace
                                    };


                                    jsonSource.Merge(jsonToBeMerged, jsonMergeSettings);

                                    string GeneratedJson = JsonConvert.SerializeObject(jsonSource);

                                    ObservableCollection<ConfigData> NewSettings = new ObservableCollection<ConfigData>();

                                    NewSettings.Add(JsonConvert.DeserializeObject<ConfigData>(GeneratedJson));

                                    // The merged object is stamped with the current time before it
                                    // is raised.
                                    NewSettings[0].LastUserActivity = DateTime.Now;

                                    OnUpdatedConfig.Invoke(NewSettings[0]);
                                }

                                // Runs after the merge event. NumImportedSettings counts the
                                // settings this walk writes into currentConfigData, which respects
                                // AllowCopy unless everything is being imported.
                                await ReadImportedSettings(ImportedConfigData, IsImportAll);

                                OnCustomDebugger.Invoke("<<<<<<<<<<<< FINISHED IMPORT SETTINGS >>>>>>>>>>>>");
                                if (localConfigPath == "")
                                {
                                    StatusBarMessage = "IMPORT COMPLETE: " + NumImportedSettings.ToString() + " settings were imported.  ATTENTION: The new settings have not been applied to the device.";
                                }
                                else
                                {
                                    StatusBarMessage = localConfigPath + " opened successfully.";
                                }
                            }
                            else
                            {
                                OnCustomDebugger.Invoke("IMPORT UNSUCCESSFUL: The selected file's data structure is corrupted.  Try selecting a different file to import.");
                                StatusBarMessage = "IMPORT UNSUCCESSFUL: The selected file's data structure is corrupted.  Try selecting a different file to import.";
                                OnDisplayMessageBox.Invoke("The selected file's data structure is corrupted!  Try selecting a different file to import.", "Import Configuration Data Failed");
                            }
                        }
                        else
                        {
                            OnCustomDebugger.Invoke("IMPORT UNSUCCESSFUL: 0 settings were imported.  Try selecting a different file to import.");
                            StatusBarMessage = "IMPORT UNSUCCESSFUL: 0 settings were imported.  Try selecting a different file to import.";
                            OnDisplayMessageBox.Invoke("The settings for the type of device being imported does not match the current device!  Try selecting a different file to import.", "Import Configuration Data Warning");
                        }
                    }
                }
                ImportedConfigData = null;
                GC.Collect();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Walks the imported tree depth-first. Each setting in a section is passed to
        /// UpdateCurrentSetting with that section's title, and then any nested Sections are walked
        /// the same way. Matching uses only the title and Ident, so a setting lands wherever
        /// UpdateCurrentSetting first finds a section with that title in the current tree, whatever
        /// its depth in the file.
        /// </summary>
        private async Task ReadImportedSettings(ObservableCollection<ConfigData> ImportedConfigDataCollection, bool IsImportAll)
        {
            try
            {

                foreach (ConfigData importdata in ImportedConfigDataCollection)
                {
                    if (importdata.Settings != null)
                    {
                        OnCustomDebugger.Invoke("Reading settings in Section [" + importdata.Title + "]", 2);
                        foreach (ConfigSettings settings in importdata.Settings)
                        {
                            await UpdateCurrentSetting(currentConfigData, importdata.Title, settings.Ident, settings.Value, IsImportAll);
                        }
                    }

                    if (importdata.Sections != null)
                    {
                        OnCustomDebugger.Invoke("Digging deeper into a new section...", 2);
                        await ReadImportedSettings(importdata.Sections, IsImportAll);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Loads the active layout's site-layout.json and appends its root folder to SiteLayout.
        /// When the file is missing, it creates a default root named after the upper-cased Windows
        /// user name. An empty file is replaced from its .BAK copy, and a file that is still empty
        /// leads to a fresh default root. After an exception, a readable backup is restored and
        /// loaded again. SiteLayout is appended to, not cleared, so index 0 is the loaded root only
        /// if the collection started empty.
        /// </summary>
        public async Task LoadSiteLayout()
        {
            string SubFolder = "";
            if (ActiveSiteLayout != "")
            {
                // Layouts live in a subfolder named after the layout, for example site-data\MAIN
                // SITE\site-layout.json. An empty name uses the site-data folder itself.
                SubFolder = ActiveSiteLayout + "\\";
            }
            string SiteDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string GUDAdataDirectory = System.IO.Path.Combine(SiteDataFolder, @"GUDA\site-data\" + SubFolder);
            string SiteLayoutFile = System.IO.Path.Combine(GUDAdataDirectory, "site-layout.json");
            string SiteLayoutJson = "";
            SiteObject so = new SiteObject();
            byte[] bytes;

            try
            {
                // CreateDirectory does nothing when the folder already exists, so the Exists check
                // after it normally passes.
                System.IO.Directory.CreateDirectory(GUDAdataDirectory);
                if (Directory.Exists(GUDAdataDirectory))
                {
                    if (File.Exists(SiteLayoutFile))
                    {
                        using (FileStream SourceStream = File.OpenRead(SiteLayoutFile))
                        {
                            bytes = new byte[SourceStream.Length];
                            await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                        }

                        // A zero-length file is treated as a failed write: it is deleted and
                        // replaced by the backup, with a one-second pause between the delete and
                        // the copy.
                        if (bytes.Length == 0 && File.Exists(SiteLayoutFile + ".BAK"))
                        {
                            File.Delete(SiteLayoutFile);
                            await Task.Delay(1000);
                            File.Copy(SiteLayoutFile + ".BAK", SiteLayoutFile);
                            using (FileStream SourceStream = File.OpenRead(SiteLayoutFile))
                            {
                                bytes = new byte[SourceStream.Length];
                                await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                            }
                        }

                        // Reaching this point with no bytes means the file and its backup were
                        // both empty, or there was no backup. The default root is written to disk
                        // and read back, so the code below deserializes the same text as in the
                        // normal path.
                        if (bytes.Length == 0)
                        {
                            OnDisplayMessageBox.Invoke("Both the original site data file and it's backup have been corrupted and an empty site will be used in it's place.", "Fatal Error Encountered");
                            SiteObject sds = new SiteObject() { SiteObjectID = await NewObjectID().ConfigureAwait(true), Name = System.Environment.UserName.ToUpper() + "'S SITE LAYOUT", IsFolder = true, IsSelected = true, SiteObjects = new ObservableCollection<SiteObject>(), ImageSource = "/SydaVex Universal Device Application;component/folder-blue.png" };

                            SiteLayout.Add(sds);
                            SiteLayoutJson = JsonConvert.SerializeObject(SiteLayout[0], Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore });

                            using (StreamWriter sw = new StreamWriter(SiteLayoutFile))
                            {
                                await sw.WriteLineAsync(SiteLayoutJson);
                                await sw.FlushAsync();
                                sw.Close();
                                sw.Dispose();
                            }
                            SiteLayoutJson = null;
                            sds = null;

                            using (FileStream SourceStream = File.OpenRead(SiteLayoutFile))
                            {
                                bytes = new byte[SourceStream.Length];
                                await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                            }
                        }

                        so = JsonConvert.DeserializeObject<SiteObject>(Encoding.UTF8.GetString(bytes));

                        // Only the root's direct children are sorted, folders first and then by
                        // Name; deeper levels keep their saved order. A root whose SiteObjects is
                        // null throws here and goes to the catch.
                        var sorted = so.SiteObjects.OrderByDescending(obj => obj.IsFolder).ThenBy(obj => obj.Name);
                        if (sorted != null)
                        {
                            so.SiteObjects = new ObservableCollection<SiteObject>(sorted);
                        }

                        SiteLayout.Add(so);
                    }
                    else
                    {
                        SiteObject sd = new SiteObject() { SiteObjectID = await NewObjectID().ConfigureAwait(true), Name = Environment.UserName.ToUpper() + "'S SITE LAYOUT", IsFolder = true, IsSelected = true, SiteObjects = new ObservableCollection<SiteObject>(), ImageSource = "/SydaVex Universal Device Application;component/folder-blue.png" };
                        SiteLayout.Add(sd);
                        SiteLayoutJson = JsonConvert.SerializeObject(SiteLayout[0], Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore });

                        using (StreamWriter sw = new StreamWriter(SiteLayoutFile))
                        {
                            await sw.WriteLineAsync(SiteLayoutJson);
                            await sw.FlushAsync();
                            sw.Close();
                            sw.Dispose();
                        }
                        SiteLayoutJson = null;
                        sd = null;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);

                // Recovery: the backup replaces the live file, and it is loaded again only if it
                // deserializes as a SiteObject, which prevents recursing on an unreadable backup.
                // Without a backup, the catch leaves SiteLayout unchanged.
                if (File.Exists(SiteLayoutFile + ".BAK"))
                {
                    File.Delete(SiteLayoutFile);
                    File.Copy(SiteLayoutFile + ".BAK", SiteLayoutFile);

                    if (await IsValidJsonFile(SiteLayoutFile).ConfigureAwait(true))
                    {
                        await LoadSiteLayout();
                    }
                    else
                    {
                        SiteObject sd = new SiteObject() { SiteObjectID = await NewObjectID().ConfigureAwait(true), Name = Environment.UserName.ToUpper() + "'S SITE LAYOUT", IsFolder = true, IsSelected = true, SiteObjects = new ObservableCollection<SiteObject>(), ImageSource = "/SydaVex Universal Device Application;component/folder-blue.png" };
                        SiteLayout.Add(sd);
                        SiteLayoutJson = JsonConvert.SerializeObject(SiteLayout[0], Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore });

                        using (StreamWriter sw = new StreamWriter(SiteLayoutFile))
                        {
                            await sw.WriteLineAsync(SiteLayoutJson);
                            await sw.FlushAsync();
                            sw.Close();
                            sw.Dispose();
                        }
                    }
                }
                SiteLayoutJson = null;
            }
            GC.Collect();
        }
        /// <summary>
        /// Writes SiteLayout[0] to the active layout's site-layout.json, after refreshing the .BAK
        /// copy from the current file. The backup is taken only if the current file parses, so it
        /// always holds the last readable layout, which LoadSiteLayout relies on for recovery.
        /// </summary>
        public async Task SaveSiteLayout()
        {
            try
            {
                // A call made while another save is in progress returns without saving. The flag
                // is cleared on both the normal path and the exception path.
                if (!IsSavingSiteLayout)
                {
                    IsSavingSiteLayout = true;
                    string SubFolder = "";
                    if (ActiveSiteLayout != "")
                    {
                        SubFolder = ActiveSiteLayout + "\\";
                    }
                    string SiteDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string GUDAdataDirectory = System.IO.Path.Combine(SiteDataFolder, @"GUDA\site-data\" + SubFolder);
                    string SiteLayoutFile = System.IO.Path.Combine(GUDAdataDirectory, "site-layout.json");
                    string SiteLayoutJson = "";
                    System.IO.Directory.CreateDirectory(GUDAdataDirectory);

                    // The old backup is deleted first because File.Copy below does not overwrite
                    // an existing file.
                    if (File.Exists(SiteLayoutFile + ".BAK"))
                    {
                        File.Delete(SiteLayoutFile + ".BAK");
                    }
                    if (await IsValidJsonFile(SiteLayoutFile).ConfigureAwait(true))
                    {
                        File.Copy(SiteLayoutFile, SiteLayoutFile + ".BAK");
                    }

                    var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                    // AddFileSecurity reads the file's ACL, so the file must already exist.
                    // LoadSiteLayout creates it before any save; if it is missing, this call goes
                    // to the catch before the new layout is written.
                    AddFileSecurity(SiteLayoutFile, account.Value, FileSystemRights.FullControl, AccessControlType.Allow);

                    SiteLayoutJson = JsonConvert.SerializeObject(SiteLayout[0], Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore });

                    using (StreamWriter sw = new StreamWriter(SiteLayoutFile))
                    {
                        // Because of the two delays, the writer holds the file open for about 1.1
                        // seconds, and the save guard stays set for that whole time.
                        await Task.Delay(100);
                        await sw.WriteLineAsync(SiteLayoutJson);
                        await sw.FlushAsync();
                        await Task.Delay(1000);
                        sw.Close();
                        sw.Dispose();
                    }
                    SiteLayoutJson = null;
                    IsSavingSiteLayout = false;
                }
            }
            catch (Exception ex)
            {
                IsSavingSiteLayout = false;
                await ErrorFile.ErrorCollection(ex);
            }

        }

        /// <summary>
        /// Loads the index of named layouts from multi-site-layouts.json into multiSiteLayouts,
        /// sorted by name. On first run it creates one layout named after the user and makes its
        /// subfolder. If a site-layout.json already sits directly in the site-data folder, every
        /// file there is copied into the new subfolder, so that data becomes the new layout. The
        /// new index is then written by SaveMultiSiteLayout.
        /// </summary>
        public async Task LoadMultiSiteLayouts()
        {
            string SiteDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string GUDAdataDirectory = System.IO.Path.Combine(SiteDataFolder, @"GUDA\site-data\");
            string SiteLayoutFile = System.IO.Path.Combine(GUDAdataDirectory, "multi-site-layouts.json");
            ObservableCollection<MultiSiteLayout> newSiteLayouts = new ObservableCollection<MultiSiteLayout>();
            byte[] bytes;

            try
            {
                System.IO.Directory.CreateDirectory(GUDAdataDirectory);
                if (Directory.Exists(GUDAdataDirectory))
                {
                    if (File.Exists(SiteLayoutFile))
                    {
                        using (FileStream SourceStream = File.OpenRead(SiteLayoutFile))
                        {
                            bytes = new byte[SourceStream.Length];
                            await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                        }

                        // An empty file deserializes to null, which makes OrderBy throw. Control
                        // then goes to the catch and the list stays as it was.
                        ObservableCollection<MultiSiteLayout> loadedSiteLayouts = JsonConvert.DeserializeObject<ObservableCollection<MultiSiteLayout>>(Encoding.UTF8.GetString(bytes));

                        var sorted = loadedSiteLayouts.OrderBy(obj => obj.Name);
                        if (sorted != null)
                        {
                            multiSiteLayouts = new ObservableCollection<MultiSiteLayout>(sorted);
                        }
                    }
                    else
                    {
                        // MakeValidFileName keeps the layout name usable as a folder name; a
                        // character such as ':' in the user name becomes '_'.
                        MultiSiteLayout msl = new MultiSiteLayout() { Name = MakeValidFileName(Environment.UserName.ToUpper() + " SITE LAYOUT") };
                        multiSiteLayouts.Add(msl);

                        string SubFolder = System.IO.Path.Combine(GUDAdataDirectory, msl.Name);
                        System.IO.Directory.CreateDirectory(SubFolder);

                        string filePath = System.IO.Path.Combine(GUDAdataDirectory, "site-layout.json");
                        if (File.Exists(filePath))
                        {
                            string[] AllFiles = System.IO.Directory.GetFiles(GUDAdataDirectory);
                            foreach (string file in AllFiles)
                            {
                                // GUDAdataDirectory ends with a backslash, so removing its length
                                // from the full path leaves the bare file name.
                                string filename = file.Substring(GUDAdataDirectory.Length);
                                // Files that already exist in the subfolder are kept; only missing
                                // ones are copied. Files are copied, not moved.
                                if (!File.Exists(System.IO.Path.Combine(SubFolder + "\\", filename)))
                                {
                                    File.Copy(System.IO.Path.Combine(GUDAdataDirectory, filename), System.IO.Path.Combine(SubFolder + "\\", filename));
                                }
                            }
                        }
                        await SaveMultiSiteLayout();
                        msl = null;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            GC.Collect();
        }
        /// <summary>
        /// Serializes the whole multiSiteLayouts list, indented and without nulls, over
        /// multi-site-layouts.json.
        /// </summary>
        public async Task SaveMultiSiteLayout()
        {
            string SiteDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string GUDAdataDirectory = System.IO.Path.Combine(SiteDataFolder, @"GUDA\site-data\");
            string SiteLayoutFile = System.IO.Path.Combine(GUDAdataDirectory, "multi-site-layouts.json");
            ObservableCollection<MultiSiteLayout> newSiteLayouts = new ObservableCollection<MultiSiteLayout>();


            try
            {
                System.IO.Directory.CreateDirectory(GUDAdataDirectory);
                if (Directory.Exists(GUDAdataDirectory))
                {
                    string SiteLayoutJson = JsonConvert.SerializeObject(multiSiteLayouts, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonPropertiesResolver(), NullValueHandling = NullValueHandling.Ignore });

                    using (StreamWriter sw = new StreamWriter(SiteLayoutFile))
                    {
                        await sw.WriteLineAsync(SiteLayoutJson);
                        await sw.FlushAsync();
                        sw.Close();
                        sw.Dispose();
                    }

                    SiteLayoutJson = null;
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            GC.Collect();
        }
        /// <summary>
        /// Adds a sanitized name to the index, re-sorts it, creates the matching subfolder and
        /// saves the index. Duplicate names are not rejected: the list gets a second entry, and
        /// CreateDirectory reuses the existing folder.
        /// </summary>
        public async Task CreateMultiSiteLayout(string SiteLayoutName)
        {
            string SiteDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string GUDAdataDirectory = System.IO.Path.Combine(SiteDataFolder, @"GUDA\site-data\");
            string SiteLayoutFile = System.IO.Path.Combine(GUDAdataDirectory, "multi-site-layouts.json");

            try
            {


                MultiSiteLayout msl = new MultiSiteLayout() { Name = MakeValidFileName(SiteLayoutName) };
                multiSiteLayouts.Add(msl);

                var sorted = multiSiteLayouts.OrderBy(obj => obj.Name);
                if (sorted != null)
                {
                    multiSiteLayouts = new ObservableCollection<MultiSiteLayout>(sorted);
                }

                string SubFolder = System.IO.Path.Combine(GUDAdataDirectory, msl.Name);
                System.IO.Directory.CreateDirectory(SubFolder);

                await SaveMultiSiteLayout();

            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            GC.Collect();
        }

        /// <summary>
        /// Renames every index entry that has the old name, re-sorts, moves the folder and saves
        /// the index. The in-memory names change before Directory.Move runs. If the move throws,
        /// for example because the target folder exists, the index stays renamed in memory but is
        /// not saved.
        /// </summary>
        public async Task RenameMultiSiteLayout(string OldSiteLayoutName, string NewSiteLayoutName)
        {
            string SiteDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string GUDAdataDirectory = System.IO.Path.Combine(SiteDataFolder, @"GUDA\site-data\");
            string SiteLayoutFile = System.IO.Path.Combine(GUDAdataDirectory, "multi-site-layouts.json");

            try
            {
                foreach (MultiSiteLayout msl in multiSiteLayouts)
                {
                    if (msl.Name == OldSiteLayoutName)
                    {
                        msl.Name = MakeValidFileName(NewSiteLayoutName);
                    }
                }

                var sorted = multiSiteLayouts.OrderBy(obj => obj.Name);
                if (sorted != null)
                {
                    multiSiteLayouts = new ObservableCollection<MultiSiteLayout>(sorted);
                }

                // The source path uses the old name as given. This matches the folder because
                // stored names were sanitized when they were created.
                Directory.Move(System.IO.Path.Combine(GUDAdataDirectory, OldSiteLayoutName), System.IO.Path.Combine(GUDAdataDirectory, MakeValidFileName(NewSiteLayoutName)));
                await SaveMultiSiteLayout();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            GC.Collect();
        }
        /// <summary>
        /// Removes the named layout from the index, deletes its folder and saves the index. If no
        /// entry matches, RemoveAt(-1) throws before any file is touched and the catch logs it. If
        /// several entries match, only the last one is removed.
        /// </summary>
        public async Task DeleteMultiSiteLayout(string SiteLayoutName)
        {
            string SiteDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string GUDAdataDirectory = System.IO.Path.Combine(SiteDataFolder, @"GUDA\site-data\");
            string SiteLayoutFile = System.IO.Path.Combine(GUDAdataDirectory, "multi-site-layouts.json");
            try
            {
                int counter = 0;
                int intRemove = -1;
                foreach (MultiSiteLayout msl in multiSiteLayouts)
                {
                    if (msl.Name == SiteLayoutName)
                    {
                        intRemove = counter;
                    }
                    counter++;
                }
                multiSiteLayouts.RemoveAt(intRemove);

                // Only files directly inside the folder are deleted. Directory.Delete is not
                // recursive, so a subfolder inside makes it throw after the files are gone and
                // before the index is saved.
                string[] AllFiles = System.IO.Directory.GetFiles(System.IO.Path.Combine(GUDAdataDirectory, SiteLayoutName));
                foreach (string file in AllFiles)
                {
                    File.Delete(file);
                }
                Directory.Delete(System.IO.Path.Combine(GUDAdataDirectory, SiteLayoutName));
                await SaveMultiSiteLayout();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            GC.Collect();
        }
        /// <summary>
        /// Builds a pattern with two alternatives: a run of invalid characters followed by dots at
        /// the end of the name, or any run of invalid characters. Each match is replaced with one
        /// underscore, so "A&lt;&gt;B" becomes "A_B" and "SITE." becomes "SITE_".
        /// </summary>
        static string MakeValidFileName(string name)
        {
            string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string invalidReStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
            return Regex.Replace(name, invalidReStr, "_");
        }

        /// <summary>
        /// Returns true when the file exists and its text deserializes to a non-null SiteObject. A
        /// missing file, a parse error or an empty file, which deserializes to null, all give
        /// false. The text is decoded as ASCII, so non-ASCII bytes become question marks before
        /// parsing, while LoadSiteLayout decodes the same file as UTF-8.
        /// </summary>
        public async Task<bool> IsValidJsonFile(string JsonFilePath)
        {
            bool RetVal = false;
            SiteObject so = new SiteObject();
            byte[] bytes;
            try
            {
                if (File.Exists(JsonFilePath))
                {

                    using (FileStream SourceStream = File.OpenRead(JsonFilePath))
                    {
                        bytes = new byte[SourceStream.Length];
                        await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                    }

                    so = JsonConvert.DeserializeObject<SiteObject>(Encoding.ASCII.GetString(bytes));
                    RetVal = so != null;
                }
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        /// <summary>
        /// Each overload of IsValidJson tests whether the text deserializes as its packet or data
        /// type. The second argument only selects the overload, and the value assigned to it stays
        /// local. Any parse exception gives false.
        /// </summary>
        public async Task<bool> IsValidJson(string JsonString, ConfigData configData)
        {
            bool RetVal = false;

            try
            {
                configData = JsonConvert.DeserializeObject<ConfigData>(JsonString);
                RetVal = true;
                configData = null;
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        public async Task<bool> IsValidJson(string JsonString, DiscoveryReplyPacket discoveryReplyPacket)
        {
            bool RetVal = false;

            try
            {
                discoveryReplyPacket = JsonConvert.DeserializeObject<DiscoveryReplyPacket>(JsonString);
                RetVal = true;
                discoveryReplyPacket = null;
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        public async Task<bool> IsValidJson(string JsonString, ConfigPacket configPacket)
        {
            bool RetVal = false;

            try
            {
                configPacket = JsonConvert.DeserializeObject<ConfigPacket>(JsonString);
                RetVal = true;
                configPacket = null;
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        public async Task<bool> IsValidJson(string JsonString, StatusPacket statusPacket)
        {
            bool RetVal = false;

            try
            {
                statusPacket = JsonConvert.DeserializeObject<StatusPacket>(JsonString);
                RetVal = true;
                statusPacket = null;
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        public async Task<bool> IsValidJson(string JsonString, CommandPacket commandPacket)
        {
            bool RetVal = false;

            try
            {
                commandPacket = JsonConvert.DeserializeObject<CommandPacket>(JsonString);
                RetVal = true;
                commandPacket = null;
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        public async Task<bool> IsValidJson(string JsonString, AuthPacket authPacket)
        {
            bool RetVal = false;

            try
            {
                authPacket = JsonConvert.DeserializeObject<AuthPacket>(JsonString);
                RetVal = true;
                authPacket = null;
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        public async Task<bool> IsValidJson(string JsonString, KeyPacket keyPacket)
        {
            bool RetVal = false;

            try
            {
                keyPacket = JsonConvert.DeserializeObject<KeyPacket>(JsonString);
                RetVal = true;
                keyPacket = null;
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        public async Task<bool> IsValidJson(string JsonString, MessagePacket messagePacket)
        {
            bool RetVal = false;

            try
            {
                messagePacket = JsonConvert.DeserializeObject<MessagePacket>(JsonString);
                RetVal = true;
                messagePacket = null;
            }
            catch (Exception)
            {
                RetVal = false;
            }
            return RetVal;
        }
        /// <summary>
        /// Walks the tree and flags entries that cannot be used. That means a device with a missing
        /// or blank name, a device type of 0 or a missing or blank IP address, or a folder with a
        /// missing or blank name. Flagged entries go into DevicesToRemove and are marked
        /// FlagForDelete. Every other device not already flagged is compared with the whole
        /// SiteLayout by FindDuplicateDevices, and children are walked even under a flagged folder.
        /// </summary>
        public async Task ProcessDuplicateDevices(ObservableCollection<SiteObject> CurrentSiteObjects)
        {
            try
            {
                bool IsBogus = false;
                foreach (SiteObject CurrentSiteObject in CurrentSiteObjects)
                {
                    IsBogus = false;
                    if (CurrentSiteObject.IsFolder == false)
                    {
                        /* A device may show up from the discovery process if
                         * the device is "attempted" to be found but has no
                         * response and it hasn't been contacted in a while.
                         * This means that network errors will yield "Bogus"
                         * data that should be ignored. Delete these bogus
                         * entries and do not populate them into a site device.
                        */

                        if (CurrentSiteObject.Name == null)
                        {
                            IsBogus = true;
                        }
                        else
                        {
                            if (CurrentSiteObject.Name.Trim() == "" || CurrentSiteObject.DeviceType == 0)
                            {
                                IsBogus = true;
                            }
                        }

                        if (CurrentSiteObject.IPaddress == null || CurrentSiteObject.IPaddress.Trim() == "" || CurrentSiteObject.DeviceType == 0)
                        {
                            IsBogus = true;
                        }
                    }
                    else
                    {
                        if (CurrentSiteObject.Name == null)
                        {
                            IsBogus = true;
                        }
                        else
                        {
                            if (CurrentSiteObject.Name.Trim() == "")
                            {
                                IsBogus = true;
                            }
                        }
                    }


                    if (IsBogus)
                    {
                        DevicesToRemove.Add(CurrentSiteObject.SiteObjectID);
                        CurrentSiteObject.FlagForDelete = true;
                    }
                    else
                    {
                        if (CurrentSiteObject.IsFolder == false && CurrentSiteObject.FlagForDelete == false)
                        {
                            await FindDuplicateDevices(SiteLayout, CurrentSiteObject);
                        }
                    }
                    if (CurrentSiteObject.SiteObjects != null)
                    {
                        if (CurrentSiteObject.SiteObjects.Count > 0)
                        {
                            await ProcessDuplicateDevices(CurrentSiteObject.SiteObjects);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Adds one access rule to the file's existing ACL and writes the ACL back, keeping the
        /// existing rules. The file must already exist, or GetAccessControl throws.
        /// </summary>
        public static void AddFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity fSecurity = File.GetAccessControl(fileName);
            fSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
            File.SetAccessControl(fileName, fSecurity);
        }
        /// <summary>
        /// Picks random IDs from 1 to 999998, because Next excludes its upper bound, until
        /// IsObjectIDUnique finds none of them in SiteLayout. It waits 100 ms before each check and
        /// has no attempt limit. It returns -1 only when an exception interrupts the search.
        /// </summary>
        public async Task<int> NewObjectID()
        {
            int intNewObjectID = -1;
            try
            {
                Random rnd = new Random();
                int RndNum = rnd.Next(1, 999999);
                bool IsUnique = false;
                while (!IsUnique)
                {
                    await Task.Delay(100);
                    if (await IsObjectIDUnique(RndNum, SiteLayout).ConfigureAwait(true))
                    {
                        IsUnique = true;
                        intNewObjectID = RndNum;
                    }
                    else
                    {
                        RndNum = rnd.Next(1, 999999);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            return intNewObjectID;
        }
        /// <summary>
        /// Clears or creates the shared SiteObjectsFound buffer, searches by ID and reports unique
        /// when nothing was found. The buffer is set to null afterwards, so code that reads
        /// SiteObjectsFound after this call sees null.
        /// </summary>
        public async Task<bool> IsObjectIDUnique(int ObjectID, ObservableCollection<SiteObject> siteObjects)
        {
            bool IsUnique = true;
            try
            {
                if (SiteObjectsFound != null)
                {
                    SiteObjectsFound.Clear();
                }
                else
                {
                    SiteObjectsFound = new ObservableCollection<SiteObject>();
                }
                await FindSiteObject(ObjectID, siteObjects);
                if (SiteObjectsFound != null)
                {
                    if (SiteObjectsFound.Count >= 1)
                    {
                        IsUnique = false;
                    }
                    SiteObjectsFound = null;
                }

            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            return IsUnique;
        }
        /// <summary>
        /// Adds matching entries to SiteObjectsFound, searching siteObjects and their children
        /// depth-first. A positive ObjectID matches by ID only; otherwise devices are matched by
        /// MAC, then hostname, then IP address, moving to the next key only when the current one is
        /// missing or blank on either side. IsMatched is local to each call, so a match stops
        /// further matching at that level but not in the caller's loop. IgnoreIsMatched keeps
        /// collecting so that every entry sharing an ID is found.
        /// </summary>
        public async Task FindSiteObject(int ObjectID, ObservableCollection<SiteObject> siteObjects, string MACAddress = "", string Hostname = "", string IPaddress = "", bool IgnoreIsMatched = false)
        {
            bool IsMatched = false;
            try
            {
                foreach (SiteObject CurrentSiteObject in siteObjects)
                {
                    if (ObjectID > 0 && IsMatched == false)
                    {
                        if (CurrentSiteObject.SiteObjectID == ObjectID)
                        {
                            if (SiteObjectsFound == null)
                            {
                                SiteObjectsFound = new ObservableCollection<SiteObject>();
                            }
                            SiteObjectsFound.Add(CurrentSiteObject);
                            if (!IgnoreIsMatched)
                            {
                                IsMatched = true;
                            }
                        }
                    }
                    else
                    {
                        if (CurrentSiteObject.IsFolder == false && IsMatched == false)
                        {
                            if (CurrentSiteObject.MAC != null && MACAddress != null)
                            {
                                if (CurrentSiteObject.MAC.Trim() != "" && MACAddress.Trim() != "")
                                {
                                    // Colons and dashes are removed before comparing, so
                                    // "00:1A:2B:3C:4D:5E", "00-1A-2B-3C-4D-5E" and "001A2B3C4D5E"
                                    // are all equal. Letter case still matters.
                                    if (CurrentSiteObject.MAC.Replace(":", "").Replace("-", "") == MACAddress.Replace(":", "").Replace("-", ""))
                                    {
                                        if (SiteObjectsFound == null)
                                        {
                                            SiteObjectsFound = new ObservableCollection<SiteObject>();
                                        }
                                        SiteObjectsFound.Add(CurrentSiteObject);
                                        if (!IgnoreIsMatched)
                                        {
                                            IsMatched = true;
                                        }
                                    }
                                }
                                else if (CurrentSiteObject.Hostname != null && Hostname != null)
                                {
                                    // Reached when both MAC fields exist but one of them is blank,
                                    // so hostname is tried next.
                                    if (CurrentSiteObject.Hostname.Trim() != "" && Hostname.Trim() != "")
                                    {
                                        if (CurrentSiteObject.Hostname.Replace(":", "").Replace("-", "") == Hostname.Replace(":", "").Replace("-", ""))
                                        {
                                            if (SiteObjectsFound == null)
                                            {
                                                SiteObjectsFound = new ObservableCollection<SiteObject>();
                                            }
                                            SiteObjectsFound.Add(CurrentSiteObject);
                                            if (!IgnoreIsMatched)
                                            {
                                                IsMatched = true;
                                            }
                                        }
                                    }
                                    else if (CurrentSiteObject.IPaddress != null && IPaddress != null)
                                    {
                                        if (CurrentSiteObject.IPaddress.Trim() != "" && IPaddress.Trim() != "")
                                        {
                                            if (CurrentSiteObject.IPaddress.Trim() == IPaddress.Trim())
                                            {
                                                if (SiteObjectsFound == null)
                                                {
                                                    SiteObjectsFound = new ObservableCollection<SiteObject>();
                                                }
                                                SiteObjectsFound.Add(CurrentSiteObject);
                                                if (!IgnoreIsMatched)
                                                {
                                                    IsMatched = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (CurrentSiteObject.IPaddress != null && IPaddress != null)
                                {
                                    // Reached when both MACs exist, one is blank and a hostname is
                                    // missing on one side, so the search falls through to the IP
                                    // address.
                                    if (CurrentSiteObject.IPaddress.Trim() != "" && IPaddress.Trim() != "")
                                    {
                                        if (CurrentSiteObject.IPaddress.Trim() == IPaddress.Trim())
                                        {
                                            if (SiteObjectsFound == null)
                                            {
                                                SiteObjectsFound = new ObservableCollection<SiteObject>();
                                            }
                                            SiteObjectsFound.Add(CurrentSiteObject);
                                            if (!IgnoreIsMatched)
                                            {
                                                IsMatched = true;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (CurrentSiteObject.Hostname != null && Hostname != null)
                            {
                                // Reached when either side has no MAC at all.
                                if (CurrentSiteObject.Hostname.Trim() != "" && Hostname.Trim() != "")
                                {
                                    if (CurrentSiteObject.Hostname.Replace(":", "").Replace("-", "") == Hostname.Replace(":", "").Replace("-", ""))
                                    {
                                        if (SiteObjectsFound == null)
                                        {
                                            SiteObjectsFound = new ObservableCollection<SiteObject>();
                                        }
                                        SiteObjectsFound.Add(CurrentSiteObject);
                                        IsMatched = true;
                                    }
                                }
                                else if (CurrentSiteObject.IPaddress != null && IPaddress != null)
                                {
                                    if (CurrentSiteObject.IPaddress.Trim() != "" && IPaddress.Trim() != "")
                                    {
                                        if (CurrentSiteObject.IPaddress.Trim() == IPaddress.Trim())
                                        {
                                            if (SiteObjectsFound == null)
                                            {
                                                SiteObjectsFound = new ObservableCollection<SiteObject>();
                                            }
                                            SiteObjectsFound.Add(CurrentSiteObject);
                                            if (!IgnoreIsMatched)
                                            {
                                                IsMatched = true;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (CurrentSiteObject.IPaddress != null && IPaddress != null)
                            {
                                if (CurrentSiteObject.IPaddress.Trim() != "" && IPaddress.Trim() != "")
                                {
                                    if (CurrentSiteObject.IPaddress.Trim() == IPaddress.Trim())
                                    {
                                        if (SiteObjectsFound == null)
                                        {
                                            SiteObjectsFound = new ObservableCollection<SiteObject>();
                                        }
                                        SiteObjectsFound.Add(CurrentSiteObject);
                                        IsMatched = true;
                                    }
                                }
                            }
                        }
                    }

                    // Descends into children only while nothing has matched at this level, so
                    // after a match the subtrees of the remaining siblings are skipped.
                    if (CurrentSiteObject.SiteObjects != null && IsMatched == false)
                    {
                        if (CurrentSiteObject.SiteObjects.Count > 0)
                        {
                            await FindSiteObject(ObjectID, CurrentSiteObject.SiteObjects, MACAddress, Hostname, IPaddress, IgnoreIsMatched);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Adds NewObject to the tree, under the folder with ParentFolderID or at the root when
        /// that ID is not positive, assigning an ID and an image when missing. Siblings stay
        /// ordered because the object is inserted before the first entry that compares greater.
        /// Folders are placed by Name, and devices by Hostname when DeviceDisplayOrder is 1,
        /// otherwise by Name. The comparison uses the culture-aware String.CompareTo.
        /// </summary>
        public async Task AddSiteObject(int ParentFolderID, ObservableCollection<SiteObject> siteObjects, SiteObject NewObject)
        {
            try
            {
                bool IsValidObject = false;
                if (NewObject.IsFolder == false)
                {
                    // A device is accepted when any of name, type or IP address is set. A null
                    // name or IP address is not equal to "" and so also counts as set.
                    if (NewObject.Name != "" || NewObject.DeviceType != 0 || NewObject.IPaddress != "")
                    {
                        IsValidObject = true;
                    }
                }
                else
                {
                    if (NewObject.Name != "")
                    {
                        IsValidObject = true;
                    }
                }

                if (IsValidObject)
                {
                    // A non-positive ID means unassigned. NewObjectID can pause 100 ms for each
                    // attempt.
                    if (NewObject.SiteObjectID <= 0)
                    {
                        NewObject.SiteObjectID = await NewObjectID();
                    }

                    if (NewObject.ImageSource == null || NewObject.ImageSource == "")
                    {
                        if (NewObject.IsFolder == true)
                        { NewObject.ImageSource = @"/SydaVex Universal Device Application;component/folder-blue.png"; }
                        else
                        {
                            string image = "Generic Device";
                            if (NewObject.Model != null)
                            {
                                // The model name decides the image for the GSC and GRC families
                                // and for one part number. Other models, and missing models, fall
                                // back to an image chosen by DeviceType, and unlisted types get
                                // "Generic Device". For example, model "GSC1400" uses its first
                                // four characters to give "GSC1x00-Device", while "GRC600" shares
                                // the "GSCDB" image.
                                if (NewObject.Model.Contains("GSC") || NewObject.Model.Contains("GRC") || NewObject.Model.Contains("319-02-HZ00200"))
                                {
                                    if (NewObject.Model == "GSCDB" || NewObject.Model == "GRC600")
                                    {
                                        image = "GSCDB";
                                    }
                                    else if (NewObject.Model == "GRC600SS")
                                    {
                                        image = "GRC600SS";
                                    }
                                    else if (NewObject.Model == "319-02-HZ00200")
                                    {
                                        image = "GSC1x00-Device";
                                    }
                                    else
                                    {
                                        image = NewObject.Model.Substring(0, 4) + "x00-Device";
                                    }

                                }
                                else
                                {
                                    if (NewObject.DeviceType == 2)
                                        image = "SP2PPI-Device";
                                    if (NewObject.DeviceType == 3)
                                        image = "VoIPDistAmp-Device";
                                    if (NewObject.DeviceType == 4)
                                        image = "Media-Server-Device";
                                    if (NewObject.DeviceType == 5)
                                        image = "IPSpeaker-Device";
                                    if (NewObject.DeviceType == 6)
                                        image = "SP2-Device";
                                    if (NewObject.DeviceType == 7)
                                        image = "SVS-Device";
                                    if (NewObject.DeviceType == 8)
                                        image = "SP2FIBER-Device";
                                }
                            }
                            else
                            {
                                if (NewObject.DeviceType == 2)
                                    image = "SP2PPI-Device";
                                if (NewObject.DeviceType == 3)
                                    image = "VoIPDistAmp-Device";
                                if (NewObject.DeviceType == 4)
                                    image = "Media-Server-Device";
                                if (NewObject.DeviceType == 5)
                                    image = "IPSpeaker-Device";
                                if (NewObject.DeviceType == 6)
                                    image = "SP2-Device";
                                if (NewObject.DeviceType == 7)
                                    image = "SVS-Device";
                                if (NewObject.DeviceType == 8)
                                    image = "SP2FIBER-Device";
                            }
                            // The result is a pack URI into the application's own resources, such
                            // as .../component/SP2-Device.png for DeviceType 6.
                            NewObject.ImageSource = @"/SydaVex Universal Device Application;component/" + image + ".png";
                            NewObject.IsExpanded = false;
                        }
                    }


                    int counter = 0;
                    // Only the current level is scanned for the parent. When the parent is
                    // elsewhere, each child that has children is searched recursively with the
                    // same arguments.
                    if (ParentFolderID > 0)
                    {
                        foreach (SiteObject CurrentSiteObject in siteObjects)
                        {
                            if (CurrentSiteObject.SiteObjectID == ParentFolderID)
                            {
                                if (CurrentSiteObject.SiteObjects == null)
                                {
                                    CurrentSiteObject.SiteObjects = new ObservableCollection<SiteObject>();
                                }
                                // An empty parent takes the object directly, and the method
                                // returns without raising OnSiteLayoutChanged; the other
                                // insert-and-return paths below do the same.
                                if (CurrentSiteObject.SiteObjects.Count == 0)
                                {
                                    CurrentSiteObject.SiteObjects.Add(NewObject);
                                    return;
                                }
                                else
                                {

                                    if (NewObject.IsFolder)
                                    {
                                        foreach (SiteObject CurrentSite in CurrentSiteObject.SiteObjects)
                                        {

                                            // Insertion example: the siblings are "Alpha", "Gate"
                                            // and "Zulu" and the new folder is "Lobby". Lobby
                                            // compares greater than the first two, so counter
                                            // reaches 2 and Lobby is inserted before Zulu. When
                                            // nothing compares greater, the object is appended.
                                            // Returning right after Insert avoids changing the
                                            // collection while the foreach is still running.
                                            if (NewObject.Name.CompareTo(CurrentSite.Name) < 0)
                                            {
                                                CurrentSiteObject.SiteObjects.Insert(counter, NewObject);
                                                return;
                                            }
                                            counter++;
                                        }
                                        CurrentSiteObject.SiteObjects.Add(NewObject);
                                        return;
                                    }
                                    else
                                    {
                                        foreach (SiteObject CurrentSite in CurrentSiteObject.SiteObjects)
                                        {
                                            if (DeviceDisplayOrder == 1)
                                            {
                                                if (NewObject.Hostname == null)
                                                {
                                                    // A null hostname is replaced with an empty string,
                                                    // which sorts before every non-empty hostname.
                                                    NewObject.Hostname = "";
                                                }
                                                if (NewObject.Hostname.CompareTo(CurrentSite.Hostname) < 0)
                                                {
                                                    CurrentSiteObject.SiteObjects.Insert(counter, NewObject);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                if (NewObject.Name == null)
                                                {
                                                    NewObject.Name = "";
                                                }
                                                if (NewObject.Name.CompareTo(CurrentSite.Name) < 0)
                                                {
                                                    CurrentSiteObject.SiteObjects.Insert(counter, NewObject);
                                                    return;
                                                }
                                            }

                                            counter++;
                                        }
                                        CurrentSiteObject.SiteObjects.Add(NewObject);
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                if (CurrentSiteObject.SiteObjects != null)
                                {
                                    if (CurrentSiteObject.SiteObjects.Count > 0)
                                    {
                                        await AddSiteObject(ParentFolderID, CurrentSiteObject.SiteObjects, NewObject);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Repeats the validity test from above for the root path.
                        if (NewObject.IsFolder == false)
                        {
                            if (NewObject.Name != "" || NewObject.DeviceType != 0 || NewObject.IPaddress != "")
                            {
                                IsValidObject = true;
                            }
                        }
                        else
                        {
                            if (NewObject.Name != "")
                            {
                                IsValidObject = true;
                            }
                        }

                        if (IsValidObject)
                        {
                            // Root inserts always go into SiteLayout[0], whatever collection was
                            // passed as siteObjects.
                            if (SiteLayout[0].SiteObjects == null)
                            {
                                SiteLayout[0].SiteObjects = new ObservableCollection<SiteObject>();
                            }
                            if (SiteLayout[0].SiteObjects.Count == 0)
                            {
                                SiteLayout[0].SiteObjects.Add(NewObject);
                            }
                            else
                            {
                                foreach (SiteObject CurrentSiteObject in SiteLayout[0].SiteObjects)
                                {
                                    if (DeviceDisplayOrder == 1)
                                    {
                                        if (NewObject.Hostname == null)
                                        {
                                            NewObject.Hostname = "";
                                        }
                                        if (NewObject.Hostname.CompareTo(CurrentSiteObject.Hostname) < 0)
                                        {
                                            SiteLayout[0].SiteObjects.Insert(counter, NewObject);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        if (NewObject.Name == null)
                                        {
                                            NewObject.Name = "";
                                        }
                                        if (NewObject.Name.CompareTo(CurrentSiteObject.Name) < 0)
                                        {
                                            SiteLayout[0].SiteObjects.Insert(counter, NewObject);
                                            return;
                                        }
                                    }
                                    counter++;
                                }
                                SiteLayout[0].SiteObjects.Add(NewObject);
                            }
                        }

                    }


                    // Inserts that return early skip this event. It fires when the object was
                    // added to an empty root or appended at the root, and in enclosing calls whose
                    // loop finished after a recursive search.
                    OnSiteLayoutChanged.Invoke();
                }


            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }

        }
        /// <summary>
        /// Compares every device in siteObjects and below with DeviceInQuestion. Another entry with
        /// the same MAC, or with the same hostname when MACs are unavailable, is flagged for
        /// removal. An entry with the same MAC and the same ID is flagged only when the whole
        /// layout holds more than one object with that ID. Separately, reachable devices that share
        /// the device's IP address get an IP warning, and the others are queued to have the warning
        /// cleared.
        /// </summary>
        public async Task FindDuplicateDevices(ObservableCollection<SiteObject> siteObjects, SiteObject DeviceInQuestion)
        {
            try
            {
                foreach (SiteObject CurrentSiteObject in siteObjects)
                {
                    if (CurrentSiteObject.IsFolder == false)
                    {
                        if (CurrentSiteObject.MAC != null && DeviceInQuestion.MAC != null)
                        {
                            if (CurrentSiteObject.MAC.Trim() != "" && DeviceInQuestion.MAC.Trim() != "")
                            {
                                // Different IDs with the same normalized MAC mean the same
                                // hardware appears twice, and the other entry, not
                                // DeviceInQuestion, is flagged. ProcessDuplicateDevices does not
                                // check entries that are already flagged, so the entry visited
                                // first survives and its twin is flagged.
                                if (CurrentSiteObject.MAC.Replace(":", "").Replace("-", "") == DeviceInQuestion.MAC.Replace(":", "").Replace("-", "") && CurrentSiteObject.SiteObjectID != DeviceInQuestion.SiteObjectID)
                                {
                                    DevicesToRemove.Add(CurrentSiteObject.SiteObjectID);
                                    CurrentSiteObject.FlagForDelete = true;
                                    OnCustomDebugger.Invoke(CurrentSiteObject.Name + " [" + CurrentSiteObject.IPaddress + "] is a duplicate!! " + CurrentSiteObject.SiteObjectID.ToString() + "/" + DeviceInQuestion.SiteObjectID.ToString());
                                }
                                else if (CurrentSiteObject.MAC.Replace(":", "").Replace("-", "") == DeviceInQuestion.MAC.Replace(":", "").Replace("-", "") && CurrentSiteObject.SiteObjectID == DeviceInQuestion.SiteObjectID)
                                {
                                    if (SiteObjectsFound != null)
                                    {
                                        SiteObjectsFound.Clear();
                                    }
                                    else
                                    {
                                        SiteObjectsFound = new ObservableCollection<SiteObject>();
                                    }
                                    // Searches the whole layout with IgnoreIsMatched set, counting
                                    // every object that carries this ID; 2 or more means the ID
                                    // itself is duplicated. The shared buffer is cleared first and
                                    // set to null afterwards.
                                    await FindSiteObject(CurrentSiteObject.SiteObjectID, SiteLayout, "", "", "", true);
                                    if (SiteObjectsFound != null)
                                    {
                                        if (SiteObjectsFound.Count > 1)
                                        {
                                            DevicesToRemove.Add(CurrentSiteObject.SiteObjectID);
                                            CurrentSiteObject.FlagForDelete = true;
                                            OnCustomDebugger.Invoke(CurrentSiteObject.Name + " [" + CurrentSiteObject.IPaddress + "] is a duplicate WITH identical IDs!! " + CurrentSiteObject.SiteObjectID.ToString() + "/" + DeviceInQuestion.SiteObjectID.ToString());
                                        }
                                        SiteObjectsFound = null;
                                    }
                                }
                            }
                            else if (CurrentSiteObject.Hostname != null && DeviceInQuestion.Hostname != null)
                            {
                                // Hostnames are compared after removing colons and dashes, the
                                // same normalization used for MACs.
                                if (CurrentSiteObject.Hostname.Trim() != "" && DeviceInQuestion.Hostname.Trim() != "" && CurrentSiteObject.Hostname.Replace(":", "").Replace("-", "") == DeviceInQuestion.Hostname.Replace(":", "").Replace("-", "") && CurrentSiteObject.SiteObjectID != DeviceInQuestion.SiteObjectID)
                                {
                                    DevicesToRemove.Add(CurrentSiteObject.SiteObjectID);
                                    CurrentSiteObject.FlagForDelete = true;
                                }
                            }
                        }
                        else if (CurrentSiteObject.Hostname != null && DeviceInQuestion.Hostname != null)
                        {
                            if (CurrentSiteObject.Hostname.Trim() != "" && DeviceInQuestion.Hostname.Trim() != "" && CurrentSiteObject.Hostname.Replace(":", "").Replace("-", "") == DeviceInQuestion.Hostname.Replace(":", "").Replace("-", "") && CurrentSiteObject.SiteObjectID != DeviceInQuestion.SiteObjectID)
                            {
                                DevicesToRemove.Add(CurrentSiteObject.SiteObjectID);
                                CurrentSiteObject.FlagForDelete = true;
                            }
                        }
                        // Status 999 marks devices judged out of service elsewhere in this class,
                        // so they neither raise nor receive IP warnings. IPAddress.Parse throws on
                        // text that is not an address, which sends the rest of this level's scan
                        // to the catch.
                        if (CurrentSiteObject.Status != 999 && DeviceInQuestion.Status != 999 && CurrentSiteObject.IPaddress != null && DeviceInQuestion.IPaddress != null && CurrentSiteObject.IPaddress.Trim() != "" && DeviceInQuestion.IPaddress.Trim() != "")
                        {
                            IPAddress A = IPAddress.Parse(CurrentSiteObject.IPaddress);
                            IPAddress B = IPAddress.Parse(DeviceInQuestion.IPaddress);
                            // The warning is set directly on the object here and is also queued,
                            // so WarnDevicesWithDuplicateIPAddresses can later push it through
                            // UpdateDiscoveredSiteObject.
                            CurrentSiteObject.IPAddressWarning = (A.Equals(B)) && (CurrentSiteObject.SiteObjectID != DeviceInQuestion.SiteObjectID);

                            if (CurrentSiteObject.IPAddressWarning == true)
                            {
                                DevicesWithWarning.Add(CurrentSiteObject.SiteObjectID);
                            }
                            else
                            {
                                // For a different address, the ID is queued for clearing, once per
                                // ID. The entry being compared with itself is skipped.
                                if (CurrentSiteObject.SiteObjectID != DeviceInQuestion.SiteObjectID && !DevicesToUnwarn.Contains(CurrentSiteObject.SiteObjectID))
                                {
                                    DevicesToUnwarn.Add(CurrentSiteObject.SiteObjectID);
                                }
                            }
                        }
                    }
                    if (CurrentSiteObject.SiteObjects != null)
                    {
                        if (CurrentSiteObject.SiteObjects.Count > 0)
                        {
                            await FindDuplicateDevices(CurrentSiteObject.SiteObjects, DeviceInQuestion);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Queues every device whose Status is 999 for removal and marks it FlagForDelete, walking
        /// all levels. RemoveDesignatedDevices performs the actual removal.
        /// </summary>
        public async Task FindUnavailableDevices(ObservableCollection<SiteObject> siteObjects)
        {
            try
            {
                foreach (SiteObject CurrentSiteObject in siteObjects)
                {
                    if (CurrentSiteObject.IsFolder == false)
                    {
                        if (CurrentSiteObject.Status == 999)
                        {
                            DevicesToRemove.Add(CurrentSiteObject.SiteObjectID);
                            CurrentSiteObject.FlagForDelete = true;
                        }
                    }
                    if (CurrentSiteObject.SiteObjects != null)
                    {
                        if (CurrentSiteObject.SiteObjects.Count > 0)
                        {
                            await FindUnavailableDevices(CurrentSiteObject.SiteObjects);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Removes each queued ID from wherever it sits in SiteLayout and clears the queue. One
        /// OnSiteLayoutChanged is raised for the batch, in addition to the event RemoveSiteObject
        /// raises for each removal. A queued ID that no longer exists is skipped silently.
        /// </summary>
        public async Task RemoveDesignatedDevices()
        {
            try
            {
                if (DevicesToRemove != null)
                {
                    foreach (int SiteID in DevicesToRemove)
                    {
                        await RemoveSiteObject(SiteID, SiteLayout);
                    }
                    OnSiteLayoutChanged.Invoke();
                    DevicesToRemove.Clear();
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Applies the warning flag to each queued ID through SetIPAddressWarning, raises one
        /// layout-changed event and clears the queue.
        /// </summary>
        public async Task WarnDevicesWithDuplicateIPAddresses()
        {
            try
            {
                if (DevicesWithWarning != null)
                {
                    foreach (int WarnDevice in DevicesWithWarning)
                    {
                        await SetIPAddressWarning(WarnDevice, SiteLayout, true);
                    }
                    OnSiteLayoutChanged.Invoke();
                    DevicesWithWarning.Clear();
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Clears the warning flag for each queued ID in the same way, then raises one event and
        /// empties the queue.
        /// </summary>
        public async Task UnwarnDevicesWithDuplicateIPAddresses()
        {
            try
            {
                if (DevicesToUnwarn != null)
                {
                    foreach (int UnwarnDevice in DevicesToUnwarn)
                    {
                        await SetIPAddressWarning(UnwarnDevice, SiteLayout, false);
                    }
                    OnSiteLayoutChanged.Invoke();
                    DevicesToUnwarn.Clear();
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Prepares one folder for display, and recursively everything below it. It sets folder
        /// status codes from their device counts, refreshes each device's unknown-state flag, sizes
        /// six columns from the longest text among the folder's direct devices, and sorts children
        /// with folders first and then by Name. The recursive calls pass no flag, so each folder
        /// resets the shared widths and its children get widths from their own siblings only.
        /// Passing IsTransparentFolders as true skips the reset for the top call, so widths carry
        /// over from earlier values.
        /// </summary>
        public async Task SortSiteObjects(SiteObject ParentObject, bool IsTransparentFolders = false)
        {
            try
            {
                if (IsTransparentFolders == false)
                {
                    CDV_maxcolwidth1 = 0;
                    CDV_maxcolwidth2 = 0;
                    CDV_maxcolwidth3 = 0;
                    CDV_maxcolwidth4 = 0;
                    CDV_maxcolwidth5 = 0;
                    CDV_maxcolwidth6 = 0;
                }
                // The width estimate is 8.43 pixels per character; for example, a 10-character
                // name needs 84.3.
                double charWidth = 8.43;

                if (ParentObject.IsFolder)
                {
                    if (IsTransparentFoldersEnabled)
                    {
                        // Folder status encodes the number of direct devices as 1000 plus the
                        // count, or 2000 plus the count when transparent folders are on. A folder
                        // with 3 devices and 2 subfolders gets 1003 or 2003.
                        ParentObject.Status = 2000 + DeviceCount(ParentObject.SiteObjects);
                    }
                    else
                    {
                        ParentObject.Status = 1000 + DeviceCount(ParentObject.SiteObjects);
                    }
                }

                if (ParentObject.SiteObjects != null)
                {


                    foreach (SiteObject child in ParentObject.SiteObjects)
                    {
                        if (child.IsFolder == false)
                        {
                            // A device with a null Name throws here, and the catch ends the whole
                            // call for this folder.
                            if (child.Name.Length * charWidth > CDV_maxcolwidth1)
                            {
                                CDV_maxcolwidth1 = child.Name.Length * charWidth;
                            }
                            if (child.Hostname != null && child.Hostname.Length * charWidth > CDV_maxcolwidth2)
                            {
                                CDV_maxcolwidth2 = child.Hostname.Length * charWidth;
                            }
                            // Model text gets 13.43 pixels per character, so a 7-character model
                            // needs 94.01.
                            if (child.Model != null && child.Model.Length * (charWidth + 5) > CDV_maxcolwidth3)
                            {
                                CDV_maxcolwidth3 = child.Model.Length * (charWidth + 5);
                            }
                            if (child.MAC != null && child.MAC.Length * charWidth > CDV_maxcolwidth4)
                            {
                                CDV_maxcolwidth4 = child.MAC.Length * charWidth;
                            }
                            if (child.IPaddress != null && child.IPaddress.Length * charWidth > CDV_maxcolwidth5)
                            {
                                CDV_maxcolwidth5 = child.IPaddress.Length * charWidth;
                            }
                            if (child.FirmwareVersion != null && child.FirmwareVersion.Length * charWidth > CDV_maxcolwidth6)
                            {
                                CDV_maxcolwidth6 = child.FirmwareVersion.Length * charWidth;
                            }
                        }
                    }



                    foreach (SiteObject child in ParentObject.SiteObjects)
                    {
                        // IsCopying survives only while a cut-and-paste is in progress.
                        if (child.IsCopying == true && IsCuttingAndPasting == false)
                        {
                            child.IsCopying = false;
                        }
                        if (child.IsFolder == false)
                        {
                            // Entries with Status 4 and entries being copied are never marked
                            // unknown. Others become unknown with Status 999 when they have been
                            // silent too long, or unknown when their Status is 99 or more.
                            if (child.IsCopying == false && child.Status != 4) // Not Copying & Not in System Error
                            {
                                if (IsPossiblyOutOfService(child))
                                {
                                    child.IsUnknownState = true;
                                    child.Status = 999;
                                }
                                else
                                {
                                    if (child.Status < 99)
                                    {
                                        child.IsUnknownState = false;
                                    }
                                    else
                                    {
                                        child.IsUnknownState = true;
                                    }
                                }
                            }
                            else
                            {
                                child.IsUnknownState = false;
                            }
                        }
                        else
                        {
                            if (IsTransparentFoldersEnabled)
                            {
                                child.Status = 2000 + DeviceCount(child.SiteObjects);
                            }
                            else
                            {
                                child.Status = 1000 + DeviceCount(child.SiteObjects);
                            }
                        }

                        // Every child, folders included, gets the widths computed from this
                        // folder's devices, so the rows line up.
                        child.ColWidth1 = new GridLength(CDV_maxcolwidth1, GridUnitType.Pixel);
                        child.ColWidth2 = new GridLength(CDV_maxcolwidth2, GridUnitType.Pixel);
                        child.ColWidth3 = new GridLength(CDV_maxcolwidth3, GridUnitType.Pixel);
                        child.ColWidth4 = new GridLength(CDV_maxcolwidth4, GridUnitType.Pixel);
                        child.ColWidth5 = new GridLength(CDV_maxcolwidth5, GridUnitType.Pixel);
                        child.ColWidth6 = new GridLength(CDV_maxcolwidth6, GridUnitType.Pixel);
                    }

                    // Sorting builds a new collection and assigns it, which replaces any instance
                    // a view was bound to. The recursion then runs over the sorted children.
                    var sorted = ParentObject.SiteObjects.OrderByDescending(obj => obj.IsFolder).ThenBy(obj => obj.Name);
                    if (sorted != null)
                    {
                        ParentObject.SiteObjects = new ObservableCollection<SiteObject>(sorted);
                    }
                    foreach (SiteObject child in ParentObject.SiteObjects)
                    {
                        await SortSiteObjects(child);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Counts only direct children that are not folders, so devices in subfolders are not
        /// included. A null collection counts as 0.
        /// </summary>
        public int DeviceCount(ObservableCollection<SiteObject> folder)
        {
            int result = 0;
            try
            {
                if (folder != null)
                {
                    foreach (SiteObject child in folder)
                    {
                        if (!child.IsFolder)
                        {
                            result++;
                        }
                    }
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            return result;
        }
        /// <summary>
        /// Sizes the six columns across a flat list of devices using the same character widths as
        /// SortSiteObjects. It starts from the current widths without resetting them, so widths can
        /// only grow, and every item in the list then gets the same widths.
        /// </summary>
        public async Task OverrideColumnWidths(ObservableCollection<SiteObject> FlatListOfDevices)
        {
            try
            {
                double charWidth = 8.43;

                foreach (SiteObject child in FlatListOfDevices)
                {
                    if (child.IsFolder == false)
                    {
                        if (child.Name.Length * charWidth > CDV_maxcolwidth1)
                        {
                            CDV_maxcolwidth1 = child.Name.Length * charWidth;
                        }
                        if (child.Hostname != null && child.Hostname.Length * charWidth > CDV_maxcolwidth2)
                        {
                            CDV_maxcolwidth2 = child.Hostname.Length * charWidth;
                        }
                        if (child.Model != null && child.Model.Length * (charWidth + 5) > CDV_maxcolwidth3)
                        {
                            CDV_maxcolwidth3 = child.Model.Length * (charWidth + 5);
                        }
                        if (child.MAC != null && child.MAC.Length * charWidth > CDV_maxcolwidth4)
                        {
                            CDV_maxcolwidth4 = child.MAC.Length * charWidth;
                        }
                        if (child.IPaddress != null && child.IPaddress.Length * charWidth > CDV_maxcolwidth5)
                        {
                            CDV_maxcolwidth5 = child.IPaddress.Length * charWidth;
                        }
                        if (child.FirmwareVersion != null && child.FirmwareVersion.Length * charWidth > CDV_maxcolwidth6)
                        {
                            CDV_maxcolwidth6 = child.FirmwareVersion.Length * charWidth;
                        }
                    }
                }

                foreach (SiteObject child in FlatListOfDevices)
                {
                    child.ColWidth1 = new GridLength(CDV_maxcolwidth1, GridUnitType.Pixel);
                    child.ColWidth2 = new GridLength(CDV_maxcolwidth2, GridUnitType.Pixel);
                    child.ColWidth3 = new GridLength(CDV_maxcolwidth3, GridUnitType.Pixel);
                    child.ColWidth4 = new GridLength(CDV_maxcolwidth4, GridUnitType.Pixel);
                    child.ColWidth5 = new GridLength(CDV_maxcolwidth5, GridUnitType.Pixel);
                    child.ColWidth6 = new GridLength(CDV_maxcolwidth6, GridUnitType.Pixel);
                }

                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Returns the object whose SiteObjects directly contain the given ID, searching
        /// depth-first from SiteFolder. A non-positive ID, or no match, gives null. After a
        /// recursive call finds the parent, later siblings are skipped through the null check, and
        /// the result is returned when the loop ends.
        /// </summary>
        public async Task<SiteObject> FindDeviceParent(int ObjectID, SiteObject SiteFolder)
        {
            SiteObject FoundFolder = null;
            try
            {
                if (ObjectID > 0)
                {
                    if (SiteFolder.SiteObjects != null)
                    {
                        foreach (SiteObject CurrentSiteObject in SiteFolder.SiteObjects)
                        {
                            if (FoundFolder == null)
                            {
                                if (CurrentSiteObject.SiteObjectID == ObjectID)
                                {
                                    FoundFolder = SiteFolder;
                                    return FoundFolder;
                                }
                                else
                                {
                                    if (CurrentSiteObject.SiteObjects != null)
                                    {
                                        if (CurrentSiteObject.SiteObjects.Count > 0)
                                        {
                                            FoundFolder = await FindDeviceParent(ObjectID, CurrentSiteObject);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            return FoundFolder;
        }
        /// <summary>
        /// Finds the entry with ObjectID anywhere under siteObjects and overwrites its fields from
        /// either a discovery reply or another SiteObject. When ObjectID is positive, devices with
        /// other IDs that are not being copied get a silence check like SortSiteObjects', so a call
        /// can also mark stale devices with Status 999. Each recursive call passes only one of the
        /// two sources.
        /// </summary>
        public async Task UpdateDiscoveredSiteObject(int ObjectID, ObservableCollection<SiteObject> siteObjects, DiscoveryReplyData discoveryReplyData = null, SiteObject UpdatedSiteObject = null)
        {
            try
            {

                bool WasRenamed = false;
                int CurrentObjectIndex = 0;
                int NewObjectIndex = 0;
                int siteObjectIndex = 0;

                foreach (SiteObject CurrentSiteObject in siteObjects)
                {
                    if (ObjectID > 0)
                    {
                        if (CurrentSiteObject.SiteObjectID == ObjectID)
                        {
                            if (discoveryReplyData != null)
                            {
                                if (CurrentSiteObject.Name != discoveryReplyData.Name || CurrentSiteObject.Hostname != discoveryReplyData.Hostname)
                                {
                                    WasRenamed = true;
                                }
                                CurrentSiteObject.DeviceNameLine1 = discoveryReplyData.DeviceNameLine1;
                                CurrentSiteObject.DeviceNameLine2 = discoveryReplyData.DeviceNameLine2;
                                CurrentSiteObject.DeviceType = discoveryReplyData.DeviceType;
                                CurrentSiteObject.Hostname = discoveryReplyData.Hostname;
                                CurrentSiteObject.IPaddress = discoveryReplyData.IPaddress;
                                CurrentSiteObject.MAC = discoveryReplyData.MAC;
                                CurrentSiteObject.Model = discoveryReplyData.Model;
                                CurrentSiteObject.Name = discoveryReplyData.Name;
                                CurrentSiteObject.Port = discoveryReplyData.Port;
                                // A reply without a MAC gets Status 99 and the unknown flag.
                                // IsPossiblyOutOfService then times such a device against
                                // AutoDiscoveryInterval instead of the fixed 30 seconds.
                                if (discoveryReplyData.MAC == null)
                                {
                                    CurrentSiteObject.Status = 99;
                                    CurrentSiteObject.IsUnknownState = true;
                                }
                                else
                                {
                                    CurrentSiteObject.Status = discoveryReplyData.Status;
                                    CurrentSiteObject.IsUnknownState = false;
                                }

                                CurrentSiteObject.FirmwareVersion = discoveryReplyData.FirmwareVersion;
                                CurrentSiteObject.SP2Master = discoveryReplyData.SP2Master;
                                CurrentSiteObject.UpdateTime = discoveryReplyData.UpdateTime;
                                // LastContact is the time the silence checks measure from.
                                CurrentSiteObject.LastContact = DateTime.Now;


                                // The image is recomputed only when the reply carries a non-empty
                                // model, using the same mapping as AddSiteObject.
                                if (discoveryReplyData.Model != "")
                                {
                                    string image = "Generic Device";
                                    if (CurrentSiteObject.Model != null)
                                    {
                                        if (CurrentSiteObject.Model.Contains("GSC") || CurrentSiteObject.Model.Contains("GRC") || CurrentSiteObject.Model.Contains("319-02-HZ00200"))
                                        {
                                            if (CurrentSiteObject.Model == "GSCDB" || CurrentSiteObject.Model == "GRC600")
                                            {
                                                image = "GSCDB";
                                            }
                                            else if (CurrentSiteObject.Model == "GRC600SS")
                                            {
                                                image = "GRC600SS";
                                            }
                                            else if (CurrentSiteObject.Model == "319-02-HZ00200")
                                            {
                                                image = "GSC1x00-Device";
                                            }
                                            else
                                            {
                                                image = CurrentSiteObject.Model.Substring(0, 4) + "x00-Device";
                                            }
                                        }
                                        else
                                        {
                                            if (CurrentSiteObject.DeviceType == 2)
                                                image = "SP2PPI-Device";
                                            if (CurrentSiteObject.DeviceType == 3)
                                                image = "VoIPDistAmp-Device";
                                            if (CurrentSiteObject.DeviceType == 4)
                                                image = "Media-Server-Device";
                                            if (CurrentSiteObject.DeviceType == 5)
                                                image = "IPSpeaker-Device";
                                            if (CurrentSiteObject.DeviceType == 6)
                                                image = "SP2-Device";
                                            if (CurrentSiteObject.DeviceType == 7)
                                                image = "SVS-Device";
                                            if (CurrentSiteObject.DeviceType == 8)
                                                image = "SP2FIBER-Device";

                                        }
                                    }
                                    else
                                    {
                                        if (CurrentSiteObject.DeviceType == 2)
                                            image = "SP2PPI-Device";
                                        if (CurrentSiteObject.DeviceType == 3)
                                            image = "VoIPDistAmp-Device";
                                        if (CurrentSiteObject.DeviceType == 4)
                                            image = "Media-Server-Device";
                                        if (CurrentSiteObject.DeviceType == 5)
                                            image = "IPSpeaker-Device";
                                        if (CurrentSiteObject.DeviceType == 6)
                                            image = "SP2-Device";
                                        if (CurrentSiteObject.DeviceType == 7)
                                            image = "SVS-Device";
                                        if (CurrentSiteObject.DeviceType == 8)
                                            image = "SP2FIBER-Device";

                                    }
                                    CurrentSiteObject.ImageSource = @"/SydaVex Universal Device Application;component/" + image + ".png";
                                    CurrentSiteObject.IsExpanded = false;
                                }

                                CurrentSiteObject.SiteObjects = null;
                                if (WasRenamed == true)
                                {
                                    CurrentObjectIndex = siteObjectIndex;
                                    if (CurrentSiteObject.SiteObjects != null)
                                    {
                                        foreach (SiteObject child in CurrentSiteObject.SiteObjects)
                                        {
                                            if (DeviceDisplayOrder == 1)
                                            {
                                                if (CurrentSiteObject.Hostname == null)
                                                {
                                                    CurrentSiteObject.Hostname = "";
                                                }
                                                if (CurrentSiteObject.Hostname.CompareTo(child.Hostname) < 0)
                                                {
                                                    CurrentSiteObject.SiteObjects.Move(CurrentObjectIndex, NewObjectIndex);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                if (CurrentSiteObject.Name == null)
                                                {
                                                    CurrentSiteObject.Name = "";
                                                }
                                                if (CurrentSiteObject.Name.CompareTo(child.Name) < 0)
                                                {
                                                    CurrentSiteObject.SiteObjects.Move(CurrentObjectIndex, NewObjectIndex);
                                                    return;
                                                }
                                            }
                                            NewObjectIndex++;
                                        }
                                    }
                                }
                            }

                            if (UpdatedSiteObject != null)
                            {
                                CurrentSiteObject.DeviceNameLine1 = UpdatedSiteObject.DeviceNameLine1;
                                CurrentSiteObject.DeviceNameLine2 = UpdatedSiteObject.DeviceNameLine2;
                                CurrentSiteObject.Hostname = UpdatedSiteObject.Hostname;
                                CurrentSiteObject.IPaddress = UpdatedSiteObject.IPaddress;
                                CurrentSiteObject.MAC = UpdatedSiteObject.MAC;
                                CurrentSiteObject.Model = UpdatedSiteObject.Model;
                                CurrentSiteObject.Name = UpdatedSiteObject.Name;
                                CurrentSiteObject.Port = UpdatedSiteObject.Port;
                                // Folders keep the source status; a device without a MAC gets
                                // Status 99 and the unknown flag.
                                if (UpdatedSiteObject.IsFolder == false && UpdatedSiteObject.MAC == null)
                                {
                                    CurrentSiteObject.Status = 99;
                                    CurrentSiteObject.IsUnknownState = true;
                                }
                                else
                                {
                                    CurrentSiteObject.Status = UpdatedSiteObject.Status;
                                    CurrentSiteObject.IsUnknownState = false;
                                }
                                // Only devices take the device-specific fields and a fresh
                                // LastContact; folders keep their children.
                                if (UpdatedSiteObject.IsFolder == false)
                                {
                                    CurrentSiteObject.LastContact = DateTime.Now;
                                    CurrentSiteObject.FirmwareVersion = UpdatedSiteObject.FirmwareVersion;
                                    CurrentSiteObject.ImageSource = UpdatedSiteObject.ImageSource;
                                    CurrentSiteObject.IsConfigFilePresent = UpdatedSiteObject.IsConfigFilePresent;
                                    CurrentSiteObject.LocalConfigDate = UpdatedSiteObject.LocalConfigDate;
                                    CurrentSiteObject.LocalConfigPath = UpdatedSiteObject.LocalConfigPath;
                                    CurrentSiteObject.SP2Master = UpdatedSiteObject.SP2Master;
                                    CurrentSiteObject.UpdateTime = UpdatedSiteObject.UpdateTime;
                                    CurrentSiteObject.IPAddressWarning = UpdatedSiteObject.IPAddressWarning;
                                    CurrentSiteObject.SiteObjects = null;
                                }
                                CurrentSiteObject.IsCopying = UpdatedSiteObject.IsCopying;
                            }
                        }
                        else
                        {
                            // Non-target devices that are not being copied are checked for
                            // silence. Unlike SortSiteObjects, this branch clears the unknown flag
                            // when the device is not stale and does not treat Status 4
                            // differently.
                            if (CurrentSiteObject.IsFolder == false)
                            {
                                if (CurrentSiteObject.IsCopying == false)
                                {
                                    if (IsPossiblyOutOfService(CurrentSiteObject))
                                    {
                                        CurrentSiteObject.IsUnknownState = true;
                                        CurrentSiteObject.Status = 999;
                                    }
                                    else
                                    {
                                        CurrentSiteObject.IsUnknownState = false;
                                    }
                                }
                                else
                                {
                                    CurrentSiteObject.IsUnknownState = false;
                                }
                            }
                        }
                    }

                    if (CurrentSiteObject.SiteObjects != null)
                    {
                        if (CurrentSiteObject.SiteObjects.Count > 0)
                        {
                            if (discoveryReplyData != null)
                            {
                                await UpdateDiscoveredSiteObject(ObjectID, CurrentSiteObject.SiteObjects, discoveryReplyData);
                            }
                            if (UpdatedSiteObject != null)
                            {
                                await UpdateDiscoveredSiteObject(ObjectID, CurrentSiteObject.SiteObjects, null, UpdatedSiteObject);
                            }
                        }
                    }
                    siteObjectIndex++;
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Decides from the time since LastContact whether a device has gone silent. Devices
        /// without a MAC use a threshold chosen by AutoDiscoveryInterval, from 35 seconds for
        /// setting 1 up to 905 for setting 5, or 0 when discovery is disabled, so then any elapsed
        /// time counts. Devices with a MAC use 30 seconds, and only when they are not already in
        /// the unknown state. Example: a device with a MAC, not unknown and last heard from 40
        /// seconds ago, returns true.
        /// </summary>
        public bool IsPossiblyOutOfService(SiteObject siteObject)
        {
            bool RetVal = false;
            try
            {
                TimeSpan span = DateTime.Now.Subtract(siteObject.LastContact);
                double UpperThresHoldTime = 0;
                if (siteObject.MAC == null)
                {
                    switch (AutoDiscoveryInterval)
                    {
                        case 1:
                            UpperThresHoldTime = 35;
                            break;
                        case 2:
                            UpperThresHoldTime = 65;
                            break;
                        case 3:
                            UpperThresHoldTime = 305;
                            break;
                        case 4:
                            UpperThresHoldTime = 605;
                            break;
                        case 5:
                            UpperThresHoldTime = 905;
                            break;
                        case (int)Views.DEVICE_DISCOVERY.DISABLED:
                            break;
                        default:
                            UpperThresHoldTime = 35;
                            break;
                    }

                    if (span.TotalSeconds > UpperThresHoldTime)
                    {
                        RetVal = true;
                    }
                    else
                    {
                        RetVal = false;
                    }
                }
                else
                {
                    UpperThresHoldTime = 30;

                    if (span.TotalSeconds > UpperThresHoldTime)
                    {
                        // A device with a MAC that is already unknown returns false, so callers
                        // that set Status 999 on a true result leave it as it is.
                        if (!siteObject.IsUnknownState)
                        {
                            RetVal = true;
                        }
                        else
                        {
                            RetVal = false;
                        }
                    }
                    else
                    {
                        RetVal = false;
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            return RetVal;
        }

        /// <summary>
        /// Sets the Name of the first entry with the ID, searching depth-first, without sanitizing
        /// the name or re-sorting. The call that finds the entry returns at once and raises no
        /// event. Each enclosing call raises OnSiteLayoutChanged when its loop ends, so a match at
        /// the top level raises none.
        /// </summary>
        public async Task RenameFolder(int ObjectID, ObservableCollection<SiteObject> siteObjects, string NewFolderName)
        {
            try
            {
                foreach (SiteObject CurrentSiteObject in siteObjects)
                {
                    if (ObjectID > 0 && CurrentSiteObject.SiteObjectID == ObjectID)
                    {
                        CurrentSiteObject.Name = NewFolderName;
                        return;
                    }
                    if (CurrentSiteObject.SiteObjects != null)
                    {
                        if (CurrentSiteObject.SiteObjects.Count > 0)
                        {
                            await RenameFolder(ObjectID, CurrentSiteObject.SiteObjects, NewFolderName);
                        }
                    }
                }
                OnSiteLayoutChanged.Invoke();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Removes the entry with ObjectID from whichever collection holds it. The index is
        /// recorded during the loop and RemoveAt runs afterwards, because removing inside the
        /// foreach would break the enumerator. Once a match is seen at a level, the subtrees of
        /// later siblings are not searched, and if several siblings share the ID, the last one is
        /// removed.
        /// </summary>
        public async Task RemoveSiteObject(int ObjectID, ObservableCollection<SiteObject> siteObjects)
        {
            try
            {
                int counter = 0;
                int intRemove = -1;
                foreach (SiteObject CurrentSiteObject in siteObjects)
                {
                    if (CurrentSiteObject.SiteObjectID == ObjectID)
                    {
                        intRemove = counter;
                    }
                    if (intRemove == -1)
                    {
                        if (CurrentSiteObject.SiteObjects != null)
                        {
                            if (CurrentSiteObject.SiteObjects.Count > 0)
                            {
                                await RemoveSiteObject(ObjectID, CurrentSiteObject.SiteObjects);
                            }
                        }
                    }
                    counter++;
                }
                if (intRemove >= 0)
                {
                    siteObjects.RemoveAt(intRemove);
                    OnSiteLayoutChanged.Invoke();
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Finds the entry the same way RemoveSiteObject does, sets its IPAddressWarning and runs
        /// UpdateDiscoveredSiteObject with the entry as its own source. The copy leaves most fields
        /// unchanged. It also sets LastContact to now for devices, sets Status 99 on a device
        /// without a MAC, and applies the silence check to every other device in the layout.
        /// </summary>
        public async Task SetIPAddressWarning(int ObjectID, ObservableCollection<SiteObject> siteObjects, bool WarningValue)
        {
            try
            {
                int counter = 0;
                int intWarning = -1;
                foreach (SiteObject CurrentSiteObject in siteObjects)
                {
                    if (CurrentSiteObject.SiteObjectID == ObjectID)
                    {
                        intWarning = counter;
                    }
                    if (intWarning == -1)
                    {
                        if (CurrentSiteObject.SiteObjects != null)
                        {
                            if (CurrentSiteObject.SiteObjects.Count > 0)
                            {
                                await SetIPAddressWarning(ObjectID, CurrentSiteObject.SiteObjects, WarningValue);
                            }
                        }
                    }
                    counter++;
                }
                if (intWarning >= 0)
                {
                    SiteObject tempSiteObject = new SiteObject();

                    tempSiteObject = siteObjects[intWarning];
                    tempSiteObject.IPAddressWarning = WarningValue;
                    await UpdateDiscoveredSiteObject(siteObjects[intWarning].SiteObjectID, SiteLayout, null, tempSiteObject);
                    tempSiteObject = null;
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Searches depth-first for a section with the given title and writes the value into its
        /// setting with the matching Ident, when that setting allows copying or IsImportAll is set.
        /// Each write adds one to NumImportedSettings. A title match ends the loop at its level
        /// whether or not the Ident was found, but enclosing calls keep scanning their remaining
        /// siblings. A second section with the same title elsewhere can therefore also be updated.
        /// </summary>
        private async Task UpdateCurrentSetting(ObservableCollection<ConfigData> CurrentConfigDataCollection, string SectionTitle, string IdentSetting, string ValueSetting, bool IsImportAll)
        {
            try
            {
                foreach (ConfigData currentconfigdata in CurrentConfigDataCollection)
                {
                    if (currentconfigdata.Title == SectionTitle)
                    {
                        if (currentconfigdata.Settings != null)
                        {
                            foreach (ConfigSettings settings in currentconfigdata.Settings)
                            {
                                if (settings.Ident == IdentSetting)
                                {
                                    if (settings.AllowCopy || IsImportAll)
                                    {
                                        settings.Value = ValueSetting;
                                        NumImportedSettings++;
                                        OnCustomDebugger.Invoke("+ " + settings.Ident + "...UPDATED!", 2);
                                    }
                                    else
                                    {
                                        OnCustomDebugger.Invoke("- " + settings.Ident + "...IGNORED!", 2);
                                    }
                                    return;
                                }
                            }
                        }
                        break;
                    }
                    else
                    {
                        if (currentconfigdata.Sections != null)
                        {
                            await UpdateCurrentSetting(currentconfigdata.Sections, SectionTitle, IdentSetting, ValueSetting, IsImportAll);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }


        /// <summary>
        /// Lets the user pick a file and appends its ConfigData to currentConfigData without
        /// clearing it. The other methods read index 0, so they keep using an earlier root if one
        /// exists.
        /// </summary>
        public async Task OpenJsonFile()
        {
            try
            {
                string jsonFileName = "";
                var openConfigFile = new Microsoft.Win32.OpenFileDialog();
                openConfigFile.DefaultExt = "*.JSON";

                if (openConfigFile.ShowDialog() == true)
                {
                    jsonFileName = openConfigFile.FileName;
                    byte[] bytes;

                    using (FileStream SourceStream = File.OpenRead(jsonFileName))
                    {
                        bytes = new byte[SourceStream.Length];
                        await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                    }
                    if (currentConfigData == null)
                    {
                        currentConfigData = new ObservableCollection<ConfigData>();
                    }
                    currentConfigData.Add(JsonConvert.DeserializeObject<ConfigData>(Encoding.UTF8.GetString(bytes)));
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Reports a file as locked when opening it for reading or writing throws for any reason,
        /// including access denial or, in read mode, a missing file. In write mode, File.OpenWrite
        /// creates a missing file, so the probe leaves an empty file behind.
        /// </summary>
        public async Task<bool> IsLocked(FileInfo f, bool IsReadOnly = false)
        {
            try
            {
                (IsReadOnly ? File.OpenRead(f.FullName) : File.OpenWrite(f.FullName)).Close();
                await Task.Yield();
                return false;
            }
            catch (Exception)
            {
                await Task.Yield();
                return true;
            }
        }

        /// <summary>
        /// Loads the NFC access-control template from the application folder into NfcConfigData
        /// once; later calls find the collection non-empty and keep the copy already loaded. The
        /// file is decoded as ASCII, so any non-ASCII byte becomes a question mark.
        /// </summary>
        public async Task BuildNfcAccessControlTemplate()
        {
            if (!IsBuildingNfcTemplate)
            {
                // Guards against overlapping builds. The flag is reset after the catch, so a
                // failure does not block later calls.
                IsBuildingNfcTemplate = true;

                try
                {
                    string jsonFile = AppDomain.CurrentDomain.BaseDirectory + "NFC_AccessControl_DataTemplate.json";

                    if (File.Exists(jsonFile))
                    {
                        FileInfo f = new FileInfo(jsonFile);
                        if (await IsLocked(f, true) == false)
                        {
                            byte[] bytes;
                            using (FileStream SourceStream = File.OpenRead(jsonFile))
                            {
                                bytes = new byte[SourceStream.Length];
                                await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                            }
                            if (NfcConfigData.Count == 0)
                            {
                                OnCustomDebugger.Invoke("Building the NFC Access Control Template...");
                                NfcConfigData.Add(JsonConvert.DeserializeObject<ConfigData>(Encoding.ASCII.GetString(bytes)));
                            }
                        }
                        else
                        {
                            ErrorFile.ForcedErrorMsg("LOCKED FILE: " + jsonFile + "  Unable to build the NFC Access Control interface!!");
                        }
                    }
                    else
                    {
                        ErrorFile.ForcedErrorMsg("MISSING FILE: " + jsonFile + "  Unable to build the NFC Access Control interface!!");
                    }
                }
                catch (Exception ex)
                {
                    ErrorFile.CaughtErrorMsg(ex);
                }
                IsBuildingNfcTemplate = false;
            }
        }
        /// <summary>
        /// Replaces CustomTimeZoneObj with the regions read from tzones.json in the application
        /// folder; FindRegionIndex later reads this object. A missing file is reported and leaves
        /// the current object in place.
        /// </summary>
        public async Task BuildTimeZoneRegions()
        {
            try
            {
                string TimeZoneFilePath = AppDomain.CurrentDomain.BaseDirectory + "tzones.json";
                if (File.Exists(TimeZoneFilePath))
                {
                    OnCustomDebugger.Invoke("Building the Time Zone Region file...");
                    byte[] bytes;
                    using (FileStream SourceStream = File.OpenRead(TimeZoneFilePath))
                    {
                        bytes = new byte[SourceStream.Length];
                        await SourceStream.ReadAsync(bytes, 0, (int)SourceStream.Length);
                    }
                    CustomTimeZoneObj = JsonConvert.DeserializeObject<CustomTimeZones>(Encoding.ASCII.GetString(bytes));
                }
                else
                {
                    ErrorFile.ForcedErrorMsg("MISSING FILE: " + TimeZoneFilePath + "  Unable to build the Time Zone comboboxes!!");
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// This method is async void, so callers cannot await it or see its failures. The zone
        /// command completes before the time command is sent, and NetworkCommObj must already
        /// exist.
        /// </summary>
        public async void UpdateLocalTimeZoneTime()
        {
            await NetworkCommObj.SetLocalTimeZone(this.SelectedTimeZoneRegion, this.SelectedLocalTimeZone);
            await NetworkCommObj.SetLocalTime();
        }
        public async void UpdateLocalTime()
        {
            await NetworkCommObj.SetLocalTime();
        }
        /// <summary>
        /// Does nothing when no network object exists yet.
        /// </summary>
        public async Task BroadcastRemoteDebugMessage(string DebugMessageText)
        {
            try
            {
                if (NetworkCommObj != null)
                {
                    await NetworkCommObj.SendDebugMessage(DebugMessageText);
                }

            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Starts a discovery scan. It clears the list, creates NetworkComm on first use and
        /// subscribes its four events, then sets the local interface address and asks the network
        /// object to discover. Replies come back through NetworkCommObj_OnDataRecived as DISC_RPLY
        /// packets. Handlers are added only when the object is created, so repeated scans never
        /// subscribe twice.
        /// </summary>
        public async Task DiscoverDevices()
        {
            try
            {
                DiscoveredDevices.Clear();
                if (NetworkCommObj == null)
                {
                    NetworkCommObj = new NetworkComm();
                    NetworkCommObj.OnDataRecived += NetworkCommObj_OnDataRecived;
                    NetworkCommObj.OnSocketConnectionStatus += NetworkCommObj_OnSocketConnectionStatus;
                    NetworkCommObj.OnUpdateProgress += NetworkCommObj_OnUpdateProgress;
                    NetworkCommObj.OnUDPSocketConnectionStatus += NetworkCommObj_OnUDPSocketConnectionStatus;

                }
                NetworkCommObj.LocalNetworkIPAddress = this.SelectedNetworkIPAddress;
                await NetworkCommObj.DeviceDiscovery();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Only disconnections are forwarded to the view; connection notices are dropped.
        /// </summary>
        private void NetworkCommObj_OnUDPSocketConnectionStatus(bool IsSocketConnected, string Message = "")
        {
            if (IsSocketConnected == false)
            {
                OnUDPConnectionStatusChange.Invoke(IsSocketConnected, Message);
            }
        }
        /// <summary>
        /// Marks the existing network object so it picks up a new interface. It does nothing before
        /// the first discovery.
        /// </summary>
        public void ChangeNetworkInterface()
        {
            if (NetworkCommObj != null)
            {
                NetworkCommObj.IsNewNetworkInterface = true;
            }
        }
        /// <summary>
        /// Unsubscribes the four handlers before closing the multicast client and discarding the
        /// object, so late events from it no longer reach this class. The next DiscoverDevices call
        /// creates a fresh object.
        /// </summary>
        public async Task CancelNetworkComm()
        {
            try
            {
                OnCustomDebugger.Invoke("Canceling the networking communication layer...");
                if (NetworkCommObj != null)
                {
                    NetworkCommObj.OnDataRecived -= NetworkCommObj_OnDataRecived;
                    NetworkCommObj.OnSocketConnectionStatus -= NetworkCommObj_OnSocketConnectionStatus;
                    NetworkCommObj.OnUpdateProgress -= NetworkCommObj_OnUpdateProgress;
                    NetworkCommObj.OnUDPSocketConnectionStatus -= NetworkCommObj_OnUDPSocketConnectionStatus;
                    await NetworkCommObj.CancelMulticastUdpClient();
                    NetworkCommObj = null;
                }

            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        private void NetworkCommObj_OnUpdateProgress(long position, long total, double avgwritespeed)
        {
            OnUpdateProgress.Invoke(position, total, avgwritespeed);
        }

        /// <summary>
        /// When the TCP connection is lost, the connection and key flags are reset and
        /// OnUpdatedStatus receives null, so status subscribers must handle a null StatusData.
        /// </summary>
        private void NetworkCommObj_OnSocketConnectionStatus(bool IsSocketConnected)
        {
            if (IsSocketConnected == false)
            {
                OnCustomDebugger.Invoke("WARNING!!  The TCP connection was lost!!");
                StatusBarMessage = "WARNING!!  The TCP connection was lost!!";
                IsDeviceConnected = false;
                IsKeyReceived = false;
                OnUpdatedStatus.Invoke(null);
            }
        }

        /// <summary>
        /// Sends the credentials. The result arrives later as an AUTH packet, which raises
        /// OnLoginResults and, for status 1, marks the device as connected.
        /// </summary>
        public async Task DeviceLogin(string UserName, string Password)
        {
            try
            {
                IsNeedingReboot = false;
                await NetworkCommObj.TryLogin(UserName, Password);
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }

        }
        public async Task ChangeUsernamePassword(string UserName, string Password)
        {
            try
            {
                await NetworkCommObj.SetUsernamePassword(UserName, Password);
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Clears the UI collections before sending the logout command, then closes TCP and resets
        /// the connection and key flags. SpeakerCalibration ends the session with the same steps.
        /// </summary>
        public async Task DeviceLogout()
        {
            try
            {
                OnCustomDebugger.Invoke("Logging out of the connected device...");
                CleanupUI();
                await NetworkCommObj.DeviceLogout();
                NetworkCommObj.CloseTCPConnection();
                this.IsDeviceConnected = false;
                this.IsKeyReceived = false;
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }

        }
        public async Task ClearUserPins()
        {
            try
            {
                await NetworkCommObj.ClearUserPins();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// A special reboot sends only the reset command and keeps the UI data, the TCP connection
        /// and the flags. A normal reboot clears the UI first and closes the connection after the
        /// command.
        /// </summary>
        public async Task DeviceReset(bool IsSpecialReboot = false)
        {
            try
            {
                OnCustomDebugger.Invoke("Rebooting the connected device...");
                if (!IsSpecialReboot)
                {
                    CleanupUI();
                }
                await NetworkCommObj.DeviceReset();
                if (!IsSpecialReboot)
                {
                    NetworkCommObj.CloseTCPConnection();
                    this.IsDeviceConnected = false;
                    this.IsKeyReceived = false;
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }

        }
        public async Task LocateSp2Unit()
        {
            try
            {
                OnCustomDebugger.Invoke("Attempting to locate the connected SP2 unit...");
                await NetworkCommObj.Sp2LocateCmd();

            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Asks the device which update file to use for a version. The reply is a COMMAND packet
        /// whose file name the handler stores in FirmwareFilePath, which LocateFirmwareUpdateFile
        /// polls.
        /// </summary>
        public async Task Sp2FirmwareUpdateRequest(string firmwareVersion)
        {
            try
            {
                await NetworkCommObj.Sp2FirmwareUpdateRequest(firmwareVersion);

            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        public async Task DeviceEnableDisable()
        {
            try
            {
                await NetworkCommObj.DeviceEnableDisable();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }

        }
        /// <summary>
        /// After the calibration command, the session ends as in DeviceLogout, except that
        /// CleanupUI runs after the command instead of before it.
        /// </summary>
        public async Task SpeakerCalibration(int CMD)
        {
            try
            {
                OnCustomDebugger.Invoke("Calibrating SP2 speaker...");
                await NetworkCommObj.SpeakerCalibration(CMD);
                CleanupUI();
                await NetworkCommObj.DeviceLogout();
                NetworkCommObj.CloseTCPConnection();
                this.IsDeviceConnected = false;
                this.IsKeyReceived = false;
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// The UI is cleared before the reset command is sent; afterwards TCP is closed and the
        /// flags are reset.
        /// </summary>
        public async Task FactoryReset()
        {
            try
            {
                CleanupUI();
                OnCustomDebugger.Invoke("Resetting the connected device back to factory defaults!");
                await NetworkCommObj.FactoryReset();
                NetworkCommObj.CloseTCPConnection();
                this.IsDeviceConnected = false;
                this.IsKeyReceived = false;
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Empties the five device-related collections. The collection instances are kept, so
        /// bindings stay attached.
        /// </summary>
        public void CleanupUI()
        {
            currentSettingsData.Clear();
            currentConfigData.Clear();
            currentStatusStatus.Clear();
            currentStatusData.Clear();
            DiscoveredDevices.Clear();

            GC.Collect();
        }
        /// <summary>
        /// Sets FirmwareFilePath for a firmware update. For device types 6 and 8 the user picks a
        /// folder: the first .LDR file there gives a version that is sent to the device, and the
        /// device answers with the file name to use inside that folder. Other types pick a single
        /// file. Failures are recorded as the strings FILE-NOT-FOUND or TIMED-OUT, and a cancelled
        /// dialog leaves the path empty.
        /// </summary>
        public async Task LocateFirmwareUpdateFile(bool IsMultiDevice, int TargetDeviceType = 0)
        {
            try
            {
                FirmwareFilePath = "";
                var openConfigFile = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
                if (IsMultiDevice)
                {
                    // For a multi-device run the target type decides the kind of picker; otherwise
                    // the selected device's type decides.
                    if (TargetDeviceType == 6 || TargetDeviceType == 8)
                    {
                        openConfigFile.IsFolderPicker = true;
                    }
                }
                else
                {
                    if (SelectedDeviceSiteObj.DeviceType == 6 || SelectedDeviceSiteObj.DeviceType == 8)
                    {
                        openConfigFile.IsFolderPicker = true;
                    }
                }

                if (openConfigFile.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    int WhichDeviceType = 0;
                    if (TargetDeviceType != 0)
                    {
                        WhichDeviceType = TargetDeviceType;
                    }
                    else
                    {
                        WhichDeviceType = SelectedDeviceSiteObj.DeviceType;
                    }

                    if (WhichDeviceType == 6 || WhichDeviceType == 8)
                    {
                        OnCustomDebugger.Invoke("The folder selected is " + openConfigFile.FileName);

                        string OfficialFirmwareFileName = "";
                        Regex rx = new Regex(@"(\d+\.)(\d+\.)(\d+\.)?(\d+)[A-Z]?");
                        if (System.IO.Directory.GetFiles(openConfigFile.FileName).Length > 0)
                        {
                            Sp2UpdateFolder = openConfigFile.FileName;
                            foreach (string f in System.IO.Directory.GetFiles(openConfigFile.FileName))
                            {
                                string ext = System.IO.Path.GetExtension(System.IO.Path.GetFileName(f));
                                // Only the first .LDR file in directory order is used, and its
                                // extension is compared without regard to case.
                                if (ext.ToUpper() == ".LDR")
                                {
                                    OfficialFirmwareFileName = rx.Match(System.IO.Path.GetFileName(f)).Value;
                                    break;
                                }
                            }
                        }

                        if (OfficialFirmwareFileName != "")
                        {
                            if (!IsMultiDevice)
                            {
                                await Sp2FirmwareUpdateRequest(OfficialFirmwareFileName);

                                OnCustomDebugger.Invoke("Waiting for the device to pass the official file name back (10 seconds max)...");
                                SecondaryStatusMessage = "Querying the SP2 device for the correct update file to use...";

                                int numTimes = 0;
                                bool DidTimeout = false;
                                // Polls once a second. The check runs before each delay, so
                                // without a reply the wait ends after about 11 seconds. The
                                // COMMAND handler fills FirmwareFilePath when the device answers.
                                while (FirmwareFilePath == "")
                                {
                                    if (numTimes > 10)
                                    {
                                        // On timeout the path is first set to the folder, and then
                                        // the user may pick a file directly. Cancelling leaves the
                                        // folder path, which is turned into TIMED-OUT below.
                                        FirmwareFilePath = openConfigFile.FileName;
                                        OnCustomDebugger.Invoke("*** TIMED OUT!!! ***");
                                        openConfigFile.IsFolderPicker = false;
                                        if (openConfigFile.ShowDialog() == CommonFileDialogResult.Ok)
                                        {
                                            FirmwareFilePath = openConfigFile.FileName;
                                        }
                                        DidTimeout = true;
                                        break;
                                    }
                                    await Task.Delay(1000);
                                    numTimes++;
                                }
                                OnCustomDebugger.Invoke(SelectedDeviceSiteObj.Name + " needs to use file: " + FirmwareFilePath);

                                if (!DidTimeout)
                                {
                                    // The name supplied by the device is combined with the folder
                                    // and must still resolve inside it. A name with .. segments,
                                    // or a rooted path, is rejected as FILE-NOT-FOUND.
                                    string requestedFirmwarePath = System.IO.Path.Combine(openConfigFile.FileName, FirmwareFilePath);
                                    if (IsPathInsideFolder(openConfigFile.FileName, requestedFirmwarePath))
                                    {
                                        FirmwareFilePath = requestedFirmwarePath;
                                    }
                                    else
                                    {
                                        ErrorFile.ForcedErrorMsg("ERROR: The update file name reported by the device does not refer to a file in the selected directory!");
                                        FirmwareFilePath = "FILE-NOT-FOUND";
                                    }
                                }
                                else if (FirmwareFilePath == Sp2UpdateFolder)
                                {
                                    FirmwareFilePath = "TIMED-OUT";
                                }
                            }
                            else
                            {
                                // Multi-device runs send no request. FirmwareFilePath was cleared
                                // at the start, so unless a reply set it in the meantime,
                                // combining gives the folder path itself.
                                FirmwareFilePath = System.IO.Path.Combine(openConfigFile.FileName, FirmwareFilePath);
                            }
                        }
                        else
                        {
                            ErrorFile.ForcedErrorMsg("ERROR: There was a problem locating an *.LDR file in the selected directory that contains a valid version number!");
                            FirmwareFilePath = "FILE-NOT-FOUND";
                        }
                    }
                    else
                    {
                        FirmwareFilePath = openConfigFile.FileName;
                    }
                }
                SecondaryStatusMessage = "";
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Resolves both paths and checks, ignoring case, that the candidate starts with the base
        /// plus a trailing separator. The separator stops a sibling with a longer name from
        /// passing: with base C:\fw, C:\fw2\a.ldr is compared against C:\fw\ and fails, while
        /// C:\fw\a.ldr passes.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string candidatePath)
        {
            string fullBase = Path.GetFullPath(baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullCandidate = Path.GetFullPath(candidatePath);
            return fullCandidate.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Only an empty path is skipped. The NIC is copied into the network object before it
        /// starts serving the file with the firmware command code. The upload starters below follow
        /// the same pattern, each with its own path and code.
        /// </summary>
        public async Task UpdateFirmware()
        {
            if (FirmwareFilePath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                await NetworkCommObj.StartUpdateFileServer(FirmwareFilePath, (ushort)CommandsCodes.FIRMWARE_UPDATE);
            }
        }
        public async Task UpdateSP2ConfigStart()
        {
            if (SP2ConfigFilePath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                await NetworkCommObj.StartUpdateFileServer(SP2ConfigFilePath, (ushort)CommandsCodes.SP2_MUTUAL_CONFIG);
            }
        }
        public async Task UploadWavFileStart()
        {
            if (WavFilePath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                await NetworkCommObj.StartUpdateFileServer(WavFilePath, (ushort)CommandsCodes.UPLOAD_WAV_FILE);
            }
        }
        public async Task UploadSslCertFileStart()
        {
            if (SslCertFilePath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                await NetworkCommObj.StartUpdateFileServer(SslCertFilePath, (ushort)CommandsCodes.CERTIFICATE_UPLOAD);
            }
        }
        /// <summary>
        /// The landscape and portrait images are sent one after the other, each only when it was
        /// chosen, with the landscape image first.
        /// </summary>
        public async Task UpdateEntryStationGraphicsStart()
        {
            if (EntryStationLandscapeImagePath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                OnCustomDebugger.Invoke(DateTime.Now.ToLongTimeString() + " >> await NetworkCommObj.StartUpdateFileServer(EntryStationLandscapeImagePath, 11);");
                await NetworkCommObj.StartUpdateFileServer(EntryStationLandscapeImagePath, (ushort)CommandsCodes.ENTRY_STATION_LEFT_IMAGE);
            }

            if (EntryStationPortraitImagePath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                OnCustomDebugger.Invoke(DateTime.Now.ToLongTimeString() + " >> await NetworkCommObj.StartUpdateFileServer(EntryStationPortraitImagePath, 12);");
                await NetworkCommObj.StartUpdateFileServer(EntryStationPortraitImagePath, (ushort)CommandsCodes.ENTRY_STATION_RIGHT_IMAGE);
            }
        }
        /// <summary>
        /// Sets a flag on the network object to stop the current transfer; the object must already
        /// exist.
        /// </summary>
        public void AbortFileTransfer()
        {
            NetworkCommObj.UserAbortFileTransfer = true;
        }

        /// <summary>
        /// Each locate method clears its path before showing the dialog. A cancelled dialog
        /// therefore leaves an empty path, which the matching start method treats as nothing to
        /// send.
        /// </summary>
        public async Task LocateSP2ConfigFile()
        {
            try
            {
                SP2ConfigFilePath = "";
                var openConfigFile = new Microsoft.Win32.OpenFileDialog();

                if (openConfigFile.ShowDialog() == true)
                {
                    SP2ConfigFilePath = openConfigFile.FileName;
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        public async Task LocateSslCertFile()
        {
            try
            {
                SslCertFilePath = "";
                var certFile = new Microsoft.Win32.OpenFileDialog();

                if (certFile.ShowDialog() == true)
                {
                    SslCertFilePath = certFile.FileName;
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        public async Task LocateWavFile()
        {
            try
            {
                WavFilePath = "";
                var openWavFile = new Microsoft.Win32.OpenFileDialog();
                openWavFile.DefaultExt = "*.WAV";
                openWavFile.Filter = "Wave audio files (*.wav)|*.wav";

                if (openWavFile.ShowDialog() == true)
                {
                    WavFilePath = openWavFile.FileName;
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        public async Task LocateESlandscapeFile()
        {
            try
            {
                EntryStationLandscapeImagePath = "";
                var openESLeftImageFile = new Microsoft.Win32.OpenFileDialog();
                openESLeftImageFile.DefaultExt = "*.PNG";
                openESLeftImageFile.Filter = "Image files (*.png)|*.png";

                if (openESLeftImageFile.ShowDialog() == true)
                {
                    EntryStationLandscapeImagePath = openESLeftImageFile.FileName;
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        public async Task LocateESportraitFile()
        {
            try
            {
                EntryStationPortraitImagePath = "";
                var openESRightImageFile = new Microsoft.Win32.OpenFileDialog();
                openESRightImageFile.DefaultExt = "*.PNG";
                openESRightImageFile.Filter = "Image files (*.png)|*.png";

                if (openESRightImageFile.ShowDialog() == true)
                {
                    EntryStationPortraitImagePath = openESRightImageFile.FileName;
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Same pattern for download folders; a blank selection also leaves the path empty.
        /// </summary>
        public async Task LocateSnapshotDownloadDirectory()
        {
            try
            {
                SnapshotDownloadPath = "";
                System.Windows.Forms.FolderBrowserDialog DirBrowser = new System.Windows.Forms.FolderBrowserDialog();
                if (DirBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(DirBrowser.SelectedPath))
                    {
                        SnapshotDownloadPath = DirBrowser.SelectedPath;
                    }
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Starts the snapshot exchange. The device's COMMAND reply carries the size and checksum,
        /// and SnapshotDownloadStart later fetches into the chosen folder.
        /// </summary>
        public async Task InitiateSnapshotDownload()
        {
            if (SnapshotDownloadPath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                await Task.Yield();
                await NetworkCommObj.InitSnapshotDownloadSequence();
            }
        }
        /// <summary>
        /// Passes the name of the device being updated, or of the selected device when none is
        /// being updated, to the network object together with the folder. The diagnostic-log and
        /// CSR download starters use the same rule.
        /// </summary>
        public async Task SnapshotDownloadStart()
        {
            SiteObject tempSiteObject = new SiteObject();
            if (ActiveDeviceUpdating == null)
            {
                tempSiteObject = SelectedDeviceSiteObj;
            }
            else
            {
                tempSiteObject = ActiveDeviceUpdating;
            }
            await NetworkCommObj.StartSnapShotDownload(SnapshotDownloadPath, tempSiteObject.Name);
        }
        public async Task LocateDiagnosicLogsDownloadDirectory()
        {
            try
            {
                DiagnosticLogsDownloadPath = "";
                System.Windows.Forms.FolderBrowserDialog DirBrowser = new System.Windows.Forms.FolderBrowserDialog();
                if (DirBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(DirBrowser.SelectedPath))
                    {
                        DiagnosticLogsDownloadPath = DirBrowser.SelectedPath;
                    }
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        public async Task InitiateDiagnosticLogsDownload()
        {
            if (DiagnosticLogsDownloadPath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                await Task.Yield();
                await NetworkCommObj.InitDiagnosticLogsDownloadSequence();
            }
        }
        /// <summary>
        /// Sends the certificate-request fields to the device only after a download folder has been
        /// chosen.
        /// </summary>
        public async Task InitiateCsrFileDownload(string CompanyName, string CompanyDivision, string Country, string State, string Locality, string DomainName1, string DomainName2, string DomainName3, string DomainName4, string CertIPaddress)
        {
            if (CsrDownloadPath != "")
            {
                NetworkCommObj.currentNIC = currentNIC;
                await Task.Yield();
                await NetworkCommObj.InitCreateCsrSequence(CompanyName, CompanyDivision, Country, State, Locality, DomainName1, DomainName2, DomainName3, DomainName4, CertIPaddress);
            }
        }
        /// <summary>
        /// Sends the check and waits up to about 11 seconds for the COMMAND handler to clear
        /// IsCheckingForCsrFile. On return, IsCsrFileOnDevice holds the answer, or its previous
        /// value after a timeout. After a timeout the flag stays set, so a later CREATE_CSR reply
        /// is still taken as the answer to the check.
        /// </summary>
        public async Task InitiateCheckForCsrFile()
        {
            IsCheckingForCsrFile = true;
            int CheckingCount = 0;
            await NetworkCommObj.InitCheckForCsrFile();
            while (IsCheckingForCsrFile)
            {
                if (CheckingCount > 10)
                {
                    break;
                }
                await Task.Delay(1000);
                CheckingCount++;
            }
        }
        public async Task DiagnosticLogsDownloadStart()
        {
            SiteObject tempSiteObject = new SiteObject();
            if (ActiveDeviceUpdating == null)
            {
                tempSiteObject = SelectedDeviceSiteObj;
            }
            else
            {
                tempSiteObject = ActiveDeviceUpdating;
            }
            await NetworkCommObj.StartDiagnosticLogsDownload(DiagnosticLogsDownloadPath, tempSiteObject.Name);
        }
        public async Task CsrFileDownloadStart()
        {
            SiteObject tempSiteObject = new SiteObject();
            if (ActiveDeviceUpdating == null)
            {
                tempSiteObject = SelectedDeviceSiteObj;
            }
            else
            {
                tempSiteObject = ActiveDeviceUpdating;
            }
            await NetworkCommObj.StartCsrFileDownload(CsrDownloadPath, tempSiteObject.Name);
        }
        public async Task LocateCsrDownloadDirectory()
        {
            try
            {
                CsrDownloadPath = "";
                System.Windows.Forms.FolderBrowserDialog DirBrowser = new System.Windows.Forms.FolderBrowserDialog();
                if (DirBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(DirBrowser.SelectedPath))
                    {
                        CsrDownloadPath = DirBrowser.SelectedPath;
                    }
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Connects to the given device, or to the selected one, using its IP address and port, and
        /// returns NetworkComm's own check of the connection. The final call sits outside the try,
        /// so a null network object throws to the caller instead of being logged.
        /// </summary>
        public async Task<bool> OpenTCPConnection(SiteObject siteObject = null)
        {
            try
            {
                SiteObject tempSiteObject = new SiteObject();
                if (siteObject == null)
                {
                    tempSiteObject = SelectedDeviceSiteObj;
                }
                else
                {
                    tempSiteObject = siteObject;
                }
                NetworkCommObj.TCP_IPaddress = tempSiteObject.IPaddress;
                NetworkCommObj.TCP_Port = tempSiteObject.Port;
                await NetworkCommObj.StartTCPClient();
                tempSiteObject = null;
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            
            return NetworkCommObj.ValidateTcpConnection();
        }
        /// <summary>
        /// Sends one blocking ICMP echo and returns true only for a Success reply. Null or empty
        /// input returns false without pinging, and PingException is turned into false.
        /// </summary>
        public bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = null;
            try
            {
                if (nameOrAddress != null && nameOrAddress != "")
                {
                    pinger = new Ping();
                    PingReply reply = pinger.Send(nameOrAddress);
                    pingable = reply.Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
                pingable = false;
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }
            return pingable;
        }
        /// <summary>
        /// Counts settings whose IsValidData is false across all nested sections into
        /// InvalidConfigurationFields, logging each one's label.
        /// </summary>
        public async Task ValidateConfigurationData(ObservableCollection<ConfigData> ConfigDataCollection)
        {
            try
            {
                foreach (ConfigData data in ConfigDataCollection)
                {
                    if (data.Settings != null)
                    {
                        foreach (ConfigSettings setting in data.Settings)
                        {
                            if (setting.IsValidData == false)
                            {
                                OnCustomDebugger.Invoke(">>>>>>>>>>>>>>>>>>> " + setting.Label + " INVALID!");
                                InvalidConfigurationFields++;
                            }
                        }
                    }

                    if (data.Sections != null)
                    {
                        await ValidateConfigurationData(data.Sections);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Keeps DiscoveredDevices sorted by inserting each reply before the first entry that
        /// compares greater, by Hostname when DeviceDisplayOrder is 1 and otherwise by Name. A null
        /// sort key on the new reply is replaced with an empty string, which places it first.
        /// Repeated replies from the same device are added again, not merged.
        /// </summary>
        private async Task InsertNewDeviceFound(DiscoveryReplyData discoveryReplyData)
        {
            try
            {
                int counter = 0;
                if (DiscoveredDevices.Count == 0)
                {
                    DiscoveredDevices.Add(discoveryReplyData);
                }
                else
                {
                    foreach (DiscoveryReplyData replydata in DiscoveredDevices)
                    {
                        if (DeviceDisplayOrder == 1)
                        {
                            if (discoveryReplyData.Hostname == null)
                            {
                                discoveryReplyData.Hostname = "";
                            }
                            if (discoveryReplyData.Hostname.CompareTo(replydata.Hostname) < 0)
                            {
                                DiscoveredDevices.Insert(counter, discoveryReplyData);
                                return;
                            }
                        }
                        else
                        {
                            if (discoveryReplyData.Name == null)
                            {
                                discoveryReplyData.Name = "";
                            }
                            if (discoveryReplyData.Name.CompareTo(replydata.Name) < 0)
                            {
                                DiscoveredDevices.Insert(counter, discoveryReplyData);
                                return;
                            }
                        }

                        counter++;
                    }
                    DiscoveredDevices.Add(discoveryReplyData);
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Handles each JSON packet from the network object. GetPacketType finds the type by text
        /// search, a trial parse validates the packet, and the packet is then parsed again and
        /// routed to events or shared state. Discovery replies get display lines and join the
        /// sorted list; configuration, status and message packets are raised to the view; command
        /// packets carry transfer sizes and answers to pending requests; AUTH and KEY packets drive
        /// the connection flags. The method is async void, so its exceptions are caught and logged
        /// here.
        /// </summary>
        private async void NetworkCommObj_OnDataRecived(string data)
        {
            try
            {
                switch (GetPacketType(data))
                {
                    case (short)PacketTypes.CMD_ACK:
                        OnCustomDebugger.Invoke("ACK packet received.", 2);
                        OnCustomDebugger.Invoke("ACK << NetworkCommObj_OnDataRecived << " + data, 2);

                        break;
                    case (short)PacketTypes.DISC_RPLY:
                        DiscoveryReplyPacket discoveryReplyPacket = new DiscoveryReplyPacket();
                        DiscoveryReplyData discoveryReplyData = new DiscoveryReplyData();
                        if (await IsValidJson(data, new DiscoveryReplyPacket()).ConfigureAwait(true))
                        {
                            discoveryReplyPacket = JsonConvert.DeserializeObject<DiscoveryReplyPacket>(data);
                            discoveryReplyData = discoveryReplyPacket.P_DATA;

                            // Fills the two display lines from name and hostname in the order
                            // DeviceDisplayName asks for; any other value leaves the lines as
                            // received.
                            switch (DeviceDisplayName)
                            {
                                case Views.DEVICE_NAME_DISPLAY.SHOW_NAME:
                                    discoveryReplyData.DeviceNameLine1 = discoveryReplyData.Name;
                                    discoveryReplyData.DeviceNameLine2 = "";
                                    break;
                                case Views.DEVICE_NAME_DISPLAY.SHOW_HOSTNAME:
                                    discoveryReplyData.DeviceNameLine1 = discoveryReplyData.Hostname;
                                    discoveryReplyData.DeviceNameLine2 = "";
                                    break;
                                case Views.DEVICE_NAME_DISPLAY.SHOW_NAME_AND_HOSTNAME:
                                    discoveryReplyData.DeviceNameLine1 = discoveryReplyData.Name;
                                    discoveryReplyData.DeviceNameLine2 = discoveryReplyData.Hostname;
                                    break;
                                case Views.DEVICE_NAME_DISPLAY.SHOW_HOSTNAME_AND_NAME:
                                    discoveryReplyData.DeviceNameLine1 = discoveryReplyData.Hostname;
                                    discoveryReplyData.DeviceNameLine2 = discoveryReplyData.Name;
                                    break;
                            }

                            // The view is notified before the reply is inserted into
                            // DiscoveredDevices.
                            OnReceiveDiscoveryReply.Invoke(discoveryReplyData);

                            await InsertNewDeviceFound(discoveryReplyData);
                        }
                        discoveryReplyData = null;
                        break;
                    case (short)PacketTypes.CONFIGURATION:
                        ConfigPacket configPacket = new ConfigPacket();
                        OnCustomDebugger.Invoke("CONFIG packet received.");
                        OnCustomDebugger.Invoke("CONFIG << NetworkCommObj_OnDataRecived << " + data, 2);
                        if (await IsValidJson(data, new ConfigPacket()).ConfigureAwait(true))
                        {
                            configPacket = JsonConvert.DeserializeObject<ConfigPacket>(data);
                            if (currentConfigData == null)
                            {
                                currentConfigData = new ObservableCollection<ConfigData>();
                            }

                            OnUpdatedConfig.Invoke(configPacket.P_DATA);
                        }
                        // Cleared even for an invalid packet, so waiters stop waiting on any
                        // configuration reply.
                        IsWaitingForConfigPacket = false;
                        configPacket = null;
                        break;
                    case (short)PacketTypes.STATUS:
                        OnCustomDebugger.Invoke("STATUS packet received.");
                        OnCustomDebugger.Invoke("STATUS << NetworkCommObj_OnDataRecived << " + data, 2);
                        StatusPacket statusPacket = new StatusPacket();
                        if (await IsValidJson(data, new StatusPacket()).ConfigureAwait(true))
                        {
                            statusPacket = JsonConvert.DeserializeObject<StatusPacket>(data);
                            OnUpdatedStatus.Invoke(statusPacket.P_DATA);
                        }
                        else
                        {
                            // An unparsable status still produces an event: a placeholder with PID
                            // -999 and IsValidJson set to false, so subscribers can tell it apart
                            // from a real status.
                            statusPacket.PID = -999;
                            statusPacket.P_TYPE = (short)PacketTypes.STATUS;
                            statusPacket.P_DATA = new StatusData();
                            statusPacket.P_DATA.IsValidJson = false;
                            OnUpdatedStatus.Invoke(statusPacket.P_DATA);
                        }

                        statusPacket = null;
                        break;
                    case (short)PacketTypes.COMMAND:
                        string CMDstring = "";
                        string cmdMessageText = "";
                        CommandPacket commandPacket = new CommandPacket();
                        CommandData cmdData = new CommandData();
                        if (await IsValidJson(data, new CommandPacket()).ConfigureAwait(true))
                        {
                            commandPacket = JsonConvert.DeserializeObject<CommandPacket>(data);
                            cmdData = commandPacket.P_DATA;
                            // This reply answers Sp2FirmwareUpdateRequest. Storing the file name
                            // ends the polling loop in LocateFirmwareUpdateFile.
                            if (cmdData.CMD == (ushort)CommandsCodes.CMD_FIRMWARE_UPDATE_REQUEST)
                            {
                                FirmwareFilePath = cmdData.CMD_DATA.Filename;
                            }

                            // Size and checksum are taken from every valid command reply, so each
                            // reply overwrites the values an earlier one set. A reply with no
                            // CMD_DATA throws here, and the catch drops the packet.
                            NetworkCommObj.DownloadFileSize = cmdData.CMD_DATA.Size;
                            NetworkCommObj.DownloadFileCSUM = cmdData.CMD_DATA.CSUM;

                        }
                        // Maps the code to a label used only for the debug log. cmdMessageText is
                        // set only for the download commands and names the content in transfer
                        // messages.
                        switch (cmdData.CMD)
                        {
                            case (ushort)CommandsCodes.CMD_REBOOT:
                                CMDstring = "RESET";
                                break;
                            case (ushort)CommandsCodes.CMD_SET_USERPASS:
                                CMDstring = "SET USER/PASS";
                                break;
                            case (ushort)CommandsCodes.CMD_LOGIN:
                                CMDstring = "LOGIN";
                                break;
                            case (ushort)CommandsCodes.CMD_LOGOUT:
                                CMDstring = "LOGOUT";
                                break;
                            case (ushort)CommandsCodes.CMD_ENABLE_DISABLE:
                                CMDstring = "ENABLE/DISABLE";
                                break;
                            case (ushort)CommandsCodes.CMD_UPDATE:
                                CMDstring = "UPDATE";
                                break;
                            case (ushort)CommandsCodes.CMD_SET_TIME:
                                CMDstring = "SET TIME";
                                break;
                            case (ushort)CommandsCodes.CMD_SET_TIMEZONE:
                                CMDstring = "SET TIMEZONE";
                                break;
                            case (ushort)CommandsCodes.CMD_CLEAR_USERPINS:
                                CMDstring = "CLEAR USER PINS";
                                break;
                            case (ushort)CommandsCodes.SP2_MUTUAL_CONFIG:
                                CMDstring = "MUTUAL CONFIG";
                                break;
                            case (ushort)CommandsCodes.ENTRY_STATION_LEFT_IMAGE:
                                CMDstring = "LOGO IMAGE 1";
                                break;
                            case (ushort)CommandsCodes.ENTRY_STATION_RIGHT_IMAGE:
                                CMDstring = "LOGO IMAGE 2";
                                break;
                            case (ushort)CommandsCodes.CMD_SNAPSHOT_DOWNLOAD:
                                CMDstring = "DOWNLOAD SNAPSHOTS";
                                cmdMessageText = "snapshot images";
                                break;
                            case (ushort)CommandsCodes.CMD_SPEAKERCALIBRATION:
                                CMDstring = "SPEAKER CALIBRATE";
                                break;
                            case (ushort)CommandsCodes.CMD_SPEAKERCALIBRATION_A:
                                CMDstring = "SPEAKER CALIBRATE A";
                                break;
                            case (ushort)CommandsCodes.CMD_SPEAKERCALIBRATION_B:
                                CMDstring = "SPEAKER CALIBRATE B";
                                break;
                            case (ushort)CommandsCodes.CMD_FACTORYRESET:
                                CMDstring = "FACTORY RESET";
                                break;
                            case (ushort)CommandsCodes.CMD_CREATE_CSR:
                                CMDstring = "CREATE CSR";
                                cmdMessageText = "CSR file";
                                break;
                            case (ushort)CommandsCodes.CERTIFICATE_UPLOAD:
                                CMDstring = "UPLOAD CERTIFICATE";
                                break;
                            case (ushort)CommandsCodes.CMD_DUMP_LOGS:
                                CMDstring = "DOWNLOAD DIAGNOSTICS LOGS";
                                cmdMessageText = "diagnostic logs";
                                break;
                            case (ushort)CommandsCodes.UPLOAD_WAV_FILE:
                                CMDstring = "DOWNLOAD WAV FILE";
                                cmdMessageText = "WAV file";
                                break;
                            case (ushort)CommandsCodes.CMD_FIRMWARE_UPDATE_REQUEST:
                                CMDstring = "SP2 FIRMWARE UPDATE REQUEST";
                                break;
                            default:
                                CMDstring = "UNKNOWN";
                                break;
                        }
                        OnCustomDebugger.Invoke("COMMAND [" + CMDstring + " (" + cmdData.CMD.ToString() + ")] packet received.");
                        OnCustomDebugger.Invoke("COMMAND << NetworkCommObj_OnDataRecived << " + data, 2);


                        if (cmdData.CMD != (ushort)CommandsCodes.CMD_FIRMWARE_UPDATE_REQUEST)
                        {
                            // A CREATE_CSR reply that arrives while a check is pending is taken as
                            // the answer to InitiateCheckForCsrFile, not as a transfer.
                            if (IsCheckingForCsrFile == true && cmdData.CMD == (ushort)CommandsCodes.CMD_CREATE_CSR)
                            {
                                IsCheckingForCsrFile = false;
                                IsCsrFileOnDevice = cmdData.CMD_DATA.CheckFileExists;
                            }
                            else
                            {
                                MessageData messagedata = new MessageData();
                                // A size and checksum of zero mean there is nothing to send; for a
                                // snapshot request this message says no images were found. Every
                                // other command reply except the firmware request also reaches
                                // this point and produces one of the two transfer messages.
                                if (NetworkCommObj.DownloadFileSize == 0 && NetworkCommObj.DownloadFileCSUM == 0)
                                {
                                    messagedata.Title = "Canceling File Transfer";
                                    messagedata.Message = "Downloading " + cmdMessageText + " has been canceled.";
                                    if (cmdData.CMD == (ushort)CommandsCodes.CMD_SNAPSHOT_DOWNLOAD)
                                    {
                                        messagedata.Detail = "There are no images found on the device.";
                                    }
                                    messagedata.Type = 0;

                                    OnUpdatedMessage.Invoke(messagedata);
                                }
                                else
                                {
                                    messagedata.Title = "Beginning File Transfer";
                                    messagedata.Message = "Downloading " + cmdMessageText + ".";
                                    messagedata.Detail = "Please wait while the device transmits the files.";
                                    messagedata.Type = 0;

                                    OnUpdatedMessage.Invoke(messagedata);
                                }

                            }
                        }

                        cmdData = null;
                        commandPacket = null;
                        break;
                    case (short)PacketTypes.AUTH:
                        AuthPacket authPacket = new AuthPacket();
                        SiteObject tempSiteObject = new SiteObject();

                        if (ActiveDeviceUpdating == null)
                        {
                            tempSiteObject = SelectedDeviceSiteObj;
                        }
                        else
                        {
                            tempSiteObject = ActiveDeviceUpdating;
                        }
                        OnCustomDebugger.Invoke("AUTH packet received.");
                        OnCustomDebugger.Invoke("AUTH << NetworkCommObj_OnDataRecived << " + data, 2);
                        // Status 1 counts as success: the connection flags are set, the discovery
                        // list is cleared and a configuration packet is expected next.
                        // OnLoginResults receives the raw status in every case.
                        if (await IsValidJson(data, new AuthPacket()).ConfigureAwait(true))
                        {
                            authPacket = JsonConvert.DeserializeObject<AuthPacket>(data);
                            OnLoginResults.Invoke(authPacket.P_DATA.Status);
                            if (authPacket.P_DATA.Status == 1)
                            {
                                IsDeviceConnected = true;
                                NetworkCommObj.IsUserAuthenticated = true;
                                DiscoveredDevices.Clear();
                                IsWaitingForConfigPacket = true;
                            }
                        }

                        authPacket = null;
                        break;
                    case (short)PacketTypes.KEY:
                        KeyPacket keyPacket = new KeyPacket();
                        KeyData keyData = new KeyData();
                        OnCustomDebugger.Invoke("KEY packet received.");
                        // The key itself is kept out of the log.
                        OnCustomDebugger.Invoke("KEY << NetworkCommObj_OnDataRecived << [key data not shown]", 2);
                        if (await IsValidJson(data, new KeyPacket()).ConfigureAwait(true))
                        {
                            keyPacket = JsonConvert.DeserializeObject<KeyPacket>(data);
                            keyData = keyPacket.P_DATA;
                            // The key string is converted to bytes with Encoding.Default and
                            // stored on the network object.
                            NetworkCommObj.EncryptionKey = Encoding.Default.GetBytes(keyData.Key);
                            IsKeyReceived = true;
                        }
                        keyData = null;
                        break;
                    case (short)PacketTypes.MESSAGE:
                        MessagePacket messagePacket = new MessagePacket();
                        OnCustomDebugger.Invoke("MESSAGE packet received.");
                        OnCustomDebugger.Invoke("MESSAGE << NetworkCommObj_OnDataRecived << " + data, 2);
                        if (await IsValidJson(data, new MessagePacket()).ConfigureAwait(true))
                        {
                            messagePacket = JsonConvert.DeserializeObject<MessagePacket>(data);
                            OnUpdatedMessage.Invoke(messagePacket.P_DATA);
                        }
                        messagePacket = null;
                        break;
                    // CMD_NAK and DISCOVERY packets have no case of their own, so they end up here
                    // together with the 999 value returned for unrecognized text.
                    default:
                        OnCustomDebugger.Invoke("Unexpected or Irrelevant Packet Type of " + GetPacketType(data).ToString() + " Data Received!");
                        OnCustomDebugger.Invoke("UNKNOWN << NetworkCommObj_OnDataRecived << " + data);

                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        private delegate void BeginSnapshotDownloadDelegate();
        /// <summary>
        /// Private async void counterpart of SnapshotDownloadStart, using the same rule for the
        /// device name.
        /// </summary>
        private async void BeginSnapshotDownload()
        {
            SiteObject tempSiteObject = new SiteObject();
            if (ActiveDeviceUpdating == null)
            {
                tempSiteObject = SelectedDeviceSiteObj;
            }
            else
            {
                tempSiteObject = ActiveDeviceUpdating;
            }
            await NetworkCommObj.StartSnapShotDownload(SnapshotDownloadPath, tempSiteObject.Name);
        }
        private delegate void BeginDiagnosticLogsDownloadDelegate();
        /// <summary>
        /// Private async void counterpart of DiagnosticLogsDownloadStart, using the same
        /// device-name rule.
        /// </summary>
        private async void BeginDiagnosticLogsDownload()
        {
            SiteObject tempSiteObject = new SiteObject();
            if (ActiveDeviceUpdating == null)
            {
                tempSiteObject = SelectedDeviceSiteObj;
            }
            else
            {
                tempSiteObject = ActiveDeviceUpdating;
            }
            await NetworkCommObj.StartDiagnosticLogsDownload(DiagnosticLogsDownloadPath, tempSiteObject.Name);
        }

        /// <summary>
        /// Sends currentConfigData[0] to the device and then raises OnLoginResults with 1, the
        /// value the AUTH handler treats as success. The method is async void, so callers cannot
        /// wait for the send to finish.
        /// </summary>
        public async void UpdateDevice()
        {
            try
            {
                await NetworkCommObj.UpdateConfig(currentConfigData[0]);
                OnLoginResults.Invoke(1);
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Rebuilds LocalNetworkDevices with one entry per IPv4 unicast address on each interface
        /// that is up. IPv6 addresses are skipped, and an interface with two IPv4 addresses appears
        /// twice. IsListRefreshed is passed to the network object as its new-interface flag.
        /// </summary>
        public async Task BuildNetworkDeviceList(bool IsListRefreshed)
        {
            try
            {
                LocalNetworkDevices.Clear();
                if (NetworkCommObj != null)
                {
                    NetworkCommObj.IsNewNetworkInterface = IsListRefreshed;
                }



                NetworkDevice networkDevice;

                foreach (NetworkInterface Interface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (Interface.OperationalStatus == OperationalStatus.Up)
                    {


                        foreach (UnicastIPAddressInformation ip in Interface.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                networkDevice = null;
                                networkDevice = new NetworkDevice();
                                networkDevice.Name = Interface.Name;
                                networkDevice.Description = Interface.Description;
                                networkDevice.IPAddress = ip.Address.ToString();
                                networkDevice.Speed = Interface.Speed;
                                LocalNetworkDevices.Add(networkDevice);
                            }
                        }


                    }
                }
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Returns the index of the last entry with that interface name, or -1. Because one
        /// interface can have several entries, this is the entry for its last IPv4 address.
        /// </summary>
        public int FindNetworkDeviceIndex(string Title)
        {
            int RetVal = -1;
            int counter = 0;
            foreach (NetworkDevice ND in LocalNetworkDevices)
            {
                if (ND.Name == Title)
                {
                    RetVal = counter;
                }
                counter++;
            }
            return RetVal;
        }
        /// <summary>
        /// Looks up the live interface by name among all interfaces; the last match wins, and the
        /// result is null when none matches.
        /// </summary>
        public NetworkInterface GetCurrentNIC(string Title)
        {
            NetworkInterface RetVal = null;
            foreach (NetworkInterface Interface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (Interface.Name == Title)
                {
                    RetVal = Interface;
                }
            }
            return RetVal;
        }
        /// <summary>
        /// Returns the index of the last region with that name, or -1; a null time-zone object also
        /// gives -1.
        /// </summary>
        public int FindRegionIndex(string Region)
        {
            int RetVal = -1;
            int counter = 0;
            if (CustomTimeZoneObj != null)
            {
                foreach (Regions r in CustomTimeZoneObj.Region)
                {
                    if (r.Name == Region)
                    {
                        RetVal = counter;
                    }
                    counter++;
                }
            }
            return RetVal;
        }
        /// <summary>
        /// Returns the index of the last zone with that name in the given list, or -1.
        /// </summary>
        public int FindZoneIndex(string Zone, ObservableCollection<LocalTimeZone> localTimeZones)
        {
            int RetVal = -1;
            int counter = 0;

            foreach (LocalTimeZone l in localTimeZones)
            {
                if (l.ZoneName == Zone)
                {
                    RetVal = counter;
                }
                counter++;
            }

            return RetVal;
        }
        /// <summary>
        /// Finds the packet type by searching for the literal text "P_TYPE":n followed by a comma.
        /// This requires compact JSON with no space after the colon and another property after
        /// P_TYPE. The comma stops type 1 from matching "P_TYPE":10,. Types are tested in a fixed
        /// order, and unrecognized text returns 999.
        /// </summary>
        private int GetPacketType(string JsonPacketString)
        {
            int RetVal = -1;
            if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.CMD_ACK + ","))
            {
                RetVal = (short)PacketTypes.CMD_ACK;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.CMD_NAK + ","))
            {
                RetVal = (short)PacketTypes.CMD_NAK;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.DISCOVERY + ","))
            {
                RetVal = (short)PacketTypes.DISCOVERY;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.DISC_RPLY + ","))
            {
                RetVal = (short)PacketTypes.DISC_RPLY;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.CONFIGURATION + ","))
            {
                RetVal = (short)PacketTypes.CONFIGURATION;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.STATUS + ","))
            {
                RetVal = (short)PacketTypes.STATUS;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.COMMAND + ","))
            {
                RetVal = (short)PacketTypes.COMMAND;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.AUTH + ","))
            {
                RetVal = (short)PacketTypes.AUTH;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.KEY + ","))
            {
                RetVal = (short)PacketTypes.KEY;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":" + (short)PacketTypes.MESSAGE + ","))
            {
                RetVal = (short)PacketTypes.MESSAGE;
            }
            else
            {
                RetVal = 999;
            }
            return RetVal;

        }
        /// <summary>
        /// These three tuning setters change only the current network object and do nothing before
        /// the first discovery.
        /// </summary>
        public void ChangeTempBufferSize(int NewBufferSize)
        {
            if (NetworkCommObj != null)
            {
                NetworkCommObj.BUFFER_SIZE = NewBufferSize;
            }
        }
        public void ChangeTempWriteDelay(int NewWriteDelay)
        {
            if (NetworkCommObj != null)
            {
                NetworkCommObj.WRITE_DELAY = NewWriteDelay;
            }
        }
        public void ChangeTempWriteMethod(int NewWriteMethod)
        {
            if (NetworkCommObj != null)
            {
                NetworkCommObj.UPDATE_METHOD = NewWriteMethod;
            }
        }
        /// <summary>
        /// Raises PropertyChanged with the given name; the ?. skips the call when nothing is
        /// subscribed.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Builds a display version and a sortable number from the assembly version, then compares
        /// the number with the one stored in ver.txt under the common application data folder. When
        /// the file is new or the version is higher, it stores the number and logs an
        /// installed-version message. A lower or equal version, or an empty first line, changes
        /// nothing. SiteLayout must already hold its root, because the message reads SiteLayout[0].
        /// </summary>
        public async Task ValidateCurrentVersion()
        {
            try
            {
                string strBeta = "";
                int buildIncrement = 0;
                //Populate version string
                Version version = typeof(ErrorReport).Assembly.GetName().Version;
                if (version.Revision > 0 && version.Revision < 101)
                {
                    strBeta = "." + version.Revision.ToString() + " BETA";
                }
                else
                {
                    if (version.Revision > 100)
                    {
                        buildIncrement = 1;
                        strBeta = " rc" + version.Revision.ToString().Substring(1, 2).TrimStart(new Char[] { '0' });
                    }
                }
                string myVersion = version.Major.ToString() + "." + version.Minor.ToString() + "." + (version.Build + buildIncrement).ToString() + strBeta;


                string strLastKnownVersion = "";
                // The numeric form pads minor, build and revision to three digits, so 2.5.4 with
                // revision 105 becomes "2005004105". Newer versions compare larger as long as each
                // part stays below 1000.
                string strVersion = version.Major.ToString() + version.Minor.ToString("D3") + (version.Build + buildIncrement).ToString("D3") + version.Revision.ToString("D3");
                long lngVersion = Convert.ToInt64(strVersion);


                //Log first time running
                const string strFilename = "ver.txt";
                string strSubdir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GUDA\\";
                System.IO.Directory.CreateDirectory(strSubdir);
                string VersionFile = System.IO.Path.Combine(strSubdir, strFilename);
                if (System.IO.File.Exists(VersionFile))
                {
                    using (StreamReader srr = new StreamReader(VersionFile))
                    {
                        strLastKnownVersion = srr.ReadLine();
                    }
                    await Task.Delay(1000);
                    // An empty stored line skips the update; a non-numeric line makes Convert
                    // throw, and the catch logs it.
                    if ((strLastKnownVersion != "") && (lngVersion > Convert.ToInt64(strLastKnownVersion)))
                    {
                        // The file is deleted and rewritten, so it holds only the newest version
                        // number.
                        File.Delete(VersionFile);
                        await Task.Delay(1000);
                        using (StreamWriter sw = new StreamWriter(VersionFile, true))
                        {
                            await sw.WriteLineAsync(strVersion);
                            await sw.FlushAsync();
                            sw.Close();
                            sw.Dispose();
                        }


                        LogMessage("INSTALLED VERSION: " + myVersion + " || Site: " + SiteLayout[0].Name);
                    }
                }
                else
                {
                    using (StreamWriter sw = new StreamWriter(VersionFile, true))
                    {
                        await sw.WriteLineAsync(strVersion);
                        await sw.FlushAsync();
                        sw.Close();
                        sw.Dispose();
                    }

                    LogMessage("INSTALLED VERSION: " + myVersion + " || Site: " + SiteLayout[0].Name);
                }
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Applies the same display-version rule as ValidateCurrentVersion, then builds a new
        /// global Serilog logger with a Seq sink. It writes one warning-level entry with the
        /// application, version, user, machine, stored geo location and message, and then closes
        /// and flushes the logger. Each call replaces the static Log.Logger before closing it.
        /// </summary>
        public void LogMessage(string msg)
        {
            string strBeta = "";
            int buildIncrement = 0;
            //Populate version string
            Version version = typeof(ErrorReport).Assembly.GetName().Version;
            if (version.Revision > 0 && version.Revision < 101)
            {
                strBeta = "." + version.Revision.ToString() + " BETA";
            }
            else
            {
                if (version.Revision > 100)
                {
                    buildIncrement = 1;
                    strBeta = " rc" + version.Revision.ToString().Substring(1, 2).TrimStart(new Char[] { '0' });
                }
            }
            string myVersion = version.Major.ToString() + "." + version.Minor.ToString() + "." + (version.Build + buildIncrement).ToString() + strBeta;

            Log.Logger = new LoggerConfiguration().WriteTo.Seq("https://applogger.example/").CreateLogger();
            Log.Warning("Application: {Application} || Version: {Version} || User: {UserName} || Machine: {MachineName} || Geo: {GeoLocation} || Message: {Msg}", "GUDA", myVersion, Environment.UserName, Environment.MachineName, Settings.Default.myGeoLocation, msg);
            Log.CloseAndFlush();
        }
        public List<string> FindNfcReaders()
        {
            return NfcCommObj.GetDevices();

        }
        /// <summary>
        /// Connects, then removes the handler before adding it again, so connecting a second time
        /// does not deliver card events twice.
        /// </summary>
        public void ConnectToNfcReader(string readername)
        {
            NfcCommObj.ConnectReader(readername);
            NfcCommObj.OnNfcCardStatusChange -= NfcCommObj_OnNfcCardStatusChange;
            NfcCommObj.OnNfcCardStatusChange += NfcCommObj_OnNfcCardStatusChange;
        }

        private void NfcCommObj_OnNfcCardStatusChange(bool IsProcessingCard, bool IsFinishedProcessing, string StatusMessage)
        {
            OnNfcCardStatusChange.Invoke(IsProcessingCard, IsFinishedProcessing, StatusMessage);
        }

        public bool IsNfcCardReaderConnected()
        {
            return NfcCommObj.IsReaderConnected;
        }
        public bool IsNfcCardConnected()
        {
            return NfcCommObj.IsCardConnected;
        }
        public string GetJsonTextRead()
        {
            return NfcCommObj.JsonStringRead;
        }
        public void CancelReadingNfcCard()
        {
            NfcCommObj.CancelCracking = true;
        }

        public async Task FormatCard()
        {
            await NfcCommObj.FormatCard();
        }

        public async Task WriteNfcConfig(ConfigData configData)
        {
            try
            {
                string NfcConfigJsonASCII = "";
                foreach (ConfigData section in configData.Sections)
                {
                    // This changes the caller's configData in place, so a title "Door Schedule 03"
                    // becomes "03". A title shorter than two characters throws, and nothing is
                    // written.
                    section.Title = section.Title.Substring(section.Title.Length - 2, 2);
                }

                NfcConfigJsonASCII = JsonConvert.SerializeObject(configData.Sections, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { ContractResolver = new NfcConfigContractResolver(), NullValueHandling = NullValueHandling.Ignore });
                OnCustomDebugger.Invoke(NfcConfigJsonASCII);
                // Plain text replacement on the serialized string:
                // {"Title":"03","Settings":[{"Ident":"A1","Value":"5"}]} becomes
                // {"T":"03","S":[{"I":"A1","V":"5"}]}. The debug log above shows the form with
                // full names.
                NfcConfigJsonASCII = NfcConfigJsonASCII.Replace("\"Title\"", "\"T\"");
                NfcConfigJsonASCII = NfcConfigJsonASCII.Replace("\"Settings\"", "\"S\"");
                NfcConfigJsonASCII = NfcConfigJsonASCII.Replace("\"Ident\"", "\"I\"");
                NfcConfigJsonASCII = NfcConfigJsonASCII.Replace("\"Value\"", "\"V\"");
                await NfcCommObj.FormatCard();
                await NfcCommObj.WriteCard(NfcConfigJsonASCII);

                await Task.Yield();
            }
            catch (Exception ex)
            {
                ErrorFile.CaughtErrorMsg(ex);
            }
        }



        /// <summary>
        /// Event signatures for the notices this view model raises. CustomDebugger's level defaults
        /// to 1; the packet dumps and per-setting traces here pass 2.
        /// </summary>
        public delegate void LoginResults(int Status);
        public delegate void UpdatedStatus(StatusData statusData);
        public delegate void UpdatedConfig(ConfigData configData);
        public delegate void UpdateProgress(long position, long total, double avgwritespeed);
        public delegate void UpdatedMessage(MessageData messageData);
        public delegate void SiteLayoutChanged();
        public delegate void ReceiveDiscoveryReply(DiscoveryReplyData discoveryReplyData);
        public delegate void DisplayMessageBox(string MsgContent, string MsgTitle);
        public delegate void NfcCardStatusChange(bool IsProcessingCard, bool IsFinishedProcessing, string StatusMessage);
        public delegate void UDPConnectionStatusChange(bool IsConnected, string StatusMessage);
        public delegate void CustomDebugger(string DebugMessage, int DebugLevel = 1);
    }

}
