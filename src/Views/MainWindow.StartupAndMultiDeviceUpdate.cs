/*
 * Drives the main window's startup and a timer-driven firmware update across many devices. On load
 * it starts the update check and restores the window. It then copies stored settings into controls
 * and the view model and lists the local network interfaces. After that it either opens the
 * multi-site layout chooser or runs the regular startup, which sets the version in the title,
 * selects the saved interface and, when one is found, goes on to load the site layout, create the
 * timers, resolve duplicate devices and start discovery. The update timer checks on each tick
 * whether any device in the chosen folder has an update running; if none has, it hands at most one
 * flagged device to the update routine, taking devices never skipped before skipped ones, and
 * clears every flag when nothing is left.
 */
using AutoUpdaterDotNET;
using LibVLCSharp.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Device.Location;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using UniversalDeviceApplication.ViewModels;

namespace UniversalDeviceApplication.Views
{
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Runs once the window has loaded. Because it is an async void handler, a failure in any
        /// awaited step is caught and logged below rather than reaching the dispatcher. The
        /// interface list is built and bound to both interface lists before either branch looks up
        /// the saved interface by its index.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                AutoUpdater.Start("https://updates.example/release/PUBLIC_RELEASE_AutoUpdater.xml");
                await RestoreWindowState();
                // local area network related settings - THIS HAS TO BE UP HERE FIRST!!!!!
                EnableMultiSiteMode.IsChecked = Properties.Settings.Default.myMultiSiteMode;
                AppSettingsUnavailableThreshold.Value = Properties.Settings.Default.myDeviceUnavailableThreshold;
                ViewModel.DeviceUnavailableThreshold = Properties.Settings.Default.myDeviceUnavailableThreshold;
                AllowAppUpdateChecking.IsChecked = Properties.Settings.Default.myAllowAppUpdateChecking;
                AppSettingsInactivityTimeout.Value = Properties.Settings.Default.myInactivityTimeout;
                // Both interface lists share this one collection, so an index returned by
                // FindNetworkDeviceIndex selects the same entry in either list.
                await ViewModel.BuildNetworkDeviceList(false);
                NetDeviceList.ItemsSource = ViewModel.LocalNetworkDevices;
                NetDeviceList2.ItemsSource = ViewModel.LocalNetworkDevices;

                // The cast to bool throws if IsChecked is null; like any throw in this handler, it
                // is caught and logged below.
                if ((bool)EnableMultiSiteMode.IsChecked)
                {
                    // multi-site layout - no app settings; just layout defintions file
                    await ViewModel.LoadMultiSiteLayouts();
                    MultiSiteLayoutsList.ItemsSource = ViewModel.multiSiteLayouts;
                    // In multi-site mode the main grid is disabled, and InitialStartupSequence is
                    // not called from this handler.
                    OuterMostGrid.IsEnabled = false;
                    if (Properties.Settings.Default.myLocalNetworkDevice != null)
                    {
                        int i = -1;
                        // A negative index means the saved interface is not in the current list;
                        // the selection and currentNIC are then left as they were.
                        i = ViewModel.FindNetworkDeviceIndex(Properties.Settings.Default.myLocalNetworkDevice);
                        if (i >= 0)
                        {
                            NetDeviceList2.SelectedIndex = i;
                            ViewModel.currentNIC = ViewModel.GetCurrentNIC(Properties.Settings.Default.myLocalNetworkDevice);
                        }
                    }
                    ManageMultiSiteLayoutsDialog.IsOpen = true;
                    // at this point a layout has been chosen. so do the regular startup using the proper local area network identifier
                    await ViewModel.SaveMultiSiteLayout();
                }

                else
                {
                    // regular install OR new multisite install - all app settings are in control w/ this layout file
                    // start before NetDeviceList check in InitialStartupSequence
                    await InitialStartupSequence();
                }

            }
            catch (Exception errmsg)
            {
                // The exception is logged, not rethrown, so a failure leaves the window in
                // whatever state startup had reached.
                ViewModel.ErrorFile.CaughtErrorMsg(errmsg);
            }
            finally { }
        }


        // GPS Service
        static void GetLongLat()
        {
            // Reads the location once. The handler stores the first reported position in the
            // settings as text and stops the watcher, so later moves are not recorded. The setting
            // is only assigned here, not saved.
            var watcher = new GeoCoordinateWatcher();
            // MovementThreshold is in meters, so a change of 1 meter is enough to raise
            // PositionChanged.
            watcher.MovementThreshold = 1;
            watcher.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(
                (sender, e) =>
                {
                    //Getting the coordinates
                    GeoCoordinate coord = e.Position.Location;
                    Properties.Settings.Default.myGeoLocation = coord.ToString();

                    watcher.Stop();
                });

            // Start returns without waiting for a fix, so startup carries on and the setting is
            // filled in only when a first position arrives.
            watcher.Start();
        }

        /// <summary>
        /// Prepares the window from stored settings and decides whether startup can go on. When a
        /// usable saved interface is found, ContinueStartupSequence runs at the end. Otherwise a
        /// warning is shown, the main grid is disabled, App Settings is opened, and
        /// IsInterruptedStatupSequence records that startup stopped here.
        /// </summary>
        private async System.Threading.Tasks.Task InitialStartupSequence()
        {
            try
            {            
                string versionSuffix = "";
                Version ThisAppVersion = Assembly.GetExecutingAssembly().GetName().Version;

                // revision contains either the whole number for rc release or two digits from 00-99 for beta release
                if (ThisAppVersion.Revision != 0)
                {
                    // Revisions above 100 are release candidates, numbered from the second and
                    // third digits: 102 gives "02", which becomes " rc2", and 1234 gives " rc23".
                    // Revisions 1 to 100 are beta, so 5 gives ".5 BETA", and 0 adds no suffix.
                    if (ThisAppVersion.Revision > 100)
                    {
                        versionSuffix = " rc" + ThisAppVersion.Revision.ToString().Substring(1, 2).TrimStart('0');
                    }
                    else
                    {
                        versionSuffix = "." + ThisAppVersion.Revision.ToString() + " BETA";
                    }
                }
                GetLongLat();
                string public_version_string = ThisAppVersion.Major.ToString() + "." + ThisAppVersion.Minor.ToString() + "." + ThisAppVersion.Build.ToString() + versionSuffix;
                // Appends to the title already set; for example, version 3.1.4 with revision 102
                // adds " (Version: 3.1.4 rc2)".
                this.Title = Title + " (Version: " + public_version_string + ")";

                // The badge shows only for revisions 1 to 100, the same range that takes the beta
                // branch above.
                if (ThisAppVersion.Revision != 0 && ThisAppVersion.Revision < 101)
                {
                    BetaBadge.Visibility = Visibility.Visible;
                }

                // Fills the device list from the selected folder's direct children, leaving out
                // subfolders, and labels the folder with that count: 1 gives "[1 device]" and 3
                // gives "[3 devices]".
                if (ViewModel.SelectedDeviceSiteObj.SiteObjects != null)
                {
                    ObservableCollection<SiteObject> folderDevices = new ObservableCollection<SiteObject>(ViewModel.SelectedDeviceSiteObj.SiteObjects.Where(so => so.IsFolder == false));
                    SelectedSiteObjectList.ItemsSource = null;
                    ViewModel.SelectedSiteObjects = new ObservableCollection<SiteObject>(folderDevices);
                    // The list is bound to a live query over the folder's children, not to the
                    // SelectedSiteObjects copy made just above.
                    SelectedSiteObjectList.ItemsSource = ViewModel.SelectedDeviceSiteObj.SiteObjects.Where(so => so.IsFolder == false);
                    int numDevices = folderDevices.Count;
                    if (numDevices == 1) SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name + " [" + numDevices.ToString() + " device]";
                    else SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name + " [" + numDevices.ToString() + " devices]";
                    // ViewModel.SelectedSiteObjects holds its own copy, so Clear leaves it as it is.
                    // The list keeps showing the query bound above.
                    folderDevices.Clear();
                    folderDevices = null;
                }

                // restore app settings defaults
                // getting device list view settings
                if (Properties.Settings.Default.myDeviceGridColumnSetting < 0) Properties.Settings.Default.myDeviceGridColumnSetting = 0;
                // Negative stored indices are raised to 0 before being assigned, so the combo
                // opens on its first entry. The same clamp-then-assign pattern is used for display
                // name, order and the auto-discovery interval.
                AppSettingsDeviceGridColumns.SelectedIndex = Properties.Settings.Default.myDeviceGridColumnSetting;
                // myDiscoveryGridColumns is copied only for a positive selection; index 0 leaves
                // its stored value unchanged.
                if (AppSettingsDeviceGridColumns.SelectedIndex > 0) Properties.Settings.Default.myDiscoveryGridColumns = AppSettingsDeviceGridColumns.SelectedIndex;

                // device sort options and display settings
                if (Properties.Settings.Default.myDeviceDisplayName < 0) Properties.Settings.Default.myDeviceDisplayName = 0;
                AppSettingsDeviceDisplayName.SelectedIndex = Properties.Settings.Default.myDeviceDisplayName;
                ViewModel.DeviceDisplayName = Properties.Settings.Default.myDeviceDisplayName;
                if (Properties.Settings.Default.myDeviceDisplayOrder < 0) Properties.Settings.Default.myDeviceDisplayOrder = 0;
                AppSettingsDeviceOrder.SelectedIndex = Properties.Settings.Default.myDeviceDisplayOrder;
                ViewModel.DeviceDisplayOrder = Properties.Settings.Default.myDeviceDisplayOrder;

                // get view of site view list
                if (Properties.Settings.Default.mySiteViewType == null) Properties.Settings.Default.mySiteViewType = "0";
                // The view type is kept as a string in the list's Uid, and a null setting becomes
                // "0". The button for the active view is dimmed to 0.25 opacity while the other
                // two stay at 1; any string other than "0", "1" or "2" leaves the opacities as
                // they are.
                SelectedSiteObjectList.Uid = Properties.Settings.Default.mySiteViewType;
                switch (SelectedSiteObjectList.Uid)
                {
                        case "0":
                            btnGridView.Background.Opacity = 0.25D;
                            btnListView.Background.Opacity = 1D;
                            btnDetailView.Background.Opacity = 1D;
                            break;
                        case "1":
                            btnGridView.Background.Opacity = 1D;
                            btnListView.Background.Opacity = 0.25D;
                            btnDetailView.Background.Opacity = 1D;
                            break;
                        case "2":
                            btnGridView.Background.Opacity = 1D;
                            btnListView.Background.Opacity = 1D;
                            btnDetailView.Background.Opacity = 0.25D;
                            break;
                }

                // A saved interface of null, "0" or "" counts as none chosen. All three cases, and
                // a saved name missing from the current list, show the same warning, disable the
                // main grid and open App Settings.
                if (Properties.Settings.Default.myLocalNetworkDevice != null)
                {
                    // NetDeviceList is the myEthernetInterface selection
                    // if myLocalNetworkDevice is not null or empty, the app can make an intelligent guess wich one was intended from settings file
                    // if User is also a standard user, then all settings will be correct
                    if (Properties.Settings.Default.myLocalNetworkDevice != "0" && Properties.Settings.Default.myLocalNetworkDevice != "")
                    {
                        int i = -1;
                        i = ViewModel.FindNetworkDeviceIndex(Properties.Settings.Default.myLocalNetworkDevice);
                        if (i >= 0)
                        {
                            NetDeviceList.SelectedIndex = i;
                            // currentNIC is set from the same saved name that found the list
                            // index, and this is the only path in this method that enables the
                            // main grid.
                            ViewModel.currentNIC = ViewModel.GetCurrentNIC(Properties.Settings.Default.myLocalNetworkDevice);
                            OuterMostGrid.IsEnabled = true;
                        }
                        else
                        {
                            // The message is awaited, so the grid is disabled and App Settings is
                            // opened only after the user dismisses it.
                            await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this, "NETWORK INTERFACE WARNING", "A network interface must be selected from the App Settings dialog box to enable device communication.\n\nPlease select the appropriate network interface to use on the following screen and click the Save button.");
                            OuterMostGrid.IsEnabled = false;
                            AppSettingsDialog.IsOpen = true;
                        }
                    }

                    else
                    {
                        await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this, "NETWORK INTERFACE WARNING", "A network interface must be selected from the App Settings dialog box to enable device communication.\n\nPlease select the appropriate network interface to use on the following screen and click the Save button.");
                        OuterMostGrid.IsEnabled = false;
                        AppSettingsDialog.IsOpen = true;
                    }
                }

                else
                {
                    await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this, "NETWORK INTERFACE WARNING", "A network interface must be selected from the App Settings dialog box to enable device communication.\n\nPlease select the appropriate network interface to use on the following screen and click the Save button.");
                    OuterMostGrid.IsEnabled = false;
                    AppSettingsDialog.IsOpen = true;
                }

                // Whether App Settings is open decides the outcome: while it is open, the rest of
                // startup is not run from this method.
                IsInterruptedStatupSequence = AppSettingsDialog.IsOpen;
                if (!IsInterruptedStatupSequence)
                {
                    await ContinueStartupSequence();

                }

            }
            catch (Exception errmsg)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(errmsg);
            }
            finally { }

        }


        /// <summary>
        /// Completes startup once an interface is in use. It loads and sorts the site layout, binds
        /// the tree, creates the timers, reconciles duplicate devices, runs discovery, validates
        /// the version, registers cross-thread collections and refreshes the layout. SiteLayout
        /// must hold at least one root entry after LoadSiteLayout, because index 0 is used
        /// directly.
        /// </summary>
        private async System.Threading.Tasks.Task ContinueStartupSequence()
        {
            try
            {

                await ViewModel.ErrorFile.CleanErrorLogFolder();
                await ViewModel.LoadSiteLayout();
                await ViewModel.SortSiteObjects(ViewModel.SiteLayout[0], ViewModel.IsTransparentFoldersEnabled);

                if (ViewModel.IsTransparentFoldersEnabled)
                {
                    // With transparent folders on, all six stored column widths are reset to 0
                    // before OverrideColumnWidths is applied to FilteredDeviceList.
                    ViewModel.CDV_maxcolwidth1 = 0;
                    ViewModel.CDV_maxcolwidth2 = 0;
                    ViewModel.CDV_maxcolwidth3 = 0;
                    ViewModel.CDV_maxcolwidth4 = 0;
                    ViewModel.CDV_maxcolwidth5 = 0;
                    ViewModel.CDV_maxcolwidth6 = 0;
                    await ViewModel.OverrideColumnWidths(FilteredDeviceList);
                }
                // The root is expanded before the tree is bound, so the tree first shows the
                // root's children.
                ViewModel.SiteLayout[0].IsExpanded = true;
                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;

                // Falls back to the root folder when no folder has been selected yet.
                if (ViewModel.SelectedDeviceSiteObj == null) ViewModel.SelectedDeviceSiteObj = ViewModel.SiteLayout[0];

                // A container for the first row exists only after the list has generated its
                // items; otherwise the width capture and refresh are skipped. BeginInvoke queues
                // RefreshDeviceList at Normal priority, and awaiting the returned operation waits
                // until it has run.
                if (SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) is ListViewItem currentDevice)
                {
                    CurrentDeviceListItemWidth = currentDevice.ActualWidth;
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(RefreshDeviceList), CurrentDeviceListItemWidth);
                }

                await UpdateWindowElements();
                DebugLevelSetting.SelectedIndex = Properties.Settings.Default.myDebugLevel;

                // Device Discovery timer - how frequently discovery messages are sent via multicast
                RefreshDeviceListTimer = new System.Windows.Threading.DispatcherTimer();
                // All timers here are DispatcherTimers, so their handlers run on the UI thread.
                // This method starts VersionCheckTimer, InactivityTimer and
                // RefreshDeviceListTimer, plus AutoDiscoveryTimer when its index is positive.
                // DeviceDiscoveryTimeout, ConnectionTimer, MultiDeviceUpdateTimer and
                // SendKeyStrokeTimer are created and wired but left stopped.
                RefreshDeviceListTimer.Tick += new EventHandler(RefreshDeviceListTimer_Tick);
                RefreshDeviceListTimer.Interval = new TimeSpan(0, 0, 22); // seconds
                
                DeviceDiscoveryTimeout = new System.Windows.Threading.DispatcherTimer();
                DeviceDiscoveryTimeout.Tick += new EventHandler(DeviceDiscoveryTimeout_Tick);
                DeviceDiscoveryTimeout.Interval = new TimeSpan(0, 0, 5); // seconds

                // this app setting is tied to the settings file for saving; discoveryinterval is determined by this setting
                if (Properties.Settings.Default.myAutoDiscoveryInterval < 0) Properties.Settings.Default.myAutoDiscoveryInterval = 0;
                AppSettingsAutoDiscoverInterval.SelectedIndex = Properties.Settings.Default.myAutoDiscoveryInterval;
                ViewModel.AutoDiscoveryInterval = AppSettingsAutoDiscoverInterval.SelectedIndex;
                AutoDiscoveryTimer = new System.Windows.Threading.DispatcherTimer();
                AutoDiscoveryTimer.Tick += new EventHandler(AutoDiscoveryTimer_Tick);
                // Index 1 maps to 30 s, 2 to 1 min, 3 to 5 min, 4 to 10 min and 5 to 15 min. The
                // DISABLED value leaves the interval unset, and any other index falls back to 30
                // s. Switch cases must be distinct constants, so DISABLED cannot equal 1 to 5.
                switch (AppSettingsAutoDiscoverInterval.SelectedIndex)
                {
                    case 1: // 30 seconds
                        AutoDiscoveryTimer.Interval = new TimeSpan(0, 0, 30);
                        break;
                    case 2: // 1 minute
                        AutoDiscoveryTimer.Interval = new TimeSpan(0, 1, 0);
                        break;
                    case 3: // 5 minutes
                        AutoDiscoveryTimer.Interval = new TimeSpan(0, 5, 0);
                        break;
                    case 4: // 10 minutes
                        AutoDiscoveryTimer.Interval = new TimeSpan(0, 10, 0);
                        break;
                    case 5: // 15 minutes
                        AutoDiscoveryTimer.Interval = new TimeSpan(0, 15, 0);
                        break;
                    case (int)DEVICE_DISCOVERY.DISABLED:
                        break;
                    default: // 30 seconds
                        AutoDiscoveryTimer.Interval = new TimeSpan(0, 0, 30);
                        break;
                }

                // Only a positive index starts the timer, so index 0 never starts it here,
                // whatever interval it was given.
                if (AppSettingsAutoDiscoverInterval.SelectedIndex > 0) AutoDiscoveryTimer.Start();

                // build and parse timezone info embedded in resx file
                await ViewModel.BuildTimeZoneRegions();
                TimezoneRegionCombo.ItemsSource = ViewModel.CustomTimeZoneObj.Region;

                ViewModel.StatusBarMessage = "";

                // Device Connection Monitor triggers possible device Update/Firmware flash upon connection w/ FlagForUpdate = true
                ConnectionTimer = new System.Windows.Threading.DispatcherTimer();
                ConnectionTimer.Tick += new EventHandler(ConnectionTimer_Tick);
                ConnectionTimer.Interval = new TimeSpan(0, 0, 1);

                VersionCheckTimer = new System.Windows.Threading.DispatcherTimer();
                VersionCheckTimer.Tick += new EventHandler(VersionCheckTimer_Tick);
                VersionCheckTimer.Interval = new TimeSpan(0, 0, 3); // seconds
                VersionCheckTimer.Start();  // we don't want to start this until after load of NetDeviceList so that app can infer user intentions

                InactivityTimer = new System.Windows.Threading.DispatcherTimer();
                InactivityTimer.Tick += new EventHandler(InactivityTimer_Tick);
                // The check runs every 15 s against a limit set in minutes, so the pause can begin
                // up to 15 s after the limit has passed.
                InactivityTimer.Interval = new TimeSpan(0, 0, 15); // halt all traffic after threshold of inactivity in SECONDS
                InactivityTimer.Start();

                MultiDeviceUpdateTimer = new System.Windows.Threading.DispatcherTimer();
                MultiDeviceUpdateTimer.Tick += new EventHandler(MultiDeviceUpdateTimer_Tick);
                // Each tick starts at most one device, and only when no device reports an update
                // running.
                MultiDeviceUpdateTimer.Interval = new TimeSpan(0, 0, 5); // seconds

                SendKeyStrokeTimer = new System.Windows.Threading.DispatcherTimer();
                SendKeyStrokeTimer.Tick += new EventHandler(SendKeyStrokeTimer_Tick);
                SendKeyStrokeTimer.Interval = new TimeSpan(0, 0, 0, 0, 50); // milliseconds

                // Each duplicate-tracking list is cleared if it exists or created if it is null,
                // so all four are empty and non-null before ProcessDuplicateDevices. The follow-up
                // steps after it each run only when their list has entries, in the order remove,
                // unwarn, warn.
                if (ViewModel.DevicesToRemove != null) ViewModel.DevicesToRemove.Clear();
                else ViewModel.DevicesToRemove = new System.Collections.Generic.List<int>();

                if (ViewModel.SiteObjectsFound != null) ViewModel.SiteObjectsFound.Clear();
                else ViewModel.SiteObjectsFound = new ObservableCollection<SiteObject>();

                if (ViewModel.DevicesWithWarning != null) ViewModel.DevicesWithWarning.Clear();
                else ViewModel.DevicesWithWarning = new System.Collections.Generic.List<int>();

                if (ViewModel.DevicesToUnwarn != null) ViewModel.DevicesToUnwarn.Clear();
                else ViewModel.DevicesToUnwarn = new System.Collections.Generic.List<int>();


                // set this so actual device count on any folder is available
                await ViewModel.ProcessDuplicateDevices(ViewModel.SiteLayout);

                // if there are duplicate IP addresses identified, remove ALL devices found with that designation
                if (ViewModel.DevicesToRemove.Count > 0) await ViewModel.RemoveDesignatedDevices();              

                // if there were previous warning, make sure those devices will unwarned and removed from list
                if (ViewModel.DevicesToUnwarn.Count > 0) await ViewModel.UnwarnDevicesWithDuplicateIPAddresses();
                
                // if there are duplicate IP addresses still found, make sure to warn/flag the user
                if (ViewModel.DevicesWithWarning.Count > 0) await ViewModel.WarnDevicesWithDuplicateIPAddresses();

                // Discovery runs after duplicates are settled and before the debug handler is
                // attached and the refresh timer started.
                await FindDevices();

                // custom debug info provided by MainWindowViewModel
                ViewModel.NetworkCommObj.OnCustomDebugger += new NetworkComm.CustomDebugger(NetworkCommObj_OnCustomDebugger);

                // Clears the interrupted-startup flag once discovery has run.
                IsInterruptedStatupSequence = false;

                await ViewModel.ValidateCurrentVersion();

                // this method starts RefreshDeviceListTimer_Tick
                RefreshDeviceListTimer.Start();

                // BindingOperations.EnableCollectionSynchronization needed for any dynamically updated String and Observable Collections
                BindingOperations.EnableCollectionSynchronization(ViewModel.ErrorFile.CurrentErrorMessages, _lock);
                // Each registration lets WPF read the bound collection while other threads change
                // it; WPF takes _lock around its own access. Code that changes these collections
                // off the UI thread has to lock the same object.
                BindingOperations.EnableCollectionSynchronization(ViewModel.DiscoveredDevices, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.StatusBarMessage, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.currentConfigData, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.currentStatusData, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.currentSettingsData, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.currentStatusStatus, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.SelectedSiteObjects, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.LocalNetworkDevices, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.SiteLayout, _lock);
                BindingOperations.EnableCollectionSynchronization(ViewModel.multiSiteLayouts, _lock);
                GC.Collect(); // trying to reclaim some memory in case there were multiple local network NICs located in settings file
               // we need to start RefreshSiteLayout to trigger update on initial counts because devices are loaded before refresh is started
                await RefreshSiteLayout();

            }
            catch (Exception errmsg)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(errmsg);
            }
            finally { }
        }

        /// <summary>
        /// Compares the time since LastUserActivity with the configured minutes; for example, 10
        /// minutes gives 600 s. Once the limit is passed, and no multi-device update, login or
        /// connection is in progress, it cancels network traffic, sets IsMulticastStopped and shows
        /// the shield. While the idle state lasts, later ticks repeat the cancel and update the
        /// shown idle time.
        /// </summary>
        private async void InactivityTimer_Tick(object sender, EventArgs e)
        {
            TimeSpan idletime;

            try
            {
                idletime = DateTime.Now.Subtract(LastUserActivity);
                int timeOut = Convert.ToInt32(AppSettingsInactivityTimeout.Value) * 60; // convert minutes to seconds
                if (!IsMultiDeviceFirmwareUpdateActive && !IsLoggingIn && !IsConnected && (idletime.TotalSeconds > timeOut))
                {
                    await ViewModel.CancelNetworkComm();
                    IsMulticastStopped = true;
                    // An idle time of 1 h 2 min 5 s shows as "0 days / 1 hours / 2 minutes / 5
                    // seconds".
                    ProcessingMessage.Text = "" +
                        "/// DISCONNECTED ///\n" +
                        "\n" +
                        "DEVICE COMMUNICATION TEMPORARILY PAUSED DUE TO INACTIVITY.\n" +
                        "\n" +
                        "Once user activity has been detected, communication will resume automatically.\n" +
                        "\n" +
                        "Inactive for " + idletime.Days.ToString() + " days / " + idletime.Hours.ToString() + " hours / " + idletime.Minutes.ToString() + " minutes / " + idletime.Seconds.ToString() + " seconds";
                    DismissProcessingShield.Content = "AUTO-RESUME ENABLED";
                    ProcessingShield.Visibility = Visibility.Visible;
                }
            }
            catch (Exception errmsg)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(errmsg);
            }
            finally { }
        }       

        /// <summary>
        /// Runs every 5 s during a multi-device update and acts on at most one device per tick. It
        /// looks for work only when no device in MultiDeviceUpdateFolder reports an update started.
        /// Flagged devices never skipped go first, then skipped ones, and each branch returns after
        /// one attempt. When neither finds any, the indicators are reset and auto discovery
        /// restarts. Whenever the update is inactive at the end, the timer stops and the controls
        /// are re-enabled.
        /// </summary>
        private async void MultiDeviceUpdateTimer_Tick(object sender, EventArgs e)
        {
            int remaining_devices = 0;
            try
            {
                // Reset on each tick, and set again only when the skipped branch is entered.
                IsSkippingDevicesNow = false;
                bool IsMultiDeviceUpdateStartReported = await IsMultiDeviceUpdateStarted(MultiDeviceUpdateFolder);

                // if the status message indicates its time to check for another device
                if (IsMultiDeviceFirmwareUpdateActive && !IsMultiDeviceUpdateStartReported)
                {
                    // the first if..then tests for devices that are available to update so, if any are found, then update them and skip skipovers till otherwise
                    remaining_devices = await AreThereDevices2UpdateNeverSkipped(MultiDeviceUpdateFolder).ConfigureAwait(continueOnCapturedContext: true);
                    // display count on left panel
                    if (remaining_devices > 0)
                    {
                        await SendDebugMessage("%%%%%%%%%%%%%%   " + Convert.ToString(remaining_devices) + " DEVICE(S) REMAINING THAT NEEDS UPDATING AND NEVER SKIPPED!!!   %%%%%%%%%%%%%%" , 1);
                        // The 10 s wait happens inside the handler. The timer keeps firing every 5
                        // s, so another tick can begin while this one is still awaiting.
                        if (remaining_devices == 1 && DeviceFirmwareUpdateCount > 0) await Task.Delay(10000); // we had at least one w/ an install so let it reboot before checking connection
                        // A true result covers both a started update and a device marked as
                        // skipped for the first time, and DeviceFirmwareUpdateCount rises in
                        // either case.
                        if (await ProcessNextDevice2Update(MultiDeviceUpdateFolder, false).ConfigureAwait(continueOnCapturedContext: true))
                        {
                            await SendDebugMessage("%%%%%%%%%%%%%%   UPDATING A DEVICE THAT WAS NEVER SKIPPED!!!   %%%%%%%%%%%%%%", 1);
                            DeviceFirmwareUpdateCount++;
                        }
                        // Returning here keeps the skipped pass from running until no
                        // never-skipped device remains.
                        return; 
                    }
                    // if no devices to update and all devices been attempting updates that are skipping more than once, do all skippovers
                    remaining_devices = await AreThereDevices2UpdateSkipped(MultiDeviceUpdateFolder).ConfigureAwait(continueOnCapturedContext: true);
                        if (remaining_devices > 0)
                        {
                            IsSkippingDevicesNow = true;
                            if (remaining_devices == 1 && DeviceFirmwareUpdateCount > 0) await Task.Delay(10000); // we had at least one w/ an install so let it reboot before checking connection
                            if (await ProcessNextDevice2Update(MultiDeviceUpdateFolder, true).ConfigureAwait(continueOnCapturedContext: true))
                            {
                                await SendDebugMessage("%%%%%%%%%%%%%%   UPDATING A SKIPPED DEVICE!!!   %%%%%%%%%%%%%%", 1);
                                DeviceFirmwareUpdateCount++;
                            }
                            return; 
                        }
                    
                    // end of list processing, kill timer, and clean up toggle filters
                    IsSkippingDevicesNow = false;
                    if (!IsSkippingDevicesNow)
                    {
                        await SendDebugMessage("%%%%%%%%%%%%%%   NO MORE UPDATES // NO UPDATE IN PROGRESS // NO SKIPPERS   %%%%%%%%%%%%%%", 1);
                        // The reset walks only the folder's direct children, not devices inside
                        // subfolders.
                        foreach (SiteObject so in MultiDeviceUpdateFolder.SiteObjects)
                        {                // clear all indicators
                            so.FlagForUpdate = false;
                            so.IsUpdateStarted = false;
                            so.UpdatePercentage = 0;
                            so.SkipOver = false;
                            so.UpdateStatusMessage = "";
                        }
                        IsMultiDeviceFirmwareUpdateActive = false;
                        ViewModel.ActiveDeviceUpdating = null;
                        // start auto discovery timer again, unless auto discovery is disabled
                        AutoDiscoveryTimer.Stop();
                        if (AppSettingsAutoDiscoverInterval.SelectedIndex > 0) AutoDiscoveryTimer.Start();
                        // one final update is needed here to get that last column width change...
                        await RefreshSiteLayout();

                    }
                }

                // if no update in progress, end MultiDeviceUpdateTimer
                if (!IsMultiDeviceFirmwareUpdateActive)
                {
                    // Also reached on ticks where no update was active: the timer stops, the
                    // update and navigation controls are re-enabled and the abort-all button is
                    // hidden.
                    MultiDeviceUpdateTimer.Stop();
                    btnMultiDeviceFirwareUpdate.IsEnabled = true;
                    btnToggleCascadingDevices.IsEnabled = btnMultiDeviceFirwareUpdate.IsEnabled;
                    SiteLayoutNavigationArea.IsEnabled = true;
                    FileTransferAbortAllButton.Visibility = Visibility.Collapsed;
                }
             }
            catch (Exception errmsg)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(errmsg);
            }
            finally { }
        }

        /// <summary>
        /// Scans TopFolder's children in order, handles the first device that needs action and
        /// returns true. It returns false when nothing was done or an exception was logged. In the
        /// first pass, a flagged, unskipped device in READY or UPDATEERR is started, and any other
        /// flagged, unskipped device is marked SkipOver. In the skipper pass, a flagged, skipped
        /// device in READY is started. Subfolders are searched with the same pass only when
        /// transparent folders are enabled.
        /// </summary>
        private async System.Threading.Tasks.Task<Boolean> ProcessNextDevice2Update (SiteObject TopFolder, Boolean IsTimeForSkippers)
        {
            Boolean result = false;

            try
            {
                // A null or empty folder returns false.
                if (TopFolder.SiteObjects != null && TopFolder.SiteObjects.Count > 0)
                {

                    if (!IsTimeForSkippers)
                    {
                        foreach (SiteObject so in TopFolder.SiteObjects)
                        {
                            // we only process devices; folders are excluded
                            if (!so.IsFolder)
                            {
                                // Check if FlagForUpdate was set... 
                                if (so.FlagForUpdate && (so.Status == (int)MultiDeviceUpdateAgent.UPDATE_STATUS.READY || so.Status == (int)MultiDeviceUpdateAgent.UPDATE_STATUS.UPDATEERR))
                                {
                                    if (!so.SkipOver) // so is NOT a skipover
                                    {
                                        ViewModel.ActiveDeviceUpdating = null;
                                        ViewModel.ActiveDeviceUpdating = new SiteObject();
                                        // ActiveDeviceUpdating ends up referring to this device;
                                        // the new SiteObject created just above is replaced at
                                        // once.
                                        ViewModel.ActiveDeviceUpdating = so;
                                        so.IsUpdateStarted = true;
                                        so.UpdateStartTime = System.DateTime.Now;
                                        so.UpdateStatusMessage = "Initializing device firmware update...";
                                        ViewModel.StatusBarMessage = "Preparing " + so.Name + " to receive " + ViewModel.FirmwareFilePath + "...";
                                        IsFirmwareUpdateStarted = true;
                                        await SendDebugMessage(ViewModel.StatusBarMessage + " [NOT A SKIPPER!]", 1);
                                        // at this point, flag is toggled off so the timer doesn't restart it until the process was complete...
                                        so.FlagForUpdate = false;
                                        so.SkipOver = false;
                                        // The update is awaited here, so neither this method nor
                                        // the tick that awaits it returns until
                                        // AutomatedDeviceUpdate completes.
                                        await AutomatedDeviceUpdate(so);
                                        return true;
                                    }
                                }
                                // skip over to so device was busy updating anotther device, not available, etc
                                if (so.FlagForUpdate && !so.SkipOver) {
                                    // A flagged device that could not be started is marked
                                    // SkipOver with the current time and counts as this call's
                                    // action, which makes it a candidate for the skipper pass.
                                    so.IsUpdateStarted = false;
                                    so.SkipOver = true;
                                    so.UpdateStartTime = System.DateTime.Now;
                                    ViewModel.StatusBarMessage = ">>> Skipping over the device " + so.Name + " until it is available to connect and update...";
                                    await SendDebugMessage(ViewModel.StatusBarMessage + " >> FIRST TIME SKIPPED!!", 1);
                                    return true;

                                }
                            }

                            else
                            {
                                // assuming the system is to report parent folders, recursively call update if the device list object is actually a subfolder
                                if (ViewModel.IsTransparentFoldersEnabled)
                                {
                                    if (await ProcessNextDevice2Update(so, false))
                                    {
                                        return true;
                                    }
                                }
                            }

                        } // end of foreach
                    }

                    else
                    {
                        foreach (SiteObject so in TopFolder.SiteObjects)
                        {
                            // we only process devices; folders are excluded
                            if (!so.IsFolder)
                            {
                                // Check if FlagForUpdate was set... 
                                if (so.FlagForUpdate && so.Status == (int)MultiDeviceUpdateAgent.UPDATE_STATUS.READY && so.SkipOver)
                                {
                                    ViewModel.ActiveDeviceUpdating = null;
                                    ViewModel.ActiveDeviceUpdating = new SiteObject();
                                    ViewModel.ActiveDeviceUpdating = so;
                                    so.IsUpdateStarted = true;
                                    so.SkipOver = false;
                                    so.UpdateStartTime = System.DateTime.Now;
                                    so.UpdateStatusMessage = "Initializing device firmware update...";
                                    ViewModel.StatusBarMessage = "Preparing " + so.Name + " to receive " + ViewModel.FirmwareFilePath + "...";
                                    IsFirmwareUpdateStarted = true;
                                    await SendDebugMessage(ViewModel.StatusBarMessage + " [WE GOT A SKIPPER!]", 1);
                                    await AutomatedDeviceUpdate(so);
                                    return true;
                                }

                                if (so.FlagForUpdate && so.Status > (int)MultiDeviceUpdateAgent.UPDATE_STATUS.READY && so.SkipOver)
                                {
                                    // Each skipper pass that finds the device still unavailable
                                    // adds one attempt; at a count of 99 this gives 100 and the
                                    // message "100 attempts out of 100". On the next pass, with
                                    // the count at 100, it gives up: the flag, skip mark and count
                                    // are cleared, so neither pass picks the device up again while
                                    // it stays unflagged. These branches do not return, so the
                                    // scan moves on to later devices.
                                    if (so.SkipOverCount < 100)
                                    {
                                        so.SkipOverCount++;
                                        ViewModel.StatusBarMessage = "Unable to connect to " + so.Name + " after " + so.SkipOverCount.ToString() + " attempts out of 100...";
                                        await SendDebugMessage(ViewModel.StatusBarMessage, 1);
                                    }
                                    else {
                                        ViewModel.StatusBarMessage = "No longer attempting to update " + so.Name + " after 100 attempts since " + so.UpdateStartTime.ToLocalTime().ToString();
                                        await SendDebugMessage(ViewModel.StatusBarMessage + " [GAVE UP ON THIS ONE!]", 1);
                                        so.FlagForUpdate = false;
                                        so.SkipOver = false;
                                        so.SkipOverCount = 0;

                                    }

                                }
                            }

                            else
                            {
                                // assuming the system is to report parent folders, recursively call update if the device list object is actually a subfolder
                                if (ViewModel.IsTransparentFoldersEnabled)
                                {
                                    // The recursion keeps the skipper pass in subfolders too.
                                    if (await ProcessNextDevice2Update(so, true))
                                    {
                                        return true;
                                    }
                                }
                            }

                        } // end of foreach
                    }

                }
            }
            catch (Exception errmsg)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(errmsg);
            }
            finally { }
            return result;
        }

        /// <summary>
        /// Searches depth-first for any device with IsUpdateStarted under TopFolder and stops at
        /// the first match. Subfolders are searched only when transparent folders are enabled, so
        /// otherwise a running update inside a subfolder is not seen. An exception, such as from a
        /// null SiteObjects list, is logged and false is returned. Apart from awaiting its own
        /// recursive calls, the method does all its work synchronously.
        /// </summary>
        public async Task<Boolean> IsMultiDeviceUpdateStarted(SiteObject TopFolder)     
        {            
            Boolean result = false;
            try
            {
                foreach (SiteObject so in TopFolder.SiteObjects)
                {
                    // if we encounter child devices reporting for duty, call this method recursively until we've  found at least one that has started
                    if (!so.IsFolder)
                    {           
                        if (so.IsUpdateStarted)
                        {
                            result = true;
                            break;
                        }
                    }

                    else
                    {
                        if (ViewModel.IsTransparentFoldersEnabled)
                        {
                            if (await IsMultiDeviceUpdateStarted(so))
                            {
                                result = true;
                                break;
                            }
                        }
                    }

                } // end of foreach

            }
            catch (Exception errmsg)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(errmsg);
            }
            finally { }
            return result;
        }

    }
}
