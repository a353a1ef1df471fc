using MahApps.Metro.Controls;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using UniversalDeviceApplication.ViewModels;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        // This class represents UI elements

        #region --- private delegated methods ---

        // Delegate methods are for methods that require invoking UI elements from a different thread
        private delegate void RefreshConfigDelegate(Models.ConfigData configData);
        private delegate void RefreshStatusDelegate(Models.StatusData statusData);
        private delegate void RefreshDeviceListDelegate(double DeviceListItemWidth);
        private delegate void ShowMessageBoxDelegate(string MsgContent, string MsgTitle, int LoginStatus = -1);
        private delegate void ShowDeviceMessageDelegate(string MsgTitle, string MsgMessage, string MsgDetail, int MsgType);
        private delegate void ShowChangeUsernamePasswordDelegate();
        private delegate void BeginFirmwareUpdateDelegate();
        private delegate void BeginSP2ConfigUpdateDelegate();
        private delegate void BeginSnapshotDownloadDelegate();
        private delegate void BeginDiagnosticLogsDownloadDelegate();
        private delegate void BeginCsrFileDownloadDelegate();
        private delegate void BeginSslCertFileUploadDelegate();
        private delegate void HandleConnect2IpAddressDelegate(string IpAddress);
        private delegate void WriteDebugMessageDelegate(string DebugMessage, int DebugLevel = 1);
        private delegate void UpdateSiteTreeDelegate(Models.DiscoveryReplyData discoveryReplyData);

        #endregion

        #region --- Dependency Properties ---

        /// <summary>This holds the # of columns on the discovered devices scroller.</summary>
        public static readonly DependencyProperty DiscoveryGridColumnsProperty =
            DependencyProperty.Register("DiscoveryGridColumns", typeof(int), typeof(MainWindow), new PropertyMetadata(3));

        #endregion

        #region --- Private variable declarations ---

        // These are various timers used in this class (UI related)
        private DispatcherTimer ConnectionTimer;
        private DispatcherTimer RefreshDeviceListTimer;
        private DispatcherTimer DeviceDiscoveryTimeout;
        private DispatcherTimer AutoDiscoveryTimer;
        private DispatcherTimer VersionCheckTimer;
        private DispatcherTimer SendKeyStrokeTimer;
        private DispatcherTimer MultiDeviceUpdateTimer;
        private DispatcherTimer InactivityTimer;

        // Miscellaneous
        private double CurrentDeviceListItemWidth;                  // The current width of an adverstisement tile in the device list

        // Boolean variables for internal program control use
        private bool IsLoggingIn;                                   // Set to true when the login process is occurring (between sending the connection request and receiving the key back from the device)
        private bool IsDiscoveringDevices;                          // Set to true when more than one discovery reply is received from the discovery request packet broadcast
        private bool IsConnected;                                   // Set to true when the device is connected via TCP
        public bool UserAbortFileTransfer;                          // Determines if the user aborted the file transfer process from the UI
        private bool FinishedImportingFile = false;                 // Determines if the user finished importing a configuration file, as to avoid showing "connected to..." on status bar
        private bool IsChangePasswordRequired = false;              // Determines if the message sent from the device was to force the user to change their password due to them using the default user/pass        
        private bool IsFirmwareUpdateStarted = false;               // Determines if the user started the firmware update
        private bool IsSP2ConfigUpdateStarted = false;              // Determines if the user started the SP2 config update
        private bool IsMultiDeviceFirmwareUpdateActive;             // A firmware update of several devices is running
        private bool IsDownloadInProgress;                          // A file is being sent to or taken from the device
        private bool IsSimpleLoginLogoutActive;                     // Logging in and out only to read a device's configuration
        private bool IsResyncLocalConfigActive;                     // Logging in to save the device's configuration locally
        private bool IsAttemptRebootDeviceActive;                   // Logging in to reboot a device from the site tree
        private bool IsMulticastStopped;                            // Device discovery is paused
        private bool IsDeviceConnectionLocked;                      // Automatic logout is suspended
        private bool IsNfcTemplateLoaded;                           // The NFC tool shows the access control template
        private bool IsSnapshotDownloadStarted;                     // The user started a snapshot download
        private bool IsDiagnosticLogsDownloadStarted;               // The user started a diagnostic logs download
        private bool IsCsrFileDownloadStarted;                      // The user started a CSR download
        private bool IsViewOnlyConfig;                              // The configuration shown is a local file, not a connected device
        private bool IsDeviceConnectionOverride;                    // Automatic logout is turned off by the user
        private bool IsInterruptedStatupSequence = true;            // Set to false once the startup has found the devices
        private bool IsBeginFirmwareUpdate;                         // The firmware file transfer may begin
        private bool IsSkippingDevicesNow;                          // A multi-device update is retrying the devices it skipped
        private bool IsEntryStationGraphicsUpdateStarted;           // The user started the entry station image upload
        private bool IsWavFileUploadStarted;                        // The user started a WAV file upload
        private bool IsSslCertFileUploadStarted;                    // The user started an SSL certificate upload
        private bool IsUpdatingNfcTemplateFile;                     // The local NFC template is being replaced by the device's
        private bool IsDeviceMessageBoxOpen;                        // A device message is on the screen
        private bool IsUpdatingSiteTree;                            // A discovery reply is being put in the site tree

        // The devices shown in the list, and what was cut for pasting elsewhere in the site tree
        private ObservableCollection<SiteObject> FilteredDeviceList = new ObservableCollection<SiteObject>();
        private SiteObject CutSiteObject;
        private ObservableCollection<SiteObject> CutSiteObjects = new ObservableCollection<SiteObject>();
        private Point dragStartPoint;

        private CameraTestWindow cameraTestWindow;
        private int DeviceFirmwareUpdateCount;                      // Devices updated in a multi-device update
        private Exception CurrentCriticalError;                     // The last critical error reported

        // The IP address a second start of the program asks to connect to ("0.0.0.0" for none)
        public static string IpAddressConnectionRequest = "0.0.0.0";

        #endregion
    }
}
