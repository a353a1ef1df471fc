using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using UniversalDeviceApplication.Models;

namespace UniversalDeviceApplication.ViewModels {
    /// <summary>
    /// Holds the device session state shown by the view and routes packets from NetworkComm to it.
    /// The events below are raised without a null check, so each needs a subscriber before it
    /// fires. Otherwise the exception is caught and logged, and the rest of that step is skipped.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged {
        #region EVENT DECLARATIONS
        public event PropertyChangedEventHandler PropertyChanged;
        public delegate void LoginResults( int Status );
        public event LoginResults OnLoginResults;
        public delegate void UpdatedStatus( StatusData statusData );
        public event UpdatedStatus OnUpdatedStatus;
        public delegate void UpdatedConfig( ConfigData configData );
        public event UpdatedConfig OnUpdatedConfig;
        public delegate void UpdateProgress( long position, long total );
        public event UpdateProgress OnUpdateProgress;
        public delegate void UpdatedMessage( MessageData messageData );
        public event UpdatedMessage OnUpdatedMessage;
        public delegate void ReceiveDiscoveryReply();
        public event ReceiveDiscoveryReply OnReceiveDiscoveryReply;
        public delegate void DisplayMessageBox( string MsgContent, string MsgTitle );
        public event DisplayMessageBox OnDisplayMessageBox;
        #endregion //End of Event Declarations

        #region PROPERTIES
        public ErrorReport ErrorFile = new ErrorReport();
        public ObservableCollection<ConfigData> currentConfigData = new ObservableCollection<ConfigData>();
        public ObservableCollection<ConfigSettings> currentSettingsData = new ObservableCollection<ConfigSettings>();
        public ObservableCollection<StatusData> currentStatusData = new ObservableCollection<StatusData>();
        public ObservableCollection<StatusStatus> currentStatusStatus = new ObservableCollection<StatusStatus>();
        public ObservableCollection<DiscoveryReplyData> DiscoveredDevices = new ObservableCollection<DiscoveryReplyData>();
        public ObservableCollection<NetworkDevice> LocalNetworkDevices = new ObservableCollection<NetworkDevice>();
        public CustomTimeZones CustomTimeZoneObj = new CustomTimeZones();
        public string SelectedTimeZoneRegion = "";
        public string SelectedLocalTimeZone = "";
        public string SelectedNetworkIPAddress = "";
        public NetworkComm NetworkCommObj = null;
        public DiscoveryReplyData SelectedDeviceObj = new DiscoveryReplyData();
        public long _PackIDValue = 0;
        public bool IsKeyReceived = false;
        public int LoginAttempts = 0;
        public string FirmwareFilePath = "";
        public string SP2ConfigFilePath = "";
        private int NumImportedSettings;
        public int InvalidConfigurationFields = 0;

        private string _statusBarMessage { get; set; }
        public string StatusBarMessage {
            get { return _statusBarMessage; }
            set {
                _statusBarMessage = value;
                OnPropertyChanged( "StatusBarMessage" );
            }
        }
        private bool _isDeviceConnected { get; set; }
        public bool IsDeviceConnected {
            get { return _isDeviceConnected; }
            set {
                _isDeviceConnected = value;
                OnPropertyChanged( "IsDeviceConnected" );
            }
        }
        private bool _isNeedingReboot { get; set; }
        public bool IsNeedingReboot {
            get { return _isNeedingReboot; }
            set {
                _isNeedingReboot = value;
                OnPropertyChanged( "IsNeedingReboot" );
            }
        }
        private double _gridAreaHeight { get; set; }
        public double GridAreaHeight {
            get { return _gridAreaHeight; }
            set {
                _gridAreaHeight = value;
                OnPropertyChanged( "GridAreaHeight" );
            }
        }
        #endregion //End of Properties

        #region METHODS

        /// <summary>
        /// Replaces each invalid file name character with an underscore, e.g. "A/B:C" becomes
        /// "A_B_C". A null name throws.
        /// </summary>
        public string GetSafeFilename( string filename ) {
            return string.Join( "_", filename.Split( Path.GetInvalidFileNameChars() ) );
        }

        /// <summary>
        /// Writes a header line "DeviceType[n]" and then the JSON of the first root config.
        /// ImportLocalConfig relies on this exact layout. An empty currentConfigData throws at the
        /// index, and the exception is logged.
        /// </summary>
        public async Task SaveConfigLocally() {
            try {
                string fileName = "";
                string ConfigJsonString = "";

                SaveFileDialog dialog = new SaveFileDialog {
                    CreatePrompt = true,
                    OverwritePrompt = true,
                    DefaultExt = "json",
                    Filter = "JSON Files (*.json)|*.json",
                    FileName = GetSafeFilename( SelectedDeviceObj.Name ),
                    InitialDirectory = Environment.GetFolderPath( Environment.SpecialFolder.Personal )
                };

                if( dialog.ShowDialog() == true ) {
                    fileName = dialog.FileName;
                    // Null properties are left out, so an import only touches settings that are
                    // present in the file.
                    ConfigJsonString = JsonConvert.SerializeObject( currentConfigData[0], Formatting.Indented, new JsonSerializerSettings {
                        ContractResolver = new JsonPropertiesResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    } );

                    using( StreamWriter sw = new StreamWriter( fileName, false ) ) {
                        //DeviceType[1]{"Name":"HUB-BCOM Config"....}
                        await sw.WriteLineAsync( "DeviceType[" + SelectedDeviceObj.DeviceType.ToString() + "]" );
                        await sw.WriteLineAsync( ConfigJsonString );
                        await sw.FlushAsync();
                        sw.Close();
                        sw.Dispose();
                    }
                    ConfigJsonString = null;
                    dialog = null;
                    GC.Collect();
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Applies values from a saved file onto the current config in place. Files without the
        /// "DeviceType" header are ignored without any message. Nothing is sent to the device here.
        /// </summary>
        public async Task ImportLocalConfig() {
            try {
                string fileName = "";
                string ConfigJsonString = "";

                ObservableCollection<ConfigData> ImportedConfigData = new ObservableCollection<ConfigData>();

                OpenFileDialog dialog = new OpenFileDialog {
                    DefaultExt = "json",
                    Filter = "JSON Files (*.json)|*.json",
                    InitialDirectory = Environment.GetFolderPath( Environment.SpecialFolder.Personal )
                };

                if( dialog.ShowDialog() == true ) {
                    fileName = dialog.FileName;
                    byte[] buffer;

                    using( FileStream SourceStream = File.Open( fileName, FileMode.Open ) ) {
                        buffer = new byte[SourceStream.Length];
                        await SourceStream.ReadAsync( buffer, 0, ( int )SourceStream.Length );
                    }
                    // Decoded as ASCII, so any non-ASCII character in the file turns into '?'.
                    ConfigJsonString = Encoding.ASCII.GetString( buffer );

                    //DeviceType[n]{"Name":"HUB-BCOM Config"....}
                    if( ConfigJsonString.StartsWith( "DeviceType" ) ) {
                        // "DeviceType[" is 11 characters long, so index 11 is the type digit. Only
                        // one character is read, so the header must hold a single-digit type.
                        short DeviceType = Convert.ToInt16( ConfigJsonString.Substring( 11, 1 ) );
                        // Skips the 13-character header plus the carriage return. The line feed
                        // that is left is whitespace, which the JSON parser accepts.
                        ConfigJsonString = ConfigJsonString.Substring( 14 );

                        //check if device type matches DeviceType
                        if( DeviceType == SelectedDeviceObj.DeviceType ) {
                            ImportedConfigData.Add( JsonConvert.DeserializeObject<ConfigData>( ConfigJsonString ) );
                            // Reset before the walk, because UpdateCurrentSetting adds to this
                            // count for each value it copies.
                            NumImportedSettings = 0;

                            StatusBarMessage = "Importing device settings...";
                            await ReadImportedSettings( ImportedConfigData );
                            StatusBarMessage = "IMPORT COMPLETE: " + NumImportedSettings.ToString() + " settings were imported.  ATTENTION: The new settings have not been applied to the device.";
                        } else {
                            StatusBarMessage = "IMPORT UNSUCCESSFUL: 0 settings were imported.  Try selecting a different file to import.";
                            OnDisplayMessageBox( "The settings for the type of device being imported does not match the current device!  Try selecting a different file to import.", "Import Configuration Data Warning" );
                        }
                    }
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Walks the imported tree depth first. Each setting is looked up by section title and
        /// Ident anywhere in the current tree, not only at the same depth.
        /// </summary>
        private async Task ReadImportedSettings( ObservableCollection<ConfigData> ImportedConfigDataCollection ) {
            try {
                foreach( var importdata in ImportedConfigDataCollection ) {
                    if( importdata.Settings != null ) {
                        foreach( var setting in importdata.Settings ) {
                            await UpdateCurrentSetting( currentConfigData, importdata.Title, setting.Ident, setting.Value );
                        }
                    }

                    if( importdata.Sections != null )
                        await ReadImportedSettings( importdata.Sections );
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Searches the whole current tree recursively. Only settings marked AllowCopy are
        /// overwritten. If several sections share the title, or several settings share the Ident,
        /// all of them are updated and each one is counted.
        /// </summary>
        private async Task UpdateCurrentSetting( ObservableCollection<ConfigData> CurrentConfigDataCollection, string SectionTitle, string IdentSetting, string ValueSetting ) {
            try {
                foreach( var currData in CurrentConfigDataCollection ) {
                    //locate SectionTitle
                    if( ( currData.Title == SectionTitle ) && ( currData.Settings != null ) ) {
                        foreach( var settings in currData.Settings ) {
                            //locate IdentSetting
                            if( ( settings.Ident == IdentSetting ) && ( settings.AllowCopy == true ) ) {
                                //replace current setting value with ValueSetting
                                settings.Value = ValueSetting;
                                NumImportedSettings += 1;
                            }
                        }
                    }

                    if( currData.Sections != null )
                        await UpdateCurrentSetting( currData.Sections, SectionTitle, IdentSetting, ValueSetting );
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Adds another root config instead of replacing the current one. Saving and updating the
        /// device use index 0 only, so an earlier root still takes precedence.
        /// </summary>
        public async Task OpenJsonFile() {
            try {
                string fileName = "";
                OpenFileDialog dialog = new OpenFileDialog {
                    DefaultExt = "*.JSON"
                };

                if( dialog.ShowDialog() == true ) {
                    fileName = dialog.FileName;
                    byte[] buffer;

                    using( FileStream SourceStream = File.Open( fileName, FileMode.Open ) ) {
                        buffer = new byte[SourceStream.Length];
                        await SourceStream.ReadAsync( buffer, 0, ( int )SourceStream.Length );
                    }

                    if( currentConfigData == null )
                        currentConfigData = new ObservableCollection<ConfigData>();

                    currentConfigData.Add( JsonConvert.DeserializeObject<ConfigData>( Encoding.ASCII.GetString( buffer ) ) );
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Reads tzones.json from the application folder. If the file is missing, the error is
        /// logged and the existing time zone object is kept, so the region lookups see an empty
        /// default.
        /// </summary>
        public async Task BuildTimeZoneRegions() {
            try {
                string _fileName = AppDomain.CurrentDomain.BaseDirectory + "tzones.json";

                if( File.Exists( _fileName ) ) {
                    byte[] buffer;

                    using( FileStream SourceStream = File.Open( _fileName, FileMode.Open ) ) {
                        buffer = new byte[SourceStream.Length];
                        await SourceStream.ReadAsync( buffer, 0, ( int )SourceStream.Length );
                    }

                    CustomTimeZoneObj = JsonConvert.DeserializeObject<CustomTimeZones>( Encoding.ASCII.GetString( buffer ) );
                } else
                    await ErrorFile.GenericError( "MISSING FILE: " + _fileName + "  Unable to build the Time Zone comboboxes!!" );
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        public async void UpdateLocalTimeZoneTime() {
            await NetworkCommObj.SetLocalTimeZone( SelectedTimeZoneRegion, SelectedLocalTimeZone );
            await NetworkCommObj.SetLocalTime();
        }

        /// <summary>
        /// The NetworkComm instance is created once and its handlers are attached only then, so
        /// repeated discoveries do not subscribe twice.
        /// </summary>
        public async Task DiscoverDevices() {
            try {
                StatusBarMessage = "Initializing device discovery...";
                DiscoveredDevices.Clear();
                GC.Collect();

                if( NetworkCommObj == null ) {
                    NetworkCommObj = new NetworkComm();
                    NetworkCommObj.OnDataRecived += new NetworkComm.DataRecived( NetworkCommObj_OnDataRecived );
                    NetworkCommObj.OnSocketConnectionStatus += new NetworkComm.SocketConnectionStatus( NetworkCommObj_OnSocketConnectionStatus );
                    NetworkCommObj.OnUpdateProgress += new NetworkComm.UpdateProgress( NetworkCommObj_OnUpdateProgress );
                }

                // Set on every run so that a change of adapter takes effect on the next discovery.
                NetworkCommObj.LocalNetworkIPAddress = SelectedNetworkIPAddress;
                StatusBarMessage = "Looking for devices...";
                await NetworkCommObj.DeviceDiscovery();
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Only sets a flag. It does nothing until discovery has created the NetworkComm instance.
        /// </summary>
        public void ChangeNetworkInterface() {
            if( NetworkCommObj != null )
                NetworkCommObj.IsNewNetworkInterface = true;
        }

        /// <summary>
        /// Handlers are detached before the reference is dropped, so the old instance cannot raise
        /// events into this view model.
        /// </summary>
        private async Task CancelNetworkComm() {
            try {
                if( NetworkCommObj != null ) {
                    NetworkCommObj.OnDataRecived -= new NetworkComm.DataRecived( NetworkCommObj_OnDataRecived );
                    NetworkCommObj.OnSocketConnectionStatus -= new NetworkComm.SocketConnectionStatus( NetworkCommObj_OnSocketConnectionStatus );
                    NetworkCommObj.OnUpdateProgress -= new NetworkComm.UpdateProgress( NetworkCommObj_OnUpdateProgress );
                    await NetworkCommObj.CancelMulticastUdpClient();
                    NetworkCommObj = null;
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        private void NetworkCommObj_OnUpdateProgress( long position, long total ) {
            OnUpdateProgress( position, total );
        }

        /// <summary>
        /// Only the loss of the connection is acted on. The session flags are cleared, and a null
        /// status tells the view to clear its status display.
        /// </summary>
        private void NetworkCommObj_OnSocketConnectionStatus( bool IsSocketConnected ) {
            if( IsSocketConnected == false ) {
                StatusBarMessage = "WARNING!!  The TCP connection was lost!!";
                IsDeviceConnected = false;
                IsKeyReceived = false;
                OnUpdatedStatus( null );
            }
        }

        /// <summary>
        /// The login result does not come back from this call. It arrives later as packet type 8 in
        /// NetworkCommObj_OnDataRecived.
        /// </summary>
        public async Task DeviceLogin( string UserName, string Password ) {
            try {
                StatusBarMessage = "Attempting to login...";
                IsNeedingReboot = false;

                await NetworkCommObj.TryLogin( UserName, Password );
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        public async Task ChangeUsernamePassword( string UserName, string Password ) {
            try {
                await NetworkCommObj.SetUsernamePassword( UserName, Password );
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// The UI collections are cleared before the network calls. If the logout call throws, the
        /// connection flags below are not reset.
        /// </summary>
        public async Task DeviceLogout() {
            try {
                CleanupUI();
                await NetworkCommObj.DeviceLogout();
                NetworkCommObj.CloseTCPConnection();
                IsDeviceConnected = false;
                IsKeyReceived = false;
                StatusBarMessage = "Ready to discover devices.";
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        public async Task DeviceReset() {
            try {
                CleanupUI();
                await NetworkCommObj.DeviceReset();
                NetworkCommObj.CloseTCPConnection();
                IsDeviceConnected = false;
                IsKeyReceived = false;
                StatusBarMessage = "Ready to discover devices.";
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        public async Task DeviceEnableDisable() {
            try {
                await NetworkCommObj.DeviceEnableDisable();
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        private void CleanupUI() {
            currentSettingsData.Clear();
            currentConfigData.Clear();
            currentStatusStatus.Clear();
            currentStatusData.Clear();
            DiscoveredDevices.Clear();

            GC.Collect();
        }

        public async Task LocateFirmwareUpdateFile() {
            try {
                // Cleared first, so cancelling the dialog leaves no earlier file selected.
                // UpdateFirmware treats an empty path as "no file chosen".
                FirmwareFilePath = "";
                var dlg = new OpenFileDialog();
                if( dlg.ShowDialog() == true )
                    FirmwareFilePath = dlg.FileName;
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        public async Task UpdateFirmware() {
            // Nothing is sent unless a file was chosen.
            if( FirmwareFilePath != "" )
                await NetworkCommObj.StartUpdateFileServer( FirmwareFilePath, 6 );
        }

        public async Task UpdateSP2ConfigStart() {
            if( SP2ConfigFilePath != "" )
                await NetworkCommObj.StartUpdateFileServer( SP2ConfigFilePath, 9 );
        }

        public void AbortFileTransfer() {
            NetworkCommObj.UserAbortFileTransfer = true;
        }

        public async Task LocateSP2ConfigFile() {
            try {
                SP2ConfigFilePath = "";
                var dlg = new OpenFileDialog();
                if( dlg.ShowDialog() == true )
                    SP2ConfigFilePath = dlg.FileName;
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Returns the result of the validation even when starting the client threw.
        /// </summary>
        public async Task<bool> OpenTCPConnection() {
            try {
                NetworkCommObj.TCP_IPaddress = SelectedDeviceObj.IPaddress;
                NetworkCommObj.TCP_Port = SelectedDeviceObj.Port;
                StatusBarMessage = "Attempting connection with " + SelectedDeviceObj.Name + "...";
                await NetworkCommObj.StartTCPClient();
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
            return NetworkCommObj.ValidateTcpConnection();
        }

        /// <summary>
        /// Adds to InvalidConfigurationFields without resetting it. Callers must set it to zero
        /// before the top-level call.
        /// </summary>
        public async Task ValidateConfigurationData( ObservableCollection<ConfigData> ConfigDataCollection ) {
            try {
                foreach( var configdata in ConfigDataCollection ) {
                    if( configdata.Settings != null ) {
                        foreach( var settings in configdata.Settings ) {
                            if( settings.IsValidData == false )
                                InvalidConfigurationFields += 1;
                        }
                    }

                    if( configdata.Sections != null )
                        await ValidateConfigurationData( configdata.Sections );
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Keeps DiscoveredDevices sorted by Name using culture-sensitive CompareTo. A name equal
        /// to an existing one goes after it, e.g. inserting "B" into [A, B, C] gives [A, B, B, C].
        /// A null name throws, and the exception is logged.
        /// </summary>
        private async void InsertNewDeviceFound( DiscoveryReplyData discoveryReplyData ) {
            try {
                int i = 0;
                foreach( DiscoveryReplyData item in DiscoveredDevices ) {
                    // Negative if provided name sorts before the element's name
                    if( discoveryReplyData.Name.CompareTo( item.Name ) < 0 ) {
                        DiscoveredDevices.Insert( i, discoveryReplyData );
                        return;
                    }
                    i++;
                }
                // If no items have been inserted (because provided name is last alphabetically)
                DiscoveredDevices.Add( discoveryReplyData );
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Dispatches on the packet type found by text match. This is async void, so it must catch
        /// everything itself; an escaping exception would not reach any caller.
        /// </summary>
        private async void NetworkCommObj_OnDataRecived( string data ) {
            try {
                int PacketType = GetPacketType( data );

                switch( PacketType ) {
                    case 3: //DiscoveryReply
                        DiscoveryReplyPacket DiscPacket = new DiscoveryReplyPacket();
                        DiscoveryReplyData DiscData = new DiscoveryReplyData();
                        DiscPacket = JsonConvert.DeserializeObject<DiscoveryReplyPacket>( data );
                        DiscData = DiscPacket.P_DATA;
                        // Inserted before the event is raised, so the subscriber and the count
                        // below already see the new device.
                        InsertNewDeviceFound( DiscData );
                        OnReceiveDiscoveryReply();

                        DiscData = null;
                        StatusBarMessage = DiscoveredDevices.Count.ToString() + " devices found.";

                        DiscData = null;
                        break;
                    case 4: //ConfigGet
                        ConfigPacket ConfigPacket = new ConfigPacket();
                        ConfigPacket = JsonConvert.DeserializeObject<ConfigPacket>( data );
                        if( currentConfigData == null )
                            currentConfigData = new ObservableCollection<ConfigData>();
                        OnUpdatedConfig( ConfigPacket.P_DATA );
                        ConfigPacket = null;
                        break;
                    case 5: //StatusData
                        StatusPacket StatusPacket = new StatusPacket();
                        StatusPacket = JsonConvert.DeserializeObject<StatusPacket>( data );
                        OnUpdatedStatus( StatusPacket.P_DATA );
                        StatusPacket = null;
                        break;
                    case 6: //UpdateFileConfirmation
                        break;
                    case 7: //UpdateFileDownload
                        break;
                    case 8: //LoginResults
                        AuthPacket LoginResOnDataRecivedPacket = new AuthPacket();
                        LoginResOnDataRecivedPacket = JsonConvert.DeserializeObject<AuthPacket>( data );

                        OnLoginResults( LoginResOnDataRecivedPacket.P_DATA.Status );
                        // Only status 1 is treated as a successful login. The discovery list is
                        // cleared once a device is connected.
                        if( LoginResOnDataRecivedPacket.P_DATA.Status == 1 ) {
                            StatusBarMessage = "Connected to " + SelectedDeviceObj.Name;
                            IsDeviceConnected = true;
                            NetworkCommObj.IsUserAuthenticated = true;
                            DiscoveredDevices.Clear();
                        }

                        LoginResOnDataRecivedPacket = null;
                        break;
                    case 9: //Encryption Key
                        KeyPacket EKdPacket1 = new KeyPacket();
                        KeyData EKdData1 = new KeyData();
                        EKdPacket1 = JsonConvert.DeserializeObject<KeyPacket>( data );
                        EKdData1 = EKdPacket1.P_DATA;
                        // Encoding.Default is the machine's ANSI code page, so key characters
                        // above 127 may turn into different bytes on different systems.
                        NetworkCommObj.EncryptionKey = Encoding.Default.GetBytes( EKdData1.Key );
                        IsKeyReceived = true;

                        EKdData1 = null;
                        break;
                    case 10: //MessageData
                        MessagePacket MessageDataPacket = new MessagePacket();
                        MessageDataPacket = JsonConvert.DeserializeObject<MessagePacket>( data );
                        OnUpdatedMessage( MessageDataPacket.P_DATA );
                        MessageDataPacket = null;
                        break;
                    default:
                        break;
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Sends only the first root config. Any roots added later by OpenJsonFile are not sent. An
        /// empty collection throws, and the exception is logged.
        /// </summary>
        public async void UpdateDevice() {
            try {
                await NetworkCommObj.UpdateConfig( currentConfigData[0] );
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Adds one entry per IPv4 address on each adapter that is up. An adapter with two IPv4
        /// addresses appears twice with the same Name.
        /// </summary>
        public async Task BuildNetworkDeviceList( bool IsListRefreshed ) {
            try {
                LocalNetworkDevices.Clear();

                if( NetworkCommObj != null )
                    NetworkCommObj.IsNewNetworkInterface = IsListRefreshed;

                foreach( NetworkInterface netInter in NetworkInterface.GetAllNetworkInterfaces() ) {
                    if( netInter.OperationalStatus == OperationalStatus.Up ) {
                        foreach( var addrInfo in netInter.GetIPProperties().UnicastAddresses ) {
                            if( addrInfo.Address.AddressFamily == AddressFamily.InterNetwork ) {
                                var mDev = new NetworkDevice();
                                mDev.Name = netInter.Name;
                                mDev.Description = netInter.Description;
                                mDev.IPAddress = addrInfo.Address.ToString();
                                LocalNetworkDevices.Add( mDev );
                            }
                        }
                    }
                }
            } catch( Exception ex ) {
                await ErrorFile.ErrorCollection( ex );
            }
        }

        /// <summary>
        /// Returns the index of the last match, or -1 if there is none. With duplicate adapter
        /// names, the last entry wins.
        /// </summary>
        public int FindNetworkDeviceIndex( string Title ) {
            int rIndex = -1;
            int index = 0;

            foreach( NetworkDevice networkDevice in LocalNetworkDevices ) {
                if( networkDevice.Name == Title ) {
                    rIndex = index;
                }
                index++;
            }
            return rIndex;
        }

        /// <summary>
        /// Returns the index of the last region with this name, or -1 if there is none or no time
        /// zone data is loaded.
        /// </summary>
        public int FindRegionIndex( string Region ) {
            int rIndex = -1;
            int index = 0;

            if( CustomTimeZoneObj != null ) {
                foreach( Regions region in CustomTimeZoneObj.Region ) {
                    if( region.Name == Region ) {
                        rIndex = index;
                    }
                    index++;
                }
            }
            return rIndex;
        }

        /// <summary>
        /// Returns the index of the last zone with this name, or -1 if there is none.
        /// </summary>
        public int FindZoneIndex( string Zone, ObservableCollection<LocalTimeZone> localTimeZones ) {
            int rIndex = -1;
            int index = 0;

            foreach( LocalTimeZone localTimeZone in localTimeZones ) {
                if( localTimeZone.ZoneName == Zone ) {
                    rIndex = index;
                }
                index++;
            }
            return rIndex;
        }

        /// <summary>
        /// Matches the literal text "P_TYPE":n with no space after the colon and a comma after the
        /// number. The trailing comma keeps type 1 from matching type 10. The checks run from 0
        /// upward, so if a string holds several such texts, the lowest number wins. Anything
        /// unmatched becomes 999 and falls through to the default case.
        /// </summary>
        private int GetPacketType( string JsonPacketString ) {
            int PacketType = -1;
            if( JsonPacketString.Contains( "\"P_TYPE\":0," ) )
                PacketType = 0;
            else if( JsonPacketString.Contains( "\"P_TYPE\":1," ) )
                PacketType = 1;
            else if( JsonPacketString.Contains( "\"P_TYPE\":2," ) )
                PacketType = 2;
            else if( JsonPacketString.Contains( "\"P_TYPE\":3," ) )
                PacketType = 3;
            else if( JsonPacketString.Contains( "\"P_TYPE\":4," ) )
                PacketType = 4;
            else if( JsonPacketString.Contains( "\"P_TYPE\":5," ) )
                PacketType = 5;
            else if( JsonPacketString.Contains( "\"P_TYPE\":6," ) )
                PacketType = 6;
            else if( JsonPacketString.Contains( "\"P_TYPE\":7," ) )
                PacketType = 7;
            else if( JsonPacketString.Contains( "\"P_TYPE\":8," ) )
                PacketType = 8;
            else if( JsonPacketString.Contains( "\"P_TYPE\":9," ) )
                PacketType = 9;
            else if( JsonPacketString.Contains( "\"P_TYPE\":10," ) )
                PacketType = 10;
            else
                PacketType = 999;

            return PacketType;
        }

        public void OnPropertyChanged( string name ) {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );
        }
        #endregion //End of Methods
    }
}
