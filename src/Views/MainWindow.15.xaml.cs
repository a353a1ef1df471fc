using AutoUpdaterDotNET;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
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
        private delegate void UpdateFileProgressDelegate(long position, long total);
        private delegate void CopyFirmwareFileLocallyDelegate(string FirmwareFilePath);
        private delegate void BeginFirmwareUpdateDelegate();
        private delegate void BeginSP2ConfigUpdateDelegate();

        #endregion

        #region --- Dependency Properties ---

        /// <summary>This holds the # of columns on the discovered devices scroller.</summary>
        public static readonly DependencyProperty DiscoveryGridColumnsProperty =
            DependencyProperty.Register("DiscoveryGridColumns", typeof(int), typeof(MainWindow), new PropertyMetadata(3));

        /// <summary>This holds the # of columns on the discovered devices scroller.</summary>
        public int DiscoveryGridColumns
        {
            get { return (int)GetValue(DiscoveryGridColumnsProperty); }
            set { SetValue(DiscoveryGridColumnsProperty, value); }
        }

        #endregion

        #region --- Private variable declarations ---

        // These are various timers used in this class (UI related)
        private DispatcherTimer ConnectionTimer;
        private DispatcherTimer RefreshDeviceListTimer;
        private DispatcherTimer DeviceDiscoveryTimeout;

        // Miscellaneous
        private double CurrentDeviceListItemWidth;                  // The current width of an adverstisement tile in the device list

        // Boolean variables for internal program control use
        private bool IsLoggingIn;                                   // Set to true when the login process is occurring (between sending the connection request and receiving the key back from the device)
        private bool IsDiscoveringDevices;                          // Set to true when more than one discovery reply is received from the discovery request packet broadcast
        private bool IsConnected;                                   // Set to true when the device is connected via TCP
        private bool IsInitialStartup = true;                       // Set to false when the initial startup of the program has completed
        public bool UserAbortFileTransfer;                          // Determines if the user aborted the file transfer process from the UI
        private bool FinishedImportingFile = false;                 // Determines if the user finished importing a configuration file, as to avoid showing "connected to..." on status bar
        private bool IsChangePasswordRequired = false;              // Determines if the message sent from the device was to force the user to change their password due to them using the default user/pass        
        private bool IsFirmwareUpdateStarted = false;               // Determines if the user started the firmware update
        private bool IsSP2ConfigUpdateStarted = false;              // Determines if the user started the SP2 config update

        // Various other variable declarations
        readonly object _lock = new object();
        #endregion

        public MainWindow()
        {
            // Initialize the main window
            InitializeComponent();

            // Handle various eventhandlers
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            SizeChanged += new SizeChangedEventHandler(MainWindow_SizeChanged);

            ViewModel.OnLoginResults += ViewModel_OnLoginResults;
            ViewModel.OnUpdatedStatus += ViewModel_OnUpdatedStatus;
            ViewModel.OnUpdatedConfig += ViewModel_OnUpdatedConfig;
            ViewModel.OnUpdateProgress += ViewModel_OnUpdateProgress;
            ViewModel.OnUpdatedMessage += ViewModel_OnUpdatedMessage;
            ViewModel.OnReceiveDiscoveryReply += ViewModel_OnReceiveDiscoveryReply;
            ViewModel.OnDisplayMessageBox += ViewModel_OnDisplayMessageBox;

            // The device should never be connected at this point so disable it just in case
            ViewModel.IsDeviceConnected = false;
        }

        #region --- Various background and UI updating methods ---

        /// <summary>
        /// When new configuration data is received from the device, it raises an event that invokes this method.  At this point, it orders the device to load the given language pack
        /// and then proceeds to refresh the configuration screen so it's accepting user input.
        /// </summary>
        private async void ViewModel_OnUpdatedConfig(Models.ConfigData configData)
        {
            // Null data while still connected is treated as a lost connection. Null data after a
            // disconnect is ignored.
            if (configData != null)
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshConfigDelegate(RefreshConfig), configData);
            }
            else if (IsConnected)
            {
                // Configdata is null and user has not disconnected from the device, so the script timed out
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(ShowMessageBox), "The connection to " + ViewModel.SelectedDeviceObj.Name + " was lost unexpectedly.", "WARNING", -1);
            }
        }

        /// <summary>
        /// This method is fired whenever the user clicks the X button in the top right hand corner of the window.  Allows quick access to bring up a confirm yes/no dialog box
        /// and then close out of the program completely.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Save the program window state
                await SaveWindowState();

                // Logout of the device and disconnect from it when closing out the program
                if (IsConnected)
                    await ViewModel.DeviceLogout();

                // Delete the firmware update .swu files locally after the device has transferred it since no longer needed
                await DeleteFirmwareUpdateFiles();
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method fired when called from the ViewModel to bring up an error message to the user
        /// </summary>
        private void ViewModel_OnDisplayMessageBox(string MsgContent, string MsgTitle)
        {
            ShowMessageBox(MsgContent, MsgTitle);
        }

        /// <summary>
        /// Method fired after discovery reply packets are sent by the device(s) in response to a broadcast discovery request.  
        /// </summary>
        private async void ViewModel_OnReceiveDiscoveryReply()
        {
            try
            {
                // Each discovery reply re-arms the tile-measuring timer, so the column count
                // follows the newly added tiles.
                RefreshDeviceListTimer.IsEnabled = true;
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that updates the device list based upon the size/width of a device item tile
        /// </summary>
        private async void RefreshDeviceList(double DeviceListItemWidth)
        {
            try
            {
                // The fallback column count, used when no tile width has been measured yet.
                int IndexPlaceHolder = 4;

                if (DeviceListItemWidth > 0)
                {
                    // Column count is the list width divided by the tile width, rounded. For
                    // example, 1000 / 244 = 4.1 gives 4 columns. With no measured tile width, the
                    // default of 4 is kept.
                    IndexPlaceHolder = Convert.ToInt32(Math.Round(DeviceList.ActualWidth / DeviceListItemWidth, 0));
                }

                DiscoveryGridColumns = IndexPlaceHolder;
                DeviceList.InvalidateArrange();
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method fired when the event is raised after a device message is received from the device.
        /// </summary>
        private async void ViewModel_OnUpdatedMessage(Models.MessageData messageData)
        {
            try
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowDeviceMessageDelegate(ShowDeviceMessage), messageData.Title, messageData.Message, messageData.Detail, messageData.Type);
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// After a custom language pack is transferred to the device, it raises an event that invokes this method, updating the progressbar with the current value.
        /// The position and total of bytes should be the same number bytes when the file transfer is 100% complete.
        /// </summary>
        private async void ViewModel_OnUpdateProgress(long position, long total)
        {
            try
            {
                long UpdatePercentage = 0;

                // A positive position and total mean the transfer is still running. Any other pair
                // means it has ended, and the exact pair says why.
                if (position > 0 && total > 0)
                {
                    // Integer percentage of bytes sent. For example, position 512000 of total
                    // 2048000 gives 51200000 / 2048000 = 25, so the status bar shows "25%
                    // Completed".
                    UpdatePercentage = (position * 100) / total;
                    ViewModel.StatusBarMessage = "File Transfer in Progress!  > > >  " + UpdatePercentage.ToString() + "% Completed  > > >";
                    FileTransferAbortButton.Visibility = Visibility.Visible;
                }
                else 
                {
                    // Re-enable the buttons since the file was either transferred or aborted
                    btnConfigLogout.IsEnabled = true;
                    btnStatusLogout.IsEnabled = true;
                    ResetDeviceAdminButton.IsEnabled = true;
                    FirmwareUpdateAdminButton.IsEnabled = true;
                    SP2MutualConfigAdminButton.IsEnabled = true;
                    FileTransferAbortButton.Visibility = Visibility.Collapsed;

                    // 0/0 means success, -1/-1 means the user aborted, -999/-999 means it was
                    // interrupted, and -111/-111 means the device never started within 10 seconds.
                    // Any other non-positive or mixed pair, such as 5/0, falls through to "unknown
                    // reason".
                    if (position == 0 && total == 0)
                    {
                        ViewModel.StatusBarMessage = "File Transfer to " + ViewModel.SelectedDeviceObj.Name + " completed successfully!";
                    }
                    else if (position == -1 && total == -1)
                    {
                        ViewModel.StatusBarMessage = "File Transfer to " + ViewModel.SelectedDeviceObj.Name + " was aborted!";
                        if (IsFirmwareUpdateStarted)
                            await DialogManager.ShowMessageAsync(this, "FIRMWARE UPDATE ABORTED", "The firmware update process was aborted and will have to be restarted again.", MessageDialogStyle.Affirmative);
                        if (IsSP2ConfigUpdateStarted)
                            await DialogManager.ShowMessageAsync(this, "LOAD SP2 CONFIG ABORTED", "The loading the SP2 mutual config process was aborted and will have to be restarted again.", MessageDialogStyle.Affirmative);
                    }
                    else if (position == -999 && total == -999)
                    {
                        ViewModel.StatusBarMessage = "File Transfer to " + ViewModel.SelectedDeviceObj.Name + " was interrupted unexpectedly!";
                        if (IsFirmwareUpdateStarted)
                            await DialogManager.ShowMessageAsync(this, "FIRMWARE UPDATE INTERRUPTED", "The firmware update process was interrupted unexpectedly and will have to be restarted again.", MessageDialogStyle.Affirmative);
                        if (IsSP2ConfigUpdateStarted)
                            await DialogManager.ShowMessageAsync(this, "LOAD SP2 CONFIG INTERRUPTED", "The loading the SP2 mutual config process was interrupted unexpectedly and will have to be restarted again.", MessageDialogStyle.Affirmative);
                    }
                    else if (position == -111 && total == -111)
                    {
                        ViewModel.StatusBarMessage = "File Transfer to " + ViewModel.SelectedDeviceObj.Name + " was canceled because the device never responded within 10 seconds!";
                        if (IsFirmwareUpdateStarted)
                            await DialogManager.ShowMessageAsync(this, "FIRMWARE UPDATE CANCELED", "The device never initiated the file transfer within 10 seconds of making the file available.  The firmware update process was canceled and will have to be restarted again.", MessageDialogStyle.Affirmative);
                        if (IsSP2ConfigUpdateStarted)
                            await DialogManager.ShowMessageAsync(this, "LOAD SP2 CONFIG CANCELED", "The device never initiated the file transfer within 10 seconds of making the file available.  The loading the SP2 mutual config process was canceled and will have to be restarted again.", MessageDialogStyle.Affirmative);
                    }
                    else
                    {
                        ViewModel.StatusBarMessage = "File Transfer to " + ViewModel.SelectedDeviceObj.Name + " was canceled for an unknown reason!";
                        if (IsFirmwareUpdateStarted)
                            await DialogManager.ShowMessageAsync(this, "FIRMWARE UPDATE CANCELED", "The firmware update process was canceled for an unknown reason and will have to be restarted again.", MessageDialogStyle.Affirmative);
                        if (IsSP2ConfigUpdateStarted)
                            await DialogManager.ShowMessageAsync(this, "LOAD SP2 CONFIG CANCELED", "The loading the SP2 mutual config process was canceled for an unknown reason and will have to be restarted again.", MessageDialogStyle.Affirmative);
                    }

                    // Both flags are cleared on every terminal outcome. The Begin handlers refuse
                    // to start while their flag is set, so this re-arms them for the next
                    // transfer.
                    IsFirmwareUpdateStarted = false;
                    IsSP2ConfigUpdateStarted = false;
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method updates the window elements to make sure they auto-size properly
        /// </summary>
        private async Task UpdateWindowElements()
        {
            // This is used to stop constant redrawing of the canvas device image ad container size changing
            try
            {
                int IndexPlaceHolder = 4;

                // Use the height of the window to determine the size of the window area space
                ViewModel.GridAreaHeight = OuterMostGrid.ActualHeight - 237.00;
                ConfigTreeViewSections.MaxHeight = ViewModel.GridAreaHeight - 60.0;
                ConfigTreeViewSections.MinHeight = ViewModel.GridAreaHeight - 60.0;

                // Use the width of the main window to set the # of columns on the device discovery window
                if ((DeviceList.Items.Count > 0) || IsConnected)
                {
                    if (CurrentDeviceListItemWidth > 0)
                    {
                        IndexPlaceHolder = Convert.ToInt32(Math.Round(DeviceList.ActualWidth / CurrentDeviceListItemWidth, 0));
                    }

                    DiscoveryGridColumns = IndexPlaceHolder;
                    DeviceList.InvalidateArrange();
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Whenever the window size is changed, this method is called.  We use it call to update various window elements
        /// </summary>
        private async void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            await UpdateWindowElements();
        }

        /// <summary>
        /// This method is called by the UpdateMethod of the view model after the status model has been updated, which invokes this method
        /// NOTE: This method has been modified to update the status model only when it has changed.
        /// </summary>
        private async void ViewModel_OnUpdatedStatus(Models.StatusData statusData)
        {
            if (statusData != null)
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshStatusDelegate(RefreshStatus), statusData);
            }
            else if (IsConnected)
            {
                // Statusdata is null and user has not disconnected from the device, so the script timed out
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(ShowMessageBox), "The connection to " + ViewModel.SelectedDeviceObj.Name + " was lost unexpectedly.", "WARNING", -1);
            }
        }

        /// <summary>
        /// This method deletes the firmware (.swu) update file, if it's found.
        /// </summary>
        public async Task DeleteFirmwareUpdateFiles()
        {
            try
            {
                // This is the same folder that remote files are copied into. A missing folder
                // throws, and the catch below logs it.
                string[] Files = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GUDA\\");

                if (Files != null)
                {
                    foreach (string file in Files)
                    {
                        FileInfo newFile = new FileInfo(file);
                        // Only .swu files are removed. Other files in the folder are kept.
                        if (newFile.Extension == ".swu")
                            newFile.Delete();
                    }
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method handles the results of the login attempt.
        /// </summary>
        private async void ViewModel_OnLoginResults(int Status)
        {
            try
            {
                // 0 means refused, 1 means accepted, and 2 means the device requires new
                // credentials. Any other value is ignored.
                if (Status == 0)
                {
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(ShowMessageBox), "The User Name and/or Password entered has been refused by the device.", "Login Unsuccessful", Status);
                }
                if (Status == 1)
                {
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(ShowMessageBox), "You are now connected to the device and are able to view/modify the configuration and see live status messages.", "Login Successful", Status);
                }
                if (Status == 2)
                {
                    // This flag makes cancelling, or entering invalid values in, the credentials
                    // dialog end the session.
                    IsChangePasswordRequired = true;
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowChangeUsernamePasswordDelegate(ShowChangeUsernamePasswordWindow));
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        #endregion

        #region --- Login/Disconnect/Call Main Menu to Open Window State ---

        /// <summary>
        /// This method restores the program window state saved from the last session
        /// </summary>
        private async Task RestoreWindowState()
        {
            try
            {
                // Restore to the last saved window size/state
                Top = global::UniversalDeviceApplication.Properties.Settings.Default.myWindowTop;
                Left = global::UniversalDeviceApplication.Properties.Settings.Default.myWindowLeft;
                Height = global::UniversalDeviceApplication.Properties.Settings.Default.myWindowHeight;
                Width = global::UniversalDeviceApplication.Properties.Settings.Default.myWindowWidth;
                WindowState = global::UniversalDeviceApplication.Properties.Settings.Default.myWindowState;
                ViewModel.GridAreaHeight = global::UniversalDeviceApplication.Properties.Settings.Default.myGridAreaHeight;
                DiscoveryGridColumns = global::UniversalDeviceApplication.Properties.Settings.Default.myDiscoveryGridColumns;
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method saves the program window state between opening/closing it.
        /// </summary>
        private async Task SaveWindowState()
        {
            try
            {
                // Save the last window state
                global::UniversalDeviceApplication.Properties.Settings.Default.myWindowTop = Top;
                global::UniversalDeviceApplication.Properties.Settings.Default.myWindowLeft = Left;
                global::UniversalDeviceApplication.Properties.Settings.Default.myWindowHeight = Height;
                global::UniversalDeviceApplication.Properties.Settings.Default.myWindowWidth = Width;
                global::UniversalDeviceApplication.Properties.Settings.Default.myWindowState = WindowState;
                global::UniversalDeviceApplication.Properties.Settings.Default.myGridAreaHeight = ViewModel.GridAreaHeight;
                global::UniversalDeviceApplication.Properties.Settings.Default.myDiscoveryGridColumns = DiscoveryGridColumns;
                // Save the settings
                global::UniversalDeviceApplication.Properties.Settings.Default.Save();
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        #endregion

        #region --- Initialize Window Layout ---

        /// <summary>
        /// This method handles the window re-sizing event and re-loads the previously stored layout
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Restore to the state the window state the user had last saved    
                await RestoreWindowState();

                // Update the main window title bar to include the current version # of the application
                Version CurrentVersion = typeof(MainWindow).Assembly.GetName().Version;
                // The full four-part version goes in the title bar. A non-zero Revision also shows
                // the beta badge further down.
                string CurrentVersionText = CurrentVersion.Major.ToString() + "." + CurrentVersion.Minor.ToString() + "." + CurrentVersion.Build.ToString() + "." + CurrentVersion.Revision.ToString();
                Title += (" (Version: " + CurrentVersionText + ")");

                // IMPORTANT: This method MUST be called when the window is in loaded state!
                // We do this here to make sure there's not an erorr log file in use when purging old error log files.
                await ViewModel.ErrorFile.CleanErrorLogFolder();

                // Build the local network devices list and bind the observable list data to the UI
                await ViewModel.BuildNetworkDeviceList(false);
                NetDeviceList.ItemsSource = ViewModel.LocalNetworkDevices;
                DeviceList.ItemsSource = ViewModel.DiscoveredDevices;

                // A null or "0" setting means no interface was saved, so nothing is preselected.
                if (UniversalDeviceApplication.Properties.Settings.Default.myLocalNetworkDevice != null)
                {
                    if (UniversalDeviceApplication.Properties.Settings.Default.myLocalNetworkDevice != "0")
                    {
                        int IndexPlaceHolder = -1;
                        // Lookup the proper IP address index within the list of local network devices (by checking name property)
                        IndexPlaceHolder = ViewModel.FindNetworkDeviceIndex(UniversalDeviceApplication.Properties.Settings.Default.myLocalNetworkDevice);

                        // FindNetworkDeviceIndex returns a negative index when the saved interface
                        // is no longer present. In that case the combo is left unselected.
                        if (IndexPlaceHolder >=0) 
                        {
                            NetDeviceList.SelectedIndex = IndexPlaceHolder;
                        }
                    }
                }

                // Build and bind the onservable list of time zone regions to the UI
                await ViewModel.BuildTimeZoneRegions();
                TimezoneRegionCombo.ItemsSource = ViewModel.CustomTimeZoneObj.Region;

                // Update the status bar
                ViewModel.StatusBarMessage = "Ready to discover devices.";

                // Set the proper binding collection so that it's UI thread safe
                BindingOperations.EnableCollectionSynchronization(ViewModel.DiscoveredDevices, _lock);
                // Collection synchronization uses _lock, so these collections can be changed from
                // non-UI threads while they are bound.
                BindingOperations.EnableCollectionSynchronization(ViewModel.StatusBarMessage, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.currentConfigData, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.currentStatusData, _lock);

                // Create the method call to check whether the connection is still established
                ConnectionTimer = new System.Windows.Threading.DispatcherTimer();
                ConnectionTimer.Tick += new EventHandler(ConnectionTimer_Tick);
                // The one-second interval sets the fade step rate used by ConnectionTimer_Tick.
                ConnectionTimer.Interval = new TimeSpan(0, 0, 1);

                // Create the method call to refresh the tile list on the device list
                RefreshDeviceListTimer = new System.Windows.Threading.DispatcherTimer();
                RefreshDeviceListTimer.Tick += new EventHandler(RefreshDeviceListTimer_Tick);
                RefreshDeviceListTimer.Interval = new TimeSpan(0, 0, 1);

                // Create the method call to end the device discovery timeout which allows the timer to be refreshed
                DeviceDiscoveryTimeout = new System.Windows.Threading.DispatcherTimer();
                DeviceDiscoveryTimeout.Tick += new EventHandler(DeviceDiscoveryTimeout_Tick);
                DeviceDiscoveryTimeout.Interval = new TimeSpan(0, 0, 5);

                // Initialize the auto updating library
                AutoUpdater.Start("https://downloads.example/guda/PUBLIC_RELEASE_AutoUpdater.xml");

                // Show the beta badge icon if necessary
                if (CurrentVersion.Revision != 0) { BetaBadge.Visibility = Visibility.Visible; } 

                // Tell the method that we're done with initial loading
                IsInitialStartup = false;
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// When the time for device discover runs out and no devices are found, this method is called
        /// </summary>
        private async void DeviceDiscoveryTimeout_Tick(object sender, EventArgs e)
        {
            // The discovery window is 5 seconds, set by the interval on DeviceDiscoveryTimeout.
            // When it ends, Find Devices is unlocked whether or not anything was found.
            DeviceDiscoveryTimeout.IsEnabled = false;
            IsDiscoveringDevices = false;
            FindDevicesButton.IsEnabled = true;

            if (ViewModel.DiscoveredDevices.Count == 0)
            {
                // This indexes LocalNetworkDevices with the combo's selected index. The method
                // assumes an interface is still selected when the timeout fires.
                await DialogManager.ShowMessageAsync(this, "DEVICE DISCOVERY WARNING", "No devices have been found within 5 seconds using the selected network interface, " + ViewModel.LocalNetworkDevices[NetDeviceList.SelectedIndex].Description + " | " + ViewModel.LocalNetworkDevices[NetDeviceList.SelectedIndex].IPAddress);
                ViewModel.StatusBarMessage = "0 devices found!";
            }
        }

        /// <summary>
        /// When the device list tile size changes, this method is called to update that value in the main window
        /// </summary>
        private async void RefreshDeviceListTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The container for the first tile may not exist yet right after replies arrive.
                // The timer keeps ticking once a second and only stops after it gets a non-null
                // container to measure.
                ListViewItem CurrentItem = DeviceList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;

                if (CurrentItem != null)
                {
                    CurrentDeviceListItemWidth = CurrentItem.ActualWidth;

                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(RefreshDeviceList), CurrentDeviceListItemWidth);
                    RefreshDeviceListTimer.IsEnabled = false;
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        #endregion

        #region --- Timer Methods ---
        /// <summary>
        /// The connection timer determines whether the TCP connection between WEB-UI and the device are still open and active
        /// </summary>
        private async void ConnectionTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Use opacity to update the device connection status on the status bar
                if (StatusBarItem2.Opacity >= 0.1)
                {
                    // Every received status or config refresh sets the opacity back to 1.0. At
                    // 0.03 per one-second tick, it drops below 0.1 after about 30 missed ticks,
                    // which is the "over 30 seconds" named in the warning.
                    StatusBarItem2.Opacity = StatusBarItem2.Opacity - 0.03;
                }
                else
                {
                    // Stop the timer since connection has been severed
                    ConnectionTimer.IsEnabled = false;

                    // Let user know what's going on
                    await DialogManager.ShowMessageAsync(this, "WARNING", "A status update from " + ViewModel.SelectedDeviceObj.Name + " was not received in over 30 seconds and may have disconnected.");

                    // Disconnect from device since no more status messages were received
                    StatusBarItem2.ToolTip = "Device connection not established";
                    StatusBarItem2.Opacity = 0.1;
                    OuterMostGrid.IsEnabled = true;
                    ConnectionTimer.IsEnabled = false;
                    DeviceMessageArea.Visibility = Visibility.Collapsed;

                    // Just in case, tell device not to send status messages
                    await ViewModel.DeviceLogout();

                    // Update the ui to allow user to discover and connect to another device
                    DevicesTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;
                    ConnectButton.IsEnabled = false;
                    DeviceList.IsEnabled = true;
                    FindDevicesButton.IsEnabled = true;
                    DeviceDiscoveryTimeout.IsEnabled = true;

                    // Discover devices again
                    await UpdateDeviceList();
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }
        #endregion

        #region --- Public Status Methods (triggered automatically) ---

        /// <summary>
        /// This method is invoked after the status model has been updated by the view model.
        /// NOTE: This method keeps the previously selected status section selected when it is still present in the new data.
        /// </summary>
        private async void RefreshStatus(Models.StatusData statusData)
        {
            try
            {
                // Create a temporary placeholder to store the updated status data objects
                ObservableCollection<Models.StatusData> UpdatedStatusData = new ObservableCollection<Models.StatusData>();

                // Reset to normal status
                if (!ViewModel.StatusBarMessage.Contains("Preparing ") && !ViewModel.StatusBarMessage.Contains(" to receive "))
                {
                    if (FinishedImportingFile == false)
                        ViewModel.StatusBarMessage = "Connected to " + ViewModel.SelectedDeviceObj.Name;
                    else
                        FinishedImportingFile = false;
                }

                StatusBarItem2.Opacity = 1.0;
                // Update the ToolTip on the statusbar icon
                StatusBarItem2.ToolTip = "Connected to " + ViewModel.SelectedDeviceObj.Name + " @ " + ViewModel.SelectedDeviceObj.IPaddress + ":" + ViewModel.SelectedDeviceObj.Port.ToString();
                ConnectionTimer.IsEnabled = true;

                // Make the reboot/needs reboot button visible depending on the status of the wui
                ViewModel.IsNeedingReboot = statusData.NeedsReboot;
                if (statusData.NeedsReboot)
                {
                    btnConfigNeedsReboot.Visibility = Visibility.Visible;
                    btnStatusNeedsReboot.Visibility = Visibility.Visible;
                }
                else
                {
                    btnConfigNeedsReboot.Visibility = Visibility.Collapsed;
                    btnStatusNeedsReboot.Visibility = Visibility.Collapsed;
                }

                // Update the status messages panel, but we need to keep the previous selected item if data still valid
                if (StatusTreeViewSections.SelectedItem != null)
                {
                    // Both the title and the parent title are captured, because the same title can
                    // appear under different parents.
                    string SelItemTitle = ((Models.StatusData)StatusTreeViewSections.SelectedItem).Title;
                    string SelItemParent = "";
                    // A null parent is treated as "", which matches what BuildStatusItemParent
                    // gives the root.
                    if (((Models.StatusData)StatusTreeViewSections.SelectedItem).ParentTitle != null)
                        SelItemParent = ((Models.StatusData)StatusTreeViewSections.SelectedItem).ParentTitle;
                    // Clear out the listview area temporarily
                    StatusTreeViewSections.ItemsSource = null;
                    StatusListView.ItemsSource = null;

                    // Load in the refreshed new data for a single status object
                    UpdatedStatusData.Add(statusData);

                    // Create asynchronous task for building the parent names within the nested lists
                    await BuildStatusItemParent(UpdatedStatusData, "");

                    // Update the currentStatusData collection since it is bound in UI
                    ViewModel.currentStatusData.Clear();
                    // A new collection object is assigned after clearing. Anything still holding
                    // the old reference keeps an empty list, not the new data.
                    ViewModel.currentStatusData = new ObservableCollection<Models.StatusData>();
                    ViewModel.currentStatusData.Add(UpdatedStatusData[0]);
                    StatusTreeViewSections.ItemsSource = ViewModel.currentStatusData;

                    // Reselect the previous treeview item that was selected before the update
                    bool IsStatusFound = await SelectStatusItem(ViewModel.currentStatusData, SelItemTitle, SelItemParent);

                    // If the previously selected section no longer exists, selection falls back to
                    // the first root item and its status list.
                    if (!IsStatusFound && StatusTreeViewSections.Items.Count > 0)
                    {
                        TreeViewItem treeViewItem = StatusTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (treeViewItem != null)
                        {
                            treeViewItem.Focus();
                            treeViewItem.IsSelected = true;
                        }

                        if (ViewModel.currentStatusData != null)
                        {
                            // Update the status section name
                            StatusSectionName.Text = ViewModel.currentStatusData[0].Title;

                            // Update the status status area
                            ViewModel.currentStatusStatus.Clear();
                            ViewModel.currentStatusStatus = new ObservableCollection<Models.StatusStatus>(ViewModel.currentStatusData[0].Status);
                            StatusListView.ItemsSource = ViewModel.currentStatusStatus;
                        }

                    }
                }
                else
                {
                    // Load in the refreshed new data for a single status object
                    UpdatedStatusData.Add(statusData);

                    // Create asynchronous task for building the parent names within the nested lists
                    await BuildStatusItemParent(UpdatedStatusData, "");

                    // Update the currentStatusData collection since it is bound in UI
                    ViewModel.currentStatusData.Clear();
                    ViewModel.currentStatusData = new ObservableCollection<Models.StatusData>();
                    ViewModel.currentStatusData.Add(UpdatedStatusData[0]);
                    StatusTreeViewSections.ItemsSource = ViewModel.currentStatusData;                   
                    
                    if (StatusTreeViewSections.Items.Count > 0)
                    {
                        TreeViewItem treeViewItem = StatusTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (treeViewItem != null)
                        {
                            treeViewItem.Focus();
                            treeViewItem.IsSelected = true;
                        }

                        if (ViewModel.currentStatusData != null)
                        {
                            // Update the status section name
                            StatusSectionName.Text = ViewModel.currentStatusData[0].Title;

                            // Update the status status area
                            ViewModel.currentStatusStatus.Clear();
                            ViewModel.currentStatusStatus = new ObservableCollection<Models.StatusStatus>(ViewModel.currentStatusData[0].Status);
                            StatusListView.ItemsSource = ViewModel.currentStatusStatus;                         
                        }
                    }
                }


                // Clean up the dynamically create temp placeholder for updated status data
                UpdatedStatusData.Clear();
                UpdatedStatusData = null;
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that adds the ParentTitle element to the list of StatusData objects which represents the nested container within the list etc.
        /// </summary>
        private async Task BuildStatusItemParent(ObservableCollection<Models.StatusData> CurrentStatusData, string PreviousParentTitle)
        {
            try
            {
                foreach (Models.StatusData item in CurrentStatusData)
                {
                    // The root gets "". Each child gets its own parent's Title, and this is the
                    // pair that SelectStatusItem matches on.
                    item.ParentTitle = PreviousParentTitle;
                    if (item.Sections != null)
                    {
                        if (item.Sections.Count > 0)
                        {
                            await BuildStatusItemParent(item.Sections, item.Title);
                        }
                    }
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method selects the parent sectionitem that is selected before the refresh in this method and starting at the top selects the top heading
        /// </summary>
        private async Task<bool> SelectStatusItem(ObservableCollection<Models.StatusData> CurrentStatusData, string StatusTitle, string StatusParentTitle)
        {
            bool IsSectionLocated = false;

            try
            {
                foreach (Models.StatusData item in CurrentStatusData)
                {
                    // A match needs both title and parent title. The search is depth-first and
                    // stops at the first hit.
                    if ((item.Title == StatusTitle) && (item.ParentTitle == StatusParentTitle))
                    {
                        item.IsSelected = true;
                        IsSectionLocated = true;
                        break;
                    }
                    else
                    {
                        if (item.Sections != null)
                        {
                            if (item.Sections.Count > 0)
                            {
                                IsSectionLocated = await SelectStatusItem(item.Sections, StatusTitle, StatusParentTitle);
                                if (IsSectionLocated)
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) 
            { 
                await ViewModel.ErrorFile.ErrorCollection(ex);
                IsSectionLocated = false;
            }
            return IsSectionLocated;
        }

        /// <summary>
        /// This method is invoked after the configuration model has been updated by the view model.
        /// NOTE: This method keeps the previously selected configuration section selected when it is still present in the new data.
        /// </summary>
        private async void RefreshConfig(Models.ConfigData configData)
        {
            try
            {
                // Create a temporary placeholder to store the updated config data objects
                ObservableCollection<Models.ConfigData> UpdatedConfigData = new ObservableCollection<Models.ConfigData>();

                // Reset to normal status
                if (!ViewModel.StatusBarMessage.Contains("Preparing ") && !ViewModel.StatusBarMessage.Contains(" to receive "))
                {
                    if (FinishedImportingFile == false)
                        ViewModel.StatusBarMessage = "Connected to " + ViewModel.SelectedDeviceObj.Name;
                    else
                        FinishedImportingFile = false;
                }

                StatusBarItem2.Opacity = 1.0;
                // Update the ToolTip on the statusbar icon
                StatusBarItem2.ToolTip = "Connected to " + ViewModel.SelectedDeviceObj.Name + " @ " + ViewModel.SelectedDeviceObj.IPaddress + ":" + ViewModel.SelectedDeviceObj.Port.ToString();
                ConnectionTimer.IsEnabled = true;

                // Update the config section tree, but we need to keep the previous selected item if data still valid
                if (ConfigTreeViewSections.SelectedItem != null)
                {
                    // Same preserve-selection scheme as RefreshStatus, applied to the
                    // configuration tree.
                    string SelItemTitle = ((Models.ConfigData)ConfigTreeViewSections.SelectedItem).Title;
                    string SelItemParent = "";
                    if (((Models.ConfigData)ConfigTreeViewSections.SelectedItem).ParentTitle != null)
                        SelItemParent = ((Models.ConfigData)ConfigTreeViewSections.SelectedItem).ParentTitle;
                    // Clear out the listview area temporarily
                    ConfigTreeViewSections.ItemsSource = null;
                    ConfigSettingsListView.ItemsSource = null;

                    // Load in the refreshed new data for a single config object
                    UpdatedConfigData.Add(configData);

                    // Create asynchronous task for building the parent names within the nested lists
                    await BuildConfigItemParent(UpdatedConfigData, "");

                    // Update the currentConfigData collection since it is bound in UI
                    ViewModel.currentConfigData.Clear();
                    ViewModel.currentConfigData = new ObservableCollection<Models.ConfigData>();
                    ViewModel.currentConfigData.Add(UpdatedConfigData[0]);
                    ConfigTreeViewSections.ItemsSource = ViewModel.currentConfigData;

                    // Reselect the previous treeview item that was selected before the update
                    bool IsConfigFound = await SelectConfigItem(ViewModel.currentConfigData, SelItemTitle, SelItemParent);

                    if (!IsConfigFound && ConfigTreeViewSections.Items.Count > 0)
                    {
                        TreeViewItem treeViewItem = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (treeViewItem != null)
                        {
                            treeViewItem.Focus();
                            treeViewItem.IsSelected = true;
                        }

                        if (ViewModel.currentConfigData != null)
                        {
                            // Update the configuration section name
                            ConfigSectionName.Text = ViewModel.currentConfigData[0].Title;
                            // Update the configuration settings area
                            ViewModel.currentSettingsData.Clear();
                            ViewModel.currentSettingsData = new ObservableCollection<Models.ConfigSettings>(ViewModel.currentConfigData[0].Settings);
                            ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
                        }

                    }
                }
                else
                {
                    // Load in the refreshed new data for a single config object
                    UpdatedConfigData.Add(configData);

                    // Create asynchronous task for building the parent names within the nested lists
                    await BuildConfigItemParent(UpdatedConfigData, "");

                    // Update the currentConfigData collection since it is bound in UI
                    ViewModel.currentConfigData.Clear();
                    ViewModel.currentConfigData = new ObservableCollection<Models.ConfigData>();
                    ViewModel.currentConfigData.Add(UpdatedConfigData[0]);
                    ConfigTreeViewSections.ItemsSource = ViewModel.currentConfigData;

                    if (ConfigTreeViewSections.Items.Count > 0)
                    {
                        TreeViewItem treeViewItem = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (treeViewItem != null)
                        {
                            treeViewItem.Focus();
                            treeViewItem.IsSelected = true;
                        }

                        if (ViewModel.currentConfigData != null)
                        {
                            // Update the configuration section name
                            ConfigSectionName.Text = ViewModel.currentConfigData[0].Title;
                            // Update the configuration settings area
                            ViewModel.currentSettingsData.Clear();
                            ViewModel.currentSettingsData = new ObservableCollection<Models.ConfigSettings>(ViewModel.currentConfigData[0].Settings);
                            ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
                        }
                    }
                }

                // Clean up the dynamically create temp placeholder for updated config data
                UpdatedConfigData.Clear();
                UpdatedConfigData = null;

                // Manually force garbage collection after the new config data is refreshed
                GC.Collect();
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that adds the ParentTitle element to the list of ConfigData objects which represents the nested container within the list etc.
        /// </summary>
        private async Task BuildConfigItemParent(ObservableCollection<Models.ConfigData> CurrentConfigData, string PreviousParentTitle)
        {
            try
            {
                foreach (Models.ConfigData item in CurrentConfigData)
                {
                    item.ParentTitle = PreviousParentTitle;
                    if (item.Sections != null)
                    {
                        if (item.Sections.Count > 0)
                        {
                            await BuildConfigItemParent(item.Sections, item.Title);
                        }
                    }
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method selects the parent sectionitem that is selected before the refresh in this method and starting at the top selects the top heading
        /// </summary>
        private async Task<bool> SelectConfigItem(ObservableCollection<Models.ConfigData> CurrentConfigData, string ConfigTitle, string ConfigParentTitle)
        {
            bool IsSectionLocated = false;

            try
            {
                foreach (Models.ConfigData item in CurrentConfigData)
                {                    
                    if ((item.Title == ConfigTitle) && (item.ParentTitle == ConfigParentTitle))
                    {
                        item.IsSelected = true;
                        IsSectionLocated = true;
                        break;
                    }
                    else
                    {
                        if (item.Sections != null)
                        {
                            if (item.Sections.Count > 0)
                            {
                                IsSectionLocated = await SelectConfigItem(item.Sections, ConfigTitle, ConfigParentTitle);
                                if (IsSectionLocated)
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ViewModel.ErrorFile.ErrorCollection(ex);
                IsSectionLocated = false;
            }
            return IsSectionLocated;
        }

        /// <summary>
        /// This method is called when a device message is received from the device
        /// </summary>
        private async void ShowDeviceMessage(string MsgTitle, string MsgMessage, string MsgDetail, int MsgType)
        {
            try
            {
                switch (MsgType)
                {
                    // Type 0 only shows the banner and leaves the session as it is.
                    case 0:  //Error Message received from device, but connection still established
                        DeviceMessageArea.Visibility = Visibility.Visible;
                        UpdateMessageTitle.Text = MsgTitle;
                        UpdateMessageMessage.Text = MsgMessage;
                        UpdateMessageDetail.Text = MsgDetail;
                        break;
                    // Type 1 restores the controls locked by a transfer but stays connected.
                    case 1:  //Critical Error Message received from device - No Connection established
                        OuterMostGrid.IsEnabled = true;
                        btnConfigLogout.IsEnabled = true;
                        btnStatusLogout.IsEnabled = true;
                        ResetDeviceAdminButton.IsEnabled = true;
                        FirmwareUpdateAdminButton.IsEnabled = true;
                        SP2MutualConfigAdminButton.IsEnabled = true;
                        FileTransferAbortButton.Visibility = Visibility.Collapsed;
                        DeviceMessageArea.Visibility = Visibility.Collapsed;
                        await DialogManager.ShowMessageAsync(this, MsgTitle, MsgMessage + Environment.NewLine + MsgDetail);
                        break;
                    // Type 2 tears down the session and restarts discovery, like a logout. The
                    // dialog is awaited before the device list is re-enabled.
                    case 2:  // No Connection to device established
                        // Disconnect from device since no more status messages were received
                        ConnectionTimer.IsEnabled = false;
                        btnConfigLogout.IsEnabled = true;
                        btnStatusLogout.IsEnabled = true;
                        ResetDeviceAdminButton.IsEnabled = true;
                        FirmwareUpdateAdminButton.IsEnabled = true;
                        SP2MutualConfigAdminButton.IsEnabled = true;
                        FileTransferAbortButton.Visibility = Visibility.Collapsed;
                        StatusBarItem2.ToolTip = "Device connection not established";
                        StatusBarItem2.Opacity = 0.1;
                        OuterMostGrid.IsEnabled = true;
                        ConnectionTimer.IsEnabled = false;
                        DeviceMessageArea.Visibility = Visibility.Collapsed;

                        // Just in case, tell device not to send status messages
                        await ViewModel.DeviceLogout();

                        // Update the ui to allow user to discover and connect to another device
                        DevicesTabItem.IsEnabled = true;
                        tabControl.SelectedIndex = 0;
                        await DialogManager.ShowMessageAsync(this, MsgTitle, MsgMessage + Environment.NewLine + MsgDetail);
                        ConnectButton.IsEnabled = false;
                        DeviceList.IsEnabled = true;
                        FindDevicesButton.IsEnabled = true;
                        DeviceDiscoveryTimeout.IsEnabled = true;
                        // Discover devices again
                        await UpdateDeviceList();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method opens a dialog window to show error messages (custom and handled within)
        /// </summary>
        private async void ShowMessageBox(string MsgContent, string MsgTitle, int LoginStatus = -1)
        {
            //Check to make sure notification is not successful login as that can be handled by method that calls
            if (LoginStatus != 1)
                await DialogManager.ShowMessageAsync(this, MsgTitle, MsgContent);

            // Status 0 means the credentials were refused. The attempt count is raised and the
            // login dialog is reopened for another try.
            if (LoginStatus == 0) //do not remove
            {
                // Reset to default value and allow retry
                StatusBarItem2.ToolTip = "Device connection not established";
                StatusBarItem2.Opacity = 0.1;
                ConnectButton.IsEnabled = false;
                DeviceMessageArea.Visibility = Visibility.Collapsed;
                DevicesTabItem.IsEnabled = true;
                tabControl.SelectedIndex = 0;
                ViewModel.LoginAttempts++;

                // Update the status bar
                ViewModel.StatusBarMessage = ViewModel.SelectedDeviceObj.Name + " is waiting for login credentials...";

                // let user know how many attempts
                if (ViewModel.LoginAttempts > 0)
                {
                    LoginAttemptsText.Visibility = Visibility.Visible;
                    LoginAttemptsText.Text = "Attempts: " + ViewModel.LoginAttempts.ToString();
                }
                // Reopen Username/Password dialog window
                LoginDialog.IsOpen = true;
            }
            else if(LoginStatus == 1)
            {
                //Check to ensure data is still being updated
                await Task.Delay(2000);
                if (ViewModel.currentStatusData.Count == 0)
                {
                    ViewModel.StatusBarMessage = "The connection with " + ViewModel.SelectedDeviceObj.Name + " may have been lost..." ;
                    await Task.Delay(2000);
                }

                if (ViewModel.currentStatusData.Count == 0)
                {
                    // Disconnect from device since no more status messages were received
                    StatusBarItem2.ToolTip = "Device connection not established";
                    StatusBarItem2.Opacity = 0.1;
                    OuterMostGrid.IsEnabled = true;
                    ConnectionTimer.IsEnabled = false;
                    LoginDialog.IsOpen = false;

                    await DialogManager.ShowMessageAsync(this, "Device Connection Error", "A reliable device connection could not be established which could be due to abnormal login/logout procedures.");
                    DeviceMessageArea.Visibility = Visibility.Collapsed;
                    await ViewModel.DeviceLogout();

                    // Update the ui to allow user to discover and connect to another device
                    DevicesTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;
                    ConnectButton.IsEnabled = false;
                    DeviceList.IsEnabled = true;
                    FindDevicesButton.IsEnabled = true;
                    DeviceDiscoveryTimeout.IsEnabled = true;
                    await UpdateDeviceList();

                }
                else
                {
                    // Update the ToolTip on the statusbar icon
                    StatusBarItem2.ToolTip = "Connected to " + ViewModel.SelectedDeviceObj.Name + " @ " + ViewModel.SelectedDeviceObj.IPaddress + ":" + ViewModel.SelectedDeviceObj.Port.ToString();
                    ConnectionTimer.IsEnabled = true;

                    // Manage the various tabs to allow for configuration management
                    DevicesTabItem.IsEnabled = false;
                    ViewModel.LoginAttempts = 0;
                    LoginAttemptsText.Visibility = Visibility.Collapsed;
                    if (ConfigTreeViewSections.Items.Count > 0)
                    {
                        // set the main selected item in the config screen to be the first part of the list
                        TreeViewItem treeViewItem = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (treeViewItem != null)
                        {
                            treeViewItem.Focus();
                            treeViewItem.IsSelected = true;
                        }
                    }

                    // set the main selected item in the status screen to be the first part of the list
                    if (StatusTreeViewSections.Items.Count > 0)
                    {
                        ViewModel.currentStatusData[0].IsSelected = true;

                        TreeViewItem treeViewItem = StatusTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (treeViewItem != null)
                        {
                            treeViewItem.Focus();
                            treeViewItem.IsSelected = true;
                        }
                    }

                    // The time zone dialog is preset from the device's configured region, then
                    // from its zone within that region. Empty or null values leave the dialog as
                    // it was.
                    if (ViewModel.currentConfigData[0].Region != null)
                    {
                        if (ViewModel.currentConfigData[0].Region != "")
                        {
                            TimezoneRegionCombo.SelectedIndex = ViewModel.FindRegionIndex(ViewModel.currentConfigData[0].Region);
                            LocalTimezoneCombo.ItemsSource = ((Models.Regions)(TimezoneRegionCombo.SelectedItem)).Zone;

                            if (ViewModel.currentConfigData[0].Zone != null)
                            {
                                if (ViewModel.currentConfigData[0].Zone != "")
                                {
                                    LocalTimezoneCombo.SelectedIndex = ViewModel.FindZoneIndex(ViewModel.currentConfigData[0].Zone, ((Models.Regions)(TimezoneRegionCombo.SelectedItem)).Zone);
                                }
                            }
                        }
                    }

                    btnConfigLogout.IsEnabled = true;
                    btnStatusLogout.IsEnabled = true;
                    ResetDeviceAdminButton.IsEnabled = true;
                    FirmwareUpdateAdminButton.IsEnabled = true;
                    SP2MutualConfigAdminButton.IsEnabled = true;

                    // First turn on buttons that may have been turned off in the connection tryout
                    EnableAllAdminButtons();

                    // Determine the buttons to hide depending on what the device is allowing
                    if (ViewModel.currentConfigData[0].Commands != null)
                    {
                        if (!ViewModel.currentConfigData[0].Commands.Contains(2))
                        {
                            ChangeUserPassAdminButton.Visibility = Visibility.Collapsed;
                        }
                        if (!ViewModel.currentConfigData[0].Commands.Contains(8))
                        {
                            SetTimezoneTimeAdminButton.Visibility = Visibility.Collapsed;
                        }
                        if (!ViewModel.currentConfigData[0].Commands.Contains(1))
                        {
                            ResetDeviceAdminButton.Visibility = Visibility.Collapsed;
                        }
                        if (!ViewModel.currentConfigData[0].Commands.Contains(6))
                        {
                            FirmwareUpdateAdminButton.Visibility = Visibility.Collapsed;
                        }
                        if (!ViewModel.currentConfigData[0].Commands.Contains(3))
                        {
                            EnableDisableAdminButton.Visibility = Visibility.Collapsed;
                        }
                        if(!ViewModel.currentConfigData[0].Commands.Contains(9))
                        {
                            SP2MutualConfigAdminButton.Visibility = Visibility.Collapsed;
                        }
                    }
                    IsLoggingIn = false;
                }
            }
        }

        /// <summary>
        /// Simple method that toggles all the administrative buttons back to visible
        /// </summary>
        private void EnableAllAdminButtons()
        {
            ChangeUserPassAdminButton.Visibility = Visibility.Visible;
            SetTimezoneTimeAdminButton.Visibility = Visibility.Visible;
            ResetDeviceAdminButton.Visibility = Visibility.Visible;
            FirmwareUpdateAdminButton.Visibility = Visibility.Visible;
            EnableDisableAdminButton.Visibility = Visibility.Visible;
            SP2MutualConfigAdminButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// This method opens a "require change username/password window" to confirm or change the password
        /// </summary>
        private void ShowChangeUsernamePasswordWindow()
        {
            // The main grid stays disabled while a dialog is open. Every dialog exit path turns it
            // back on.
            OuterMostGrid.IsEnabled = false;
            ChangeUsernamePasswordDialog.IsOpen = true;
        }

        #endregion

        #region --- Button Controls ---

        /// <summary>
        /// This method opens a dialog window to show various administrative functions
        /// </summary>
        private async void btnConfigAdmin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OuterMostGrid.IsEnabled = false;
                AdminDialog.IsOpen = true;
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This handles the configuration selection event when a new section of the configuration is selected
        /// </summary>
        private async void ConfigTreeViewSections_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                // Update the currentSettings collection
                if (e.NewValue != null)
                {
                    // Update the configuration section name
                    ConfigSectionName.Text = ((Models.ConfigData)e.NewValue).Title;

                    // Update the configuration settings area
                    if (ViewModel.currentSettingsData != null)
                    {
                        ViewModel.currentSettingsData.Clear();
                    }

                    if (((Models.ConfigData)e.NewValue).Settings != null)
                    {
                        ViewModel.currentSettingsData = new ObservableCollection<Models.ConfigSettings>(((Models.ConfigData)e.NewValue).Settings);
                    }

                    ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
                    // Scroll to top each time a different item is selected
                    this.ConfigSectionScroll.ScrollToHome();

                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method starts the discovery process using the selected connection adapter
        /// </summary>
        private async Task UpdateDeviceList()
        {
            try
            {
                // Disable button to promote use of UI
                ConnectButton.IsEnabled = false;
                FindDevicesButton.IsEnabled = false;

                // A starting tile width used for column sizing until RefreshDeviceListTimer_Tick
                // measures a real tile container.
                CurrentDeviceListItemWidth = 244;
                await ViewModel.DiscoverDevices();
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that's called when the user clicks on the "Find Devices" button on the device discovery screen
        /// </summary>
        private async void FindDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            await FindDevices();
        }

        /// <summary>
        /// Method that kicks off operation to find devices on the network.  Seperated from UI button to allow other ways to start this process.
        /// </summary>
        private async Task FindDevices()
        {
            try
            {
                // Make sure the user has selected the network interface
                if (NetDeviceList.SelectedIndex >= 0)
                {
                    // Don't allow user to click the button to find devices before the initial startup has been completed OR when the operation is already in progress
                    if ((IsDiscoveringDevices == false) && (IsInitialStartup == false))
                    {
                        // IsDiscoveringDevices blocks re-entry until DeviceDiscoveryTimeout_Tick
                        // or the catch below clears it. IsInitialStartup blocks discovery until
                        // MainWindow_Loaded has built the timers.
                        IsDiscoveringDevices = true;
                        FindDevicesButton.IsEnabled = false;
                        ConnectButton.IsEnabled = false;

                        DeviceDiscoveryTimeout.IsEnabled = true;
                        await UpdateDeviceList();
                    }
                }
                else
                {
                    await DialogManager.ShowMessageAsync(this, "DEVICE DISCOVERY ERROR", "You must first select a network interface before attempting to find devices.");
                }
            }
            catch (Exception ex) 
            { 
                await ViewModel.ErrorFile.ErrorCollection(ex);
                FindDevicesButton.IsEnabled = true;
                IsDiscoveringDevices = false;
            }
        }

        /// <summary>
        /// Method that's called after user selects a different network interface through the combobox
        /// </summary>
        private async void NetDeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox = sender as ComboBox;

                if (comboBox.SelectedItem != null)
                {
                    // We need to stop the udp listener and close the socket to avoid waiting for the packet to catch it
                    if ((ViewModel.SelectedNetworkIPAddress != null) && (ViewModel.SelectedNetworkIPAddress != ""))
                    {
                        ViewModel.ChangeNetworkInterface();
                    }

                    // Pull out the interface IP address from the selected attribute, and call the discovery method
                    ViewModel.SelectedNetworkIPAddress = ((NetworkDevice)comboBox.SelectedItem).IPAddress;
                    // Save the Network Device to the local settings to preserve between sessions
                    UniversalDeviceApplication.Properties.Settings.Default.myLocalNetworkDevice = ((NetworkDevice)comboBox.SelectedItem).Name;
                    UniversalDeviceApplication.Properties.Settings.Default.Save();

                    await FindDevices();
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that's called when a user selects a different device from the list below
        /// </summary>
        private async void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox LstBx = sender as ListBox;
                if (LstBx.SelectedItem != null)
                {
                    // Update currently selected device
                    ViewModel.SelectedDeviceObj = ((Models.DiscoveryReplyData)LstBx.SelectedItem);

                    //Enable connect button so user can connect to device
                    ConnectButton.IsEnabled = true;
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that's called after the user clicks on the connect button, which sends the TCP connection request packet followed by the login command if authenticate authentication is turned on
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            await DeviceConnect();
        }

        /// <summary>
        /// Method that code is stored in for connecting to the device (sending the TCP packets
        /// </summary>
        private async Task DeviceConnect()
        {
            try
            {
                // Disable/hide stuff to avoid confusion
                ConnectButton.IsEnabled = false;
                FindDevicesButton.IsEnabled = false;
                DeviceList.IsEnabled = false;
                ViewModel.IsKeyReceived = false;

                // Update the status bar
                ViewModel.StatusBarMessage = ViewModel.SelectedDeviceObj.Name + " is waiting for login credentials...";

                // OpenTCPConnection's result sets IsConnected. The closing handler and the
                // null-data handlers use it to decide whether a logout or a lost-connection
                // warning applies.
                IsConnected = await ViewModel.OpenTCPConnection();

                if (IsConnected)
                {
                    // Either prompt user to enter username/password, or open the application if auth is disabled
                    OuterMostGrid.IsEnabled = false;
                    // Update login dialog box with name of device
                    LoginDeviceName.Text = ViewModel.SelectedDeviceObj.Name;
                    // Open the dialog window and ask for username/password which is returned in the OnLoginResults event from the ViewModel
                    LoginDialog.IsOpen = true;
                }
                else
                {
                    DeviceDiscoveryTimeout.IsEnabled = false;
                    // ShowMessageBox is not awaited here, so the connection screen is re-enabled
                    // while the dialog is still showing.
                    ShowMessageBox("Unable to connect to the device at IP Address: " + ViewModel.SelectedDeviceObj.IPaddress + " on port " + ViewModel.SelectedDeviceObj.Port.ToString() + "!", "Device Connection Refused");

                    // After the error message re-enable the connection screen
                    DevicesTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;
                    ConnectButton.IsEnabled = false;
                    DeviceList.IsEnabled = true;
                    FindDevicesButton.IsEnabled = true;
                    DeviceDiscoveryTimeout.IsEnabled = true;

                    // Discover devices again
                    await UpdateDeviceList();
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that's called when user chooses to cancel and close the log in dialog box
        /// </summary>
        private void CancelLoginButton_Click(object sender, RoutedEventArgs e)
        {
            LoginDialog.IsOpen = false;
            OuterMostGrid.IsEnabled = true;

            ConnectButton.IsEnabled = false;
            // Cancelling login resets the attempt counter, so the next device starts again at
            // zero.
            ViewModel.LoginAttempts = 0;
            DeviceList.IsEnabled = true;
            FindDevicesButton.IsEnabled = true;

            ViewModel.StatusBarMessage = ViewModel.DiscoveredDevices.Count.ToString() + " devices found.";
        }

        /// <summary>
        /// Method that's called when user chooses to close the login dialog and attempt a login with credentials
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            IsLoggingIn = true;

            // Both fields must have a value otherwise fail
            if ((UserNameLogin.Text.Length != 0) && (PasswordLogin.Password.Length != 0))
            {
                LoginDialog.IsOpen = false;
                OuterMostGrid.IsEnabled = true;

                // Login proceeds only if the device has sent its key, and only if the open TCP
                // connection is to the same IP address as the selected tile.
                if (ViewModel.IsKeyReceived)
                {
                    if (ViewModel.NetworkCommObj.TCP_IPaddress == ViewModel.SelectedDeviceObj.IPaddress)
                    {
                        await ViewModel.DeviceLogin(UserNameLogin.Text, PasswordLogin.Password);
                        // The trees are bound right after the login request. Their contents arrive
                        // later through the OnUpdatedConfig and OnUpdatedStatus events.
                        ConfigTreeViewSections.ItemsSource = ViewModel.currentConfigData;
                        StatusTreeViewSections.ItemsSource = ViewModel.currentStatusData;
                        ConnectButton.IsEnabled = false;
                        tabControl.SelectedIndex = 1;
                        DeviceDiscoveryTimeout.IsEnabled = false;
                    }
                    else
                    {
                        IsLoggingIn = false;
                        // Show error message and allow user to try again
                        ShowMessageBox("There was a discrepency with the device selected and the connected device!  To avoid confusion, you have been disconnected.  Please try again.", "Login Failed");

                        // NOTE: So that the mouse is not "stuck" as busy, we need to re-enable the device list to avoid confusion if device times out before accepting login information
                        DeviceDiscoveryTimeout.IsEnabled = false;

                        // Avoid confusion and restart the discovery process
                        DeviceDiscoveryTimeout.IsEnabled = true;
                        DeviceList.IsEnabled = true;
                        FindDevicesButton.IsEnabled = true;

                        // Discover devices again
                        await UpdateDeviceList();
                    }
                }
                else
                {
                    IsLoggingIn = false;
                    // Show error message and allow user to try again
                    ShowMessageBox("The authentication key was never received from the device!  The device " + ViewModel.SelectedDeviceObj.Name + " could be in use by another user on the network.", "Login Failed");

                    // NOTE: So that the mouse is not "stuck" as busy, we need to re-enable the device list to avoid confusion if device times out before accepting login information
                    DeviceDiscoveryTimeout.IsEnabled = false;

                    // Avoid confusion and restart the discovery process
                    DeviceDiscoveryTimeout.IsEnabled = true;
                    DeviceList.IsEnabled = true;
                    FindDevicesButton.IsEnabled = true;

                    // Discover devices again
                    await UpdateDeviceList();
                }               
            }
            else
            {
                LoginDialog.IsOpen = false;
                IsLoggingIn = false;
                OuterMostGrid.IsEnabled = true;

                // Show error message and allow user to try again
                ShowMessageBox("The User Name or Password cannot be empty!", "Login Information Error");

                // NOTE: So that the mouse is not "stuck" as busy, we need to re-enable the device list to avoid confusion if device times out before accepting login information
                DeviceDiscoveryTimeout.IsEnabled = false;

                // Avoid confusion and restart the discovery process
                DeviceDiscoveryTimeout.IsEnabled = true;
                DeviceList.IsEnabled = true;
                FindDevicesButton.IsEnabled = true;

                // Discover devices again
                await UpdateDeviceList();
            }
        }

        /// <summary>
        /// Method that logout's a user from the configuration screens, and goes back to device discovery screen
        /// </summary>
        private async void btnConfigLogout_Click(object sender, RoutedEventArgs e)
        {
            // If the device reports that it needs a reboot, logging out offers one first.
            // Declining just logs out.
            if (ViewModel.IsNeedingReboot)
            {
                var messageBoxResult = await DialogManager.ShowMessageAsync(this, "Device Needs Rebooted", "The device needs to be rebooted for all of the applied changes to take effect.  Click OK to reboot the device now.", MessageDialogStyle.AffirmativeAndNegative);
                if (messageBoxResult == MessageDialogResult.Affirmative) //The "OK" button is clicked.
                {
                    await RebootDevice(false);
                }
                else
                {
                    await DeviceLogout();
                }
            }
            else
            {
                await DeviceLogout();
            }
        }

        /// <summary>
        /// This handles the status selection event when a new section of the statuses is selected
        /// </summary>
        private async void StatusTreeViewSections_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                // Update the currentStatus collection
                if (e.NewValue != null)
                {
                    // Update the section name
                    StatusSectionName.Text = ((Models.StatusData)e.NewValue).Title;

                    // Update the statuses area
                    ViewModel.currentStatusStatus.Clear();
                    ViewModel.currentStatusStatus = new ObservableCollection<Models.StatusStatus>(((Models.StatusData)e.NewValue).Status);

                    StatusListView.ItemsSource = ViewModel.currentStatusStatus;
                    // Scroll to top each time a different item is selected
                    this.StatusSectionScroll.ScrollToHome();
                }

                   
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method cancels the change password or cancels the initial connection depending on type of change password request
        /// </summary>
        private async void CancelChangeUserPassButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling a forced change disconnects. Cancelling a voluntary change from the admin
            // dialog only closes the dialog.
            if (IsChangePasswordRequired)
            {
                // User clicked cancel because password change was required, which means disconnect device
                IsChangePasswordRequired = false;

                // Disconnect from device since no more status messages were received
                ConnectionTimer.IsEnabled = false;
                DeviceMessageArea.Visibility = Visibility.Collapsed;
                await ViewModel.DeviceLogout();

                // Update the ui to allow user to discover and connect to another device
                DevicesTabItem.IsEnabled = true;
                tabControl.SelectedIndex = 0;
                ConnectButton.IsEnabled = false;
                DeviceList.IsEnabled = true;
                FindDevicesButton.IsEnabled = true;
                DeviceDiscoveryTimeout.IsEnabled = true;
                await UpdateDeviceList();
            }

            OuterMostGrid.IsEnabled = true;
            ChangeUsernamePasswordDialog.IsOpen = false;

         }

        /// <summary>
        /// This method changes the device username and password
        /// </summary>
        private async void ChangeUserPassButton_Click(object sender, RoutedEventArgs e)
        {
            // First validate the data entered by user
            bool ValidPassword = false;
            if ((ChangeUserName.Text.Length != 0) && (ChangePassword1.Password.Length != 0) && (ChangePassword2.Password.Length != 0))
            {
                if (ChangePassword1.Password == ChangePassword2.Password)
                {
                    //These values are already taken as being the default username/password, so disallow
                    if ((ChangeUserName.Text != "mirinia-lantelix") && (ChangeUserName.Text != "gtctech") && (ChangePassword1.Password != "DEFAULT_PASSWORD_1") && (ChangePassword1.Password != "DEFAULT_PASSWORD_2"))
                    {
                        ValidPassword = true;
                    }
                    else
                    {
                        ShowMessageBox("The default User Name and Password cannot be used again!", "Change Username/Password Error");
                    }
                }
                else
                {
                    ShowMessageBox("The passwords must be identical before updating!", "Change Username/Password Error");
                }
            }
            else
            {
                ShowMessageBox("The User Name and Passwords cannot be empty!", "Login Information Error");
            }

            // Now change the credentials if valid
            if (ValidPassword)
            {
                OuterMostGrid.IsEnabled = true;
                ChangeUsernamePasswordDialog.IsOpen = false;

                // Send the change username message to the device
                await ViewModel.ChangeUsernamePassword(ChangeUserName.Text, ChangePassword2.Password);
            }
            else
            {
                OuterMostGrid.IsEnabled = true;
                ChangeUsernamePasswordDialog.IsOpen = false;

                // If running the change user/pass from the login box, then disconnect device when clicking cancel
                if (IsChangePasswordRequired)
                {
                    // User clicked cancel because password change was required, which means disconnect device
                    IsChangePasswordRequired = false;

                    // Disconnect from device since no more status messages were received
                    ConnectionTimer.IsEnabled = false;
                    DeviceMessageArea.Visibility = Visibility.Collapsed;
                    await ViewModel.DeviceLogout();

                    // Update the ui to allow user to discover and connect to another device
                    DevicesTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;
                    ConnectButton.IsEnabled = false;
                    DeviceList.IsEnabled = true;
                    FindDevicesButton.IsEnabled = true;
                    DeviceDiscoveryTimeout.IsEnabled = true;
                    await UpdateDeviceList();
                }

            }
            // Clear out change password textboxes
            ChangeUserName.Text = "";
            ChangePassword1.Password = "";
            ChangePassword2.Password = "";

        }
        /// <summary>
        /// This method disconnects the device and returns back to the login screen
        /// </summary>
        private async Task DeviceLogout()
        {
            try
            {
                // Disconnect from device since no more status messages were received
                StatusBarItem2.ToolTip = "Device connection not established";
                StatusBarItem2.Opacity = 0.1;
                OuterMostGrid.IsEnabled = true;
                ConnectionTimer.IsEnabled = false;
                DeviceMessageArea.Visibility = Visibility.Collapsed;
                await ViewModel.DeviceLogout();

                // Update the ui to allow user to discover and connect to another device
                DevicesTabItem.IsEnabled = true;
                tabControl.SelectedIndex = 0;
                ConnectButton.IsEnabled = false;
                DeviceList.IsEnabled = true;
                FindDevicesButton.IsEnabled = true;
                DeviceDiscoveryTimeout.IsEnabled = true;
                await UpdateDeviceList();
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that logout's a user from the status screens, and goes back to device discovery screen
        /// </summary>
        private async void btnStatusLogout_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsNeedingReboot)
            {
                var messageBoxResult = await DialogManager.ShowMessageAsync(this, "Device Needs Rebooted", "The device needs to be rebooted for all of the applied changes to take effect.  Click OK to reboot the device now.", MessageDialogStyle.AffirmativeAndNegative);
                if (messageBoxResult == MessageDialogResult.Affirmative) //The "OK" button is clicked.
                {
                    await RebootDevice(false);
                }
                else
                {
                    await DeviceLogout();
                }
            }
            else
            {
                await DeviceLogout();
            }
        }

        /// <summary>
        /// Method that's called when the user clicks on the configuration update button...updates settings on the device
        /// </summary>
        private async void btnConfigUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The count is reset before validation. Any value above zero blocks Apply Changes and
            // is shown to the user.
            ViewModel.InvalidConfigurationFields = 0;
            await ViewModel.ValidateConfigurationData(ViewModel.currentConfigData);

            if (ViewModel.InvalidConfigurationFields > 0)
            {
                await DialogManager.ShowMessageAsync(this, "Apply Changes Restriction", "Unable to apply changes to the device configuration due to " + ViewModel.InvalidConfigurationFields.ToString() + " fields that have invalid values.");
            }
            else
            {
                var messageBoxResult = await DialogManager.ShowMessageAsync(this, "Apply Changes Confirmation", "You are about to apply changes made to the device's configuration.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative);
                if (messageBoxResult == MessageDialogResult.Affirmative) //The "OK" button is clicked.
                {
                    ViewModel.UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Method that's called when a user selects a different tab to go to
        /// </summary>
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // NOTE: There is a WPF bug that uses this event when any window tab item is selected related to the underlaying child controls but does not pass the sender as the TabControl.  Filter it out.
            if ((e.Source is TabControl) && (StatusTabItem != null))
            {
                // Adjusting the tab focus to the first element in the treeview
                if (StatusTreeViewSections.Items.Count > 0)
                {
                    TreeViewItem treeViewItem = StatusTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                    if (treeViewItem != null)
                    {
                        treeViewItem.Focus();
                        treeViewItem.IsSelected = true;
                    }

                    if (ViewModel.currentStatusData != null)
                    {
                        // Update the status section name
                        StatusSectionName.Text = ViewModel.currentStatusData[0].Title;

                        // Update the status status area
                        ViewModel.currentStatusStatus.Clear();
                        ViewModel.currentStatusStatus = new ObservableCollection<Models.StatusStatus>(ViewModel.currentStatusData[0].Status);
                        StatusListView.ItemsSource = ViewModel.currentStatusStatus;
                    }
                }
            }
        }

        /// <summary>
        /// Method that handles double clicking on a device to initiate connection and login process
        /// </summary>
        private async void DeviceList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
             await DeviceConnect();
        }

        /// <summary>
        /// Method that closes admin dialog window and jumps to the change user password dialog window
        /// </summary>
        private void ChangeUserPassAdminButton_Click(object sender, RoutedEventArgs e)
        {
            AdminDialog.IsOpen = false;
            ShowChangeUsernamePasswordWindow();
        }

        /// <summary>
        /// Method that closes the admin dialog window and opens dialog to confirm the reset process
        /// </summary>
        private async void ResetDeviceAdminButton_Click(object sender, RoutedEventArgs e)
        {
            await RebootDevice(true);
        }

        /// <summary>
        /// This method initiates the device reboot procedure (coming from multiple UI buttons). 
        /// </summary>
        private async Task RebootDevice(bool UsePrompt)
        {
            try
            {
                OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;
                bool DoReboot = false;

                // With UsePrompt false, for example when logging out with a pending reboot, the
                // user has already agreed, so no confirmation is asked.
                if (UsePrompt)
                {
                    var messageBoxResult = await DialogManager.ShowMessageAsync(this, "Reboot Device Confirmation", "You are about to reboot the device remotely.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative);
                    if (messageBoxResult == MessageDialogResult.Affirmative) //The "OK" button is clicked.
                    {
                        DoReboot = true;
                    }
                }
                else
                {
                    DoReboot = true;
                }

                if (DoReboot)
                {
                    // Disconnect from device since no more status messages were received
                    StatusBarItem2.ToolTip = "Device connection not established";
                    StatusBarItem2.Opacity = 0.1;
                    OuterMostGrid.IsEnabled = true;
                    ConnectionTimer.IsEnabled = false;
                    await ViewModel.DeviceReset();

                    // Update the ui to allow user to discover and connect to another device
                    DevicesTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;
                    ConnectButton.IsEnabled = false;
                    DeviceList.IsEnabled = true;
                    FindDevicesButton.IsEnabled = true;
                    DeviceDiscoveryTimeout.IsEnabled = true;
                    await UpdateDeviceList();
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that closes the admin dialog window when the user clicks Cancel
        /// </summary>
        private void CancelAdminButton_Click(object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            AdminDialog.IsOpen = false;
        }

        /// <summary>
        /// Method that allows the user to manaully set the time from the configuration screen
        /// </summary>
        private void SetTimezoneTimeAdminButton_Click(object sender, RoutedEventArgs e)
        {
            AdminDialog.IsOpen = false;
            TimezoneTimeDialog.IsOpen = true;
        }

        /// <summary>
        /// This method cancels the timezone dialog and returns to the admin screen.
        /// </summary>
        private void CancelTimezoneTimeButton_Click(object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            TimezoneTimeDialog.IsOpen = false;
        }

        /// <summary>
        /// This method handles the button click to set the time manaully on the device.
        /// </summary>
        private void SetTimeButton_Click(object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            TimezoneTimeDialog.IsOpen = false;

            // Save the local timezone time setting to the local device
            ViewModel.UpdateLocalTimeZoneTime();
        }

        /// <summary>
        /// This method handles the selction event when a new timezone region is selected and it loads the customizd locations
        /// </summary>
        private async void TimezoneRegionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox = sender as ComboBox;

                if (comboBox.SelectedItem != null)
                {
                    // Call the view model method to change the selected region name
                    ViewModel.SelectedTimeZoneRegion = ((Models.Regions)comboBox.SelectedItem).Name;

                    // Update the combobox for the selected location
                    LocalTimezoneCombo.ItemsSource = ((Models.Regions)comboBox.SelectedItem).Zone;               
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method handles the selection event when a new local timezone is selected
        /// </summary>
        private async void LocalTimezoneCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox = sender as ComboBox;

                if (comboBox.SelectedItem != null)
                {
                    // Call the view model method to change the timezone value
                    ViewModel.SelectedLocalTimeZone = ((Models.LocalTimeZone)comboBox.SelectedItem).ZoneName;
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// Method that opens the local folder on your PC that's used to store the files pulled down from the device AND store the cache files sent back to the device.
        /// </summary>
        private void ALDENORLogo_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Hold Ctrl key down while right clicking on the logo to reveal system files directory
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // The folder is created first so that Process.Start has an existing directory to
                // open.
                string BasePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\GUDA\\";
                Directory.CreateDirectory(BasePath);
                System.Diagnostics.Process.Start(BasePath);
            }
        }

        /// <summary>
        /// This method opens an OpenFileDialog box so that the user can select the file for uploading to the device
        /// </summary>
        private async void SelectFirmwareFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.LocateFirmwareUpdateFile();

                // LocateFirmwareUpdateFile leaves the path as "" when nothing was chosen.
                if (ViewModel.FirmwareFilePath != "")
                {
                    UpdateFirmwareFileArea.Visibility = Visibility.Visible;

                    // Check if the .swu file path is remote and works around it if so
                    if (IsFileRemote(ViewModel.FirmwareFilePath))
                    {
                        // The abort flag is cleared before copying, so a Stop from an earlier copy
                        // does not cancel this one.
                        UserAbortFileTransfer = false;
                        UpdateFirmwareCopyProgress.Value = 0;
                        UpdateFirmwareCopyPercent.Text = "";
                        UpdateFirmwareCopyProgressArea.Visibility = Visibility.Visible;
                        SelectFirmwareFile.IsEnabled = false;
                        CancelUpdateFirmwareButton.IsEnabled = false;

                        // Clearly show to the user that the file is being copied
                        UpdateFirmwareFileName.Text = "PLEASE WAIT...Copying the file locally...";
                        // Copy the file locally to avoid the async thread from failing on TCPSend (due to visibility of file?)
                        string TempFirmwarePath = await CopyFileLocally(ViewModel.FirmwareFilePath);
                        ViewModel.FirmwareFilePath = TempFirmwarePath;

                        UpdateFirmwareCopyProgressArea.Visibility = Visibility.Collapsed;
                        UpdateFirmwareCopyProgress.Value = 0;
                        UpdateFirmwareCopyPercent.Text = "";
                        SelectFirmwareFile.IsEnabled = true;
                        CancelUpdateFirmwareButton.IsEnabled = true;
                    }

                    // This is checked again because a failed or aborted remote copy resets the
                    // path to "".
                    if (ViewModel.FirmwareFilePath != "")
                    {
                        // Update the UI so it shows the path to the file
                        UpdateFirmwareFileName.Text = ViewModel.FirmwareFilePath;
                        // Enable the begin file transer button so user can initiate the process
                        BeginUpdateFirmwareButton.IsEnabled = true;
                    }
                    else
                    {
                        UpdateFirmwareFileName.Text = "The firmware update file was not copied locally.";
                    }
                }
                else
                {
                    UpdateFirmwareFileArea.Visibility = Visibility.Collapsed;
                    UpdateFirmwareFileName.Text = "";
                    BeginUpdateFirmwareButton.IsEnabled = false;
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method handles the user clicking the "Cancel" button on the Firmware Update dialog window
        /// </summary>
        private void CancelUpdateFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            UpdateFirmwareDialog.IsOpen = false;
        }

        /// <summary>
        /// This method handles the user clicking the "Begin File Transfer" button to start the process of sending file to device.
        /// </summary>
        private async void BeginUpdateFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag blocks a second start until a terminal progress event clears it.
            if (!IsFirmwareUpdateStarted)
            {
                IsFirmwareUpdateStarted = true;
                BeginUpdateFirmwareButton.IsEnabled = false;
                UpdateFirmwareDialog.IsOpen = false;
                OuterMostGrid.IsEnabled = true;
                // Logout, reboot and further transfers stay disabled for the whole transfer.
                btnConfigLogout.IsEnabled = false;
                btnStatusLogout.IsEnabled = false;
                ResetDeviceAdminButton.IsEnabled = false;
                FirmwareUpdateAdminButton.IsEnabled = false;
                SP2MutualConfigAdminButton.IsEnabled = false;
                // Clear out any device message messages so it's not lingering around the UI
                ShowDeviceMessage("Initializing Device Firmware Update", "Setting up file transfer protocol.", "Please wait while the device is preparing to receive the firmware file.", 0);

                // Update the status bar
                ViewModel.StatusBarMessage = "Preparing " + ViewModel.SelectedDeviceObj.Name + " to receive " + ViewModel.FirmwareFilePath + "...";

                // Queued on the dispatcher, so it runs after this click handler returns.
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginFirmwareUpdateDelegate(BeginFirmwareUpdate));

            }
        }

        /// <summary>
        /// This method handles the firmware update process
        /// </summary>
        private async void BeginFirmwareUpdate()
        {
            await ViewModel.UpdateFirmware();
        }


        /// <summary>
        /// This method determines whether the selected file is on a network location (UNC path or mapped network drive)
        /// </summary>
        internal static bool IsFileRemote(string FilePath)
        {
            bool IsRemote = false;

            // A null or empty path counts as local.
            if (!string.IsNullOrEmpty(FilePath))
            {
                // check whether the file is in a network location using UNC
                if (new Uri(FilePath).IsUnc)
                {
                    IsRemote = true;
                }
                else
                {
                    // check whether the file is in a mapped network drive
                    if (new DriveInfo(FilePath).DriveType == DriveType.Network)
                    {
                        IsRemote = true;
                    }
                }
            }

            return IsRemote;
        }

        /// <summary>
        /// This method copies the file asynchronously to a local location
        /// NOTE: The file is read and written in blocks so that the copy progress can be shown to the user and the copy can be aborted
        /// </summary>
        public async Task<bool> CopyFileAsync(string sourcePath, string destinationPath)
        {
            bool IsSuccessful = false;
            try
            {
                int BlockCounter = 0;
                long UpdatePercentage = 0;

                await ViewModel.ErrorFile.GenericError("About to copy file [" + sourcePath + "] to [" + destinationPath + "]");
                // SourceStream is the output file created at destinationPath, and
                // DestinationStream reads from sourcePath.
                using (Stream SourceStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                {
                    using (Stream DestinationStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                    {
                        // The copy uses 2^19 = 524288-byte (512 KiB) blocks, so progress updates
                        // about once per half megabyte.
                        int FilesBufferSize = (int)Math.Pow(2, 19);
                        byte[] StreamBytes = new byte[FilesBufferSize];
                        await ViewModel.ErrorFile.GenericError("Buffer size: " + FilesBufferSize.ToString()); 

                        Int32 BytesRead;
                        // The abort flag is checked after each read. On abort, the block just read
                        // is not written.
                        while ((BytesRead = await DestinationStream.ReadAsync(StreamBytes, 0, StreamBytes.Length)) != 0 && (!UserAbortFileTransfer))
                        {
                            // Display the progress to the user
                            UpdatePercentage = (DestinationStream.Position * 100) / DestinationStream.Length;
                            await SourceStream.WriteAsync(StreamBytes, 0, BytesRead);
                            UpdateFirmwareCopyProgress.Value = UpdatePercentage;
                            UpdateFirmwareCopyPercent.Text = UpdatePercentage.ToString() + "%";
                            BlockCounter++;
                        }

                        // An aborted copy also clears the file selection, so the transfer cannot
                        // be started with a partial file.
                        if (UserAbortFileTransfer)
                        {
                            // Reset the firmware file information as the user didn't see the file as corect
                            UpdateFirmwareFileArea.Visibility = Visibility.Collapsed;
                            UpdateFirmwareFileName.Text = "";
                            BeginUpdateFirmwareButton.IsEnabled = false;

                            IsSuccessful = false;
                            await ViewModel.ErrorFile.GenericError("Aborted file copy at " + UpdatePercentage.ToString() + "%  LENGTH: " + DestinationStream.Length.ToString() + " POSITION: " + DestinationStream.Position.ToString() + " BLOCK: " + BlockCounter.ToString());
                        }
                        else
                        {
                            IsSuccessful = true;
                            await ViewModel.ErrorFile.GenericError("Finished file copy at " + UpdatePercentage.ToString() + "%  LENGTH: " + DestinationStream.Length.ToString() + " POSITION: " + DestinationStream.Position.ToString() + " BLOCK: " + BlockCounter.ToString());
                        }

                        DestinationStream.Close();
                        DestinationStream.Dispose();
                    }
                    SourceStream.Close();
                    SourceStream.Dispose();
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
            // This is false on abort or on any exception, including a missing source file.
            return IsSuccessful;
        }

        /// <summary>
        /// Method that takes a particular remote file path and copies it locally to avoid errors when sending the file to the device
        /// </summary>
        private async Task<string> CopyFileLocally(string SourceFilePath)
        {
            try
            {
                string FileName = Path.GetFileName(SourceFilePath);
                string BasePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\GUDA\\";
                // The local copy keeps the original file name in the GUDA folder under
                // CommonApplicationData, so copying the same file again replaces the earlier copy.
                string DestPath = System.IO.Path.Combine(BasePath, FileName);

                // A failed or aborted copy is reported as "", which callers treat as no file
                // selected.
                if (await CopyFileAsync(SourceFilePath, DestPath) == false)
                {
                    DestPath = "";
                }
                return DestPath;
            }
            catch (Exception ex)
            {
                await ViewModel.ErrorFile.ErrorCollection(ex);
                return "";
            }
        }

        /// <summary>
        /// Method that closes admin dialog window and jumps to the firmware update dialog window
        /// </summary>
        private async void FirmwareUpdateAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AdminDialog.IsOpen = false;

                // A file chosen earlier in the session is offered again when the dialog reopens.
                if (ViewModel.FirmwareFilePath != "")
                {
                    UpdateFirmwareFileArea.Visibility = Visibility.Visible;
                    UpdateFirmwareFileName.Text = ViewModel.FirmwareFilePath;
                    BeginUpdateFirmwareButton.IsEnabled = true;
                }
                else
                {
                    UpdateFirmwareFileArea.Visibility = Visibility.Collapsed;
                    UpdateFirmwareFileName.Text = "";
                    BeginUpdateFirmwareButton.IsEnabled = false;
                }


                UpdateFirmwareDialog.IsOpen = true;
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method handles the user clicking the Dismiss button on the device message screen
        /// </summary>
        private void UpdateMessageDismiss_Click(object sender, RoutedEventArgs e)
        {
            DeviceMessageArea.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// This method handles the abort button click to abort the firmware transfer operation
        /// </summary>
        private async void FileTransferAbortButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageDialogResult msgQuestionResult = await DialogManager.ShowMessageAsync(this, "Abort File Transfer Operation", "Are you sure you want to stop the firmware update and abort the file transfer operation?",
                   MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings()
                   {
                       AffirmativeButtonText = "Yes",
                       NegativeButtonText = "No"
                   });

                if (msgQuestionResult == MessageDialogResult.Affirmative)
                {
                    // Aborting a transfer to the device goes through the ViewModel. Its result
                    // comes back as the -1/-1 progress event.
                    ViewModel.AbortFileTransfer();
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method handles the local save button click event to save the entire device configuration locally for later use
        /// </summary>
        private async void btnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveConfigLocally();
        }

        /// <summary>
        /// This method handles the local file import button click event to upload a new local configuration into the device for modification and saving
        /// </summary>
        private async void btnImportConfig_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ImportLocalConfig();

            // After an import, the settings pane is rebound to the first section of the new data.
            // FinishedImportingFile then lets the next refresh skip the status bar reset once.
            if (ConfigTreeViewSections.Items.Count > 0)
            {
                TreeViewItem treeViewItem = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                if (treeViewItem != null)
                {
                    treeViewItem.Focus();
                }

                // Clear out the configuration settings area to avoid UI blanking out bug
                ConfigSettingsListView.ItemsSource = null;

                // Update the configuration section name
                ConfigSectionName.Text = ViewModel.currentConfigData[0].Title;

                // Update the configuration settings area
                ViewModel.currentSettingsData = ViewModel.currentConfigData[0].Settings;

                // Rebind the source to force the UI update
                ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
            }

            // At the end of the data parsing cycle, indicate that the file has been imported and the UI will force refresh
            FinishedImportingFile = true;
        }

        /// <summary>
        /// This top method disables the dialog window, closes it, and then triggers the WEB_UI_ENABLE/DISABLE message
        /// </summary>
        private async void EnableDisableAdminButton_Click(object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            AdminDialog.IsOpen = false;
            await ViewModel.DeviceEnableDisable();
        }

        /// <summary>
        /// This method handles the click method for immediately requesting a device reboot
        /// </summary>
        private async void btnConfigNeedsReboot_Click(object sender, RoutedEventArgs e)
        {
            await RebootDevice(true);
        }

        /// <summary>
        /// This method handles the click method for immediately requesting a device reboot
        /// </summary>
        private async void btnStatusNeedsReboot_Click(object sender, RoutedEventArgs e)
        {
            await RebootDevice(true);
        }

        /// <summary>
        /// Method that closes admin dialog window and jumps to the load SP2 config dialog window
        /// </summary>
        private async void SP2MutualConfigAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AdminDialog.IsOpen = false;

                if (ViewModel.SP2ConfigFilePath != "")
                {
                    SP2ConfigFileArea.Visibility = Visibility.Visible;
                    SP2ConfigFileName.Text = ViewModel.SP2ConfigFilePath;
                    BeginUpdateSP2ConfigButton.IsEnabled = true;
                }
                else
                {
                    SP2ConfigFileArea.Visibility = Visibility.Collapsed;
                    SP2ConfigFileName.Text = "";
                    BeginUpdateSP2ConfigButton.IsEnabled = false;
                }

                LoadSP2ConfigDialog.IsOpen = true;
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method opens an OpenFileDialog box so that the user can select the SP2 config file for uploading to the device
        /// </summary>
        private async void SelectSP2ConfigFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.LocateSP2ConfigFile();

                if (ViewModel.SP2ConfigFilePath != "")
                {
                    SP2ConfigFileArea.Visibility = Visibility.Visible;

                    // Check if the config file path is remote and works around it if so
                    if (IsFileRemote(ViewModel.SP2ConfigFilePath))
                    {
                        SelectSP2ConfigFile.IsEnabled = false;
                        CancelLoadSP2ConfigButton.IsEnabled = false;

                        // Clearly show to the user that the file is being copied
                        SP2ConfigFileName.Text = "PLEASE WAIT...Copying the file locally...";

                        // Copy the file locally to avoid the async thread from failing on TCPSend (due to visibility of file?)
                        string TempSP2Path = await CopyFileLocally(ViewModel.SP2ConfigFilePath);
                        ViewModel.SP2ConfigFilePath = TempSP2Path;

                        SelectSP2ConfigFile.IsEnabled = true;
                        CancelLoadSP2ConfigButton.IsEnabled = true;
                    }

                    if (ViewModel.SP2ConfigFilePath != "")
                    {
                        // Update the UI so it shows the path to the file
                        SP2ConfigFileName.Text = ViewModel.SP2ConfigFilePath;
                        // Enable the update SP2 configuration button so user can initiate the process
                        BeginUpdateSP2ConfigButton.IsEnabled = true;
                    }
                }
                else
                {
                    SP2ConfigFileArea.Visibility = Visibility.Collapsed;
                    SP2ConfigFileName.Text = "";
                    BeginUpdateSP2ConfigButton.IsEnabled = false;
                }
            }
            catch (Exception ex) { await ViewModel.ErrorFile.ErrorCollection(ex); }
        }

        /// <summary>
        /// This method handles the user clicking the "Cancel" button on the SP2 Load Configuration dialog window
        /// </summary>
        private void CancelLoadSP2ConfigButton_Click(object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            LoadSP2ConfigDialog.IsOpen = false;
        }

        /// <summary>
        /// This method handles the user clicking the "Begin File Transfer" button to start the process of sending file to device.
        /// </summary>
        private async void BeginUpdateSP2ConfigButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsSP2ConfigUpdateStarted)
            {
                IsSP2ConfigUpdateStarted = true;
                BeginUpdateSP2ConfigButton.IsEnabled = false;
                LoadSP2ConfigDialog.IsOpen = false;
                OuterMostGrid.IsEnabled = true;
                btnConfigLogout.IsEnabled = false;
                btnStatusLogout.IsEnabled = false;
                ResetDeviceAdminButton.IsEnabled = false;
                FirmwareUpdateAdminButton.IsEnabled = false;
                SP2MutualConfigAdminButton.IsEnabled = false;
                // Clear out any device message messages so it's not lingering around the UI
                ShowDeviceMessage("Initializing SP2 Mutual Configuration Update", "Setting up file transfer protocol.", "Please wait while the device is preparing to receive the update file.", 0);

                // Update the status bar
                ViewModel.StatusBarMessage = "Preparing " + ViewModel.SelectedDeviceObj.Name + " to receive " + ViewModel.SP2ConfigFilePath + "...";

                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginSP2ConfigUpdateDelegate(BeginSP2ConfigUpdate));

            }
        }

        /// <summary>
        /// This method handles the SP2 config update process
        /// </summary>
        private async void BeginSP2ConfigUpdate()
        {
            await ViewModel.UpdateSP2ConfigStart();
        }

        /// <summary>
        /// Method that refreshes the list of NICs in the case that a LAN cable is inserted soon after program start
        /// </summary>
        private async void btnRefreshNICList_Click(object sender, RoutedEventArgs e)
        {
            // Clear the bind
            NetDeviceList.ItemsSource = null;

            //Rebuild the list
            await ViewModel.BuildNetworkDeviceList(true);
            // Rebind the source to the list
            NetDeviceList.ItemsSource = ViewModel.LocalNetworkDevices;

        }

        /// <summary>
        /// Method that cancels the copying of the remote system .swu file locally
        /// </summary>
        private void UpdateFirmwareStopCopy_Click(object sender, RoutedEventArgs e)
        {
            // UserAbortFileTransfer is only read by CopyFileAsync's loop, so it stops the local
            // copy, not a transfer to the device.
            UserAbortFileTransfer = true;
        }

        #endregion
    }
}
