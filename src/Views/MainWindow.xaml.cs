/*
 * Connects the view model's events to the main window and turns them into UI changes. The
 * constructor subscribes every handler and fills the firmware target list. A window-message hook
 * takes command lines forwarded from another launch and stores the requested IP address. Each
 * discovery reply is passed to the dispatcher and merged into the site tree: known devices are
 * updated, unknown ones are added, and an outdated NFC template can start an automated
 * login/logout. Communication failures and critical errors stop multicast discovery and show the
 * processing shield. On closing, the window saves its settings and cleans up files.
 */
using LibVLCSharp.Shared;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListView = System.Windows.Controls.ListView;
using Microsoft.WindowsAPICodePack.Dialogs;
using AutoUpdaterDotNET;
using UniversalDeviceApplication.Properties;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using static System.Net.Mime.MediaTypeNames;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Controls;

namespace UniversalDeviceApplication.Views
{
    public partial class MainWindow : MetroWindow
    {
        private readonly object _lock = new();

        private bool IsPathFoundForAutoUpdate = true;
        private DateTime AppStartupDate = DateTime.Now;
        private DateTime LastUserActivity = DateTime.Now;
        private SiteObject MultiDeviceUpdateFolder = new();
        private string Sp2UpdateFolderMulti = "";
        private string Sp2UpdateFolderSingle = "";

        /// <summary>
        /// Entries shown in the FirmwareTargetDevice selector; it is filled once in the constructor
        /// and set as that control's ItemsSource.
        /// </summary>
        private List<MultiFirmwareUpdateOptions> MultiFirmwareUpdateList = new ();

        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
            this.SizeChanged += MainWindow_SizeChanged;
            // The hook needs a native window handle, which exists only once SourceInitialized
            // fires, so it is attached there and not directly in the constructor.
            this.SourceInitialized += (sender, e) => System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle).AddHook(HandleMessages);
            ViewModel.OnCustomDebugger += ViewModel_OnCustomDebugger;
            ViewModel.ErrorFile.OnCustomDebugger += ErrorFile_OnCustomDebugger;
            ViewModel.OnLoginResults += ViewModel_OnLoginResults;
            ViewModel.OnUpdatedStatus += ViewModel_OnUpdatedStatus;
            ViewModel.OnUpdatedConfig += ViewModel_OnUpdatedConfig;
            ViewModel.OnUpdateProgress += ViewModel_OnUpdateProgress;
            ViewModel.OnUpdatedMessage += ViewModel_OnUpdatedMessage;
            ViewModel.OnSiteLayoutChanged += ViewModel_OnSiteLayoutChanged;
            ViewModel.OnReceiveDiscoveryReply += ViewModel_OnReceiveDiscoveryReply;
            ViewModel.OnDisplayMessageBox += ViewModel_OnDisplayMessageBox;
            // Starts disconnected, so the first config or status events do not treat a device as
            // already logged in.
            ViewModel.IsDeviceConnected = false;
            ViewModel.OnUDPConnectionStatusChange += ViewModel_OnUDPConnectionStatusChange;
            ViewModel.OnNfcCardStatusChange += ViewModel_OnNfcCardStatusChange;
            ViewModel.ErrorFile.OnCriticalErrorTrigger += ErrorFile_OnCriticalErrorTrigger;

            #region Utilties - SP2 Firmware Updating

            try
            {
                // Each entry pairs a resource-path icon with a description; the order set here is
                // the order the firmware target selector shows.
                MultiFirmwareUpdateList.Add(new MultiFirmwareUpdateOptions() { DeviceIcon = @"/SydaVex Universal Device Application;component/GSC1x00-Device.png", DeviceDescription = "HUBBCOM IP Device" });
                MultiFirmwareUpdateList.Add(new MultiFirmwareUpdateOptions() { DeviceIcon = @"/SydaVex Universal Device Application;component/SP2PPI-Device.png", DeviceDescription = "SP2 Page/Party Interface - Bridge" });
                MultiFirmwareUpdateList.Add(new MultiFirmwareUpdateOptions() { DeviceIcon = @"/SydaVex Universal Device Application;component/VoIPDistAmp-Device.png", DeviceDescription = "D600IP Amplifier" });
                MultiFirmwareUpdateList.Add(new MultiFirmwareUpdateOptions() { DeviceIcon = @"/SydaVex Universal Device Application;component/Media-Server-Device.png", DeviceDescription = "HUBBCOM Media Server" });
                MultiFirmwareUpdateList.Add(new MultiFirmwareUpdateOptions() { DeviceIcon = @"/SydaVex Universal Device Application;component/IPSpeaker-Device.png", DeviceDescription = "IP Ceiling Speaker" });
                MultiFirmwareUpdateList.Add(new MultiFirmwareUpdateOptions() { DeviceIcon = @"/SydaVex Universal Device Application;component/SP2-Device.png", DeviceDescription = "SP2 Station (inc. FIBER)" });
                MultiFirmwareUpdateList.Add(new MultiFirmwareUpdateOptions() { DeviceIcon = @"/SydaVex Universal Device Application;component/SVS-Device.png", DeviceDescription = "Serverless VoIP Speaker" });
                FirmwareTargetDevice.ItemsSource = MultiFirmwareUpdateList;
                // Index 0 selects the first entry added above, so a target is always chosen at
                // startup.
                FirmwareTargetDevice.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Any failure while building the list is logged, and construction continues with
                // whatever entries were added.
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }

            #endregion
        }

        #region [ BrareVel Central ]

#pragma warning disable IDE0060 // Remove unused parameter
        /// <summary>
        /// Passes error-file debug output to SendDebugMessage; when the caller gives no level,
        /// level 1 is used.
        /// </summary>
        private async void ErrorFile_OnCustomDebugger(string DebugMessage, int DebugLevel = 1)
        {
            await SendDebugMessage(DebugMessage, DebugLevel);
        }

        /// <summary>
        /// Same forwarding as the other debugger handlers, for messages from the network
        /// communication object.
        /// </summary>
        private async void NetworkCommObj_OnCustomDebugger(string DebugMessage, int DebugLevel = 1)
        {
            await SendDebugMessage(DebugMessage, DebugLevel);
        }

        private async void ViewModel_OnCustomDebugger(string DebugMessage, int DebugLevel = 1)
        {
            await SendDebugMessage(DebugMessage, DebugLevel);
        }

        internal static void HandleParameter(string[] args)
        {
            if (args.Length == 0)
            {
                MainWindow.IpAddressConnectionRequest = "0.0.0.0";
            }
            else
            {
                MainWindow.IpAddressConnectionRequest = args[0];
            }
        }

        /// <summary>
        /// Window procedure hook. A message counts as handled only when UnsafeNative.GetMessage
        /// returns a non-null string for it, and the hook returns zero in every case.
        /// </summary>
        private static nint HandleMessages(nint handle, int message, nint wParameter, nint lParameter, ref bool handled)
        {
            string parameter = UnsafeNative.GetMessage(message, lParameter);
            if (parameter != null)
            {
                // With no main window there is nothing to restore or focus, so the message is left
                // unhandled.
                if (System.Windows.Application.Current.MainWindow == null)
                {
                    return IntPtr.Zero;
                }

                if (System.Windows.Application.Current.MainWindow.WindowState == WindowState.Minimized)
                {
                    System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;
                }

                UnsafeNative.SetForegroundWindow((new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow)).Handle);

                HandleParameter(parameter.Split(' '));

                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// On a lost connection it stops communications and shows a shield whose button is
        /// disabled. After a fixed 10-second pause it runs discovery again, then hides the shield
        /// and turns multicast back on. When the status reports connected, it only logs the status
        /// and sends it at debug level 2.
        /// </summary>
        private async void ViewModel_OnUDPConnectionStatusChange(bool IsConnected, string StatusMessage)
        {
            if (!IsConnected)
            {
                await ViewModel.CancelNetworkComm();
                IsMulticastStopped = true;
                ProcessingMessage.Text = StatusMessage + "\n\nA critical error has affected device discovery and communications.\n\nAttempting to restart the communication layer...";
                ViewModel.StatusBarMessage = StatusMessage + "\n\nA critical error has affected device discovery and communications.\n\nAttempting to restart the communication layer...";
                DismissProcessingShield.Content = "RESUMING...";
                DismissProcessingShield.IsEnabled = false;
                MoreInfoProcessingShield.Visibility = Visibility.Collapsed;
                ProcessingShield.Visibility = Visibility.Visible;
                // The shield stays up for the whole 10-second wait and the rediscovery, so the
                // user cannot act while the layer restarts.
                await Task.Delay(10000);
                await FindDevices();
                ProcessingShield.Visibility = Visibility.Collapsed;
                DismissProcessingShield.IsEnabled = true;
                IsMulticastStopped = false;
                ViewModel.ErrorFile.ForcedErrorMsg(StatusMessage + ": A critical error has affected device discovery and communications. Attempted to restart the communication layer.");
            }
            else
            {
                ViewModel.ErrorFile.ForcedErrorMsg(StatusMessage + ": A critical error has affected device discovery and communications. Attempted to restart the communication layer.");
                await SendDebugMessage(StatusMessage, 2);
            }
        }

        /// <summary>
        /// Stores the exception for the shield's More Info button, stops communications and marks
        /// multicast as stopped. It then leaves the shield up with a RESUME button, so discovery
        /// stays suspended until the user acts.
        /// </summary>
        private async void ErrorFile_OnCriticalErrorTrigger(Exception errorException, string CustomTitle)
        {
            CurrentCriticalError = errorException;
            await ViewModel.CancelNetworkComm();
            IsMulticastStopped = true;
            await SendDebugMessage(CustomTitle + ": A critical error has automatically suspended device discovery and communications. You may attempt to resume the communications again.", 1);
            ProcessingMessage.Text = CustomTitle + "\n\nA critical error has automatically suspended device discovery and communications.\n\nYou may attempt to resume the communications again.";
            DismissProcessingShield.Content = "RESUME";
            MoreInfoProcessingShield.Visibility = Visibility.Visible;
            ProcessingShield.Visibility = Visibility.Visible;
            // The message box is queued on the dispatcher and not shown directly, so the shield
            // updates above take effect first.
            await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(ShowMessageBox), CustomTitle + "\n" + errorException.Message + "\n\nSomething is not quite right and there may be an underlying issue if you are continually seeing this message.\nPlease contact our Service Department for assistance, if needed.", "CRITICAL ERROR DETECTED!", -1);
        }

        /// <summary>
        /// Sorts the layout from its root item, saves it and rebinds the tree view. The status bar
        /// is cleared on success and on failure.
        /// </summary>
        private async void ViewModel_OnSiteLayoutChanged()
        {
            try
            {
                ViewModel.StatusBarMessage = "Please wait while the Site Layout is being saved...";
                await ViewModel.SortSiteObjects(ViewModel.SiteLayout[0], ViewModel.IsTransparentFoldersEnabled);

                if (ViewModel.IsTransparentFoldersEnabled)
                {
                    // With transparent folders, all six column maxima are reset to 0 before
                    // OverrideColumnWidths recomputes them from FilteredDeviceList, so widths from
                    // an earlier layout cannot remain.
                    ViewModel.CDV_maxcolwidth1 = 0;
                    ViewModel.CDV_maxcolwidth2 = 0;
                    ViewModel.CDV_maxcolwidth3 = 0;
                    ViewModel.CDV_maxcolwidth4 = 0;
                    ViewModel.CDV_maxcolwidth5 = 0;
                    ViewModel.CDV_maxcolwidth6 = 0;
                    await ViewModel.OverrideColumnWidths(FilteredDeviceList);
                }

                await ViewModel.SaveSiteLayout();
                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                ViewModel.StatusBarMessage = "";
            }
            catch (Exception ex)
            {
                ViewModel.StatusBarMessage = "";
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// A non-null config is passed to RefreshConfig on the dispatcher. A null config means a
        /// lost connection, but is reported only if a session was active; otherwise nothing
        /// happens.
        /// </summary>
        private async void ViewModel_OnUpdatedConfig(ConfigData? configData)
        {
            if (configData != null)
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshConfigDelegate(RefreshConfig), configData);
            }
            else
            {
                if (IsConnected)
                {
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(ShowMessageBox), "The connection to " + ViewModel.SelectedDeviceSiteObj!.Name + " was lost unexpectedly.", "WARNING", -1);
                }
            }
        }

        #region [ UI Interaction Methods ]

        /// <summary>
        /// Each setting is written only when its control holds a usable value: a non-null check
        /// state, a selected index of 0 or more, or a non-empty Uid. Any exception jumps to the
        /// catch, which skips the remaining steps, including Settings.Default.Save.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (AutoDiscoveryTimer != null)
                {
                    AutoDiscoveryTimer.Stop();
                }

                if (VersionCheckTimer != null)
                {
                    VersionCheckTimer.Stop();
                }

                Settings.Default.myDeviceUnavailableThreshold = AppSettingsUnavailableThreshold.Value;
                if (EnableMultiSiteMode.IsChecked != null)
                {
                    Settings.Default.myMultiSiteMode = (bool)EnableMultiSiteMode.IsChecked;
                }
                if (AppSettingsDeviceGridColumns.SelectedIndex >= 0)
                {
                    Settings.Default.myDeviceGridColumnSetting = AppSettingsDeviceGridColumns.SelectedIndex;
                }
                if (AppSettingsDeviceDisplayName.SelectedIndex >= 0)
                {
                    Settings.Default.myDeviceDisplayName = AppSettingsDeviceDisplayName.SelectedIndex;
                }
                if (AppSettingsDeviceOrder.SelectedIndex >= 0)
                {
                    Settings.Default.myDeviceDisplayOrder = AppSettingsDeviceOrder.SelectedIndex;
                }
                if (AppSettingsAutoDiscoverInterval.SelectedIndex >= 0)
                {
                    Settings.Default.myAutoDiscoveryInterval = AppSettingsAutoDiscoverInterval.SelectedIndex;
                }
                if (AppSettingsDeviceGridColumns.SelectedIndex >= 0)
                {
                    Settings.Default.myDiscoveryGridColumns = AppSettingsDeviceGridColumns.SelectedIndex;
                }
                if (SelectedSiteObjectList.Uid != "")
                {
                    Settings.Default.mySiteViewType = SelectedSiteObjectList.Uid;
                }

                SaveWindowState();

                if (IsConnected)
                {
                    // Logs out of the connected device before the window closes.
                    ViewModel.DeviceLogout();
                }

                DeleteFirmwareUpdateFiles();

                ViewModel.ErrorFile.CleanErrorLogFolder();
                Settings.Default.myAllowAppUpdateChecking = AllowAppUpdateChecking.IsChecked.Value;
                Settings.Default.myInactivityTimeout = AppSettingsInactivityTimeout.Value;
                Settings.Default.myDebugLevel = DebugLevelSetting.SelectedIndex;
                Settings.Default.Save();
                // Blocks the closing handler for two seconds before the window goes away.
                Task.Delay(2000).Wait();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        #endregion

        private void ViewModel_OnDisplayMessageBox(string MsgContent, string MsgTitle)
        {
            ShowMessageBox(MsgContent, MsgTitle, -1);
        }

        /// <summary>
        /// After the reply is queued for UpdateSiteTree, the device list refresh timer is turned
        /// on. Because UpdateSiteTree is async void, the awaited dispatcher operation can finish at
        /// its first await, before the tree update is complete.
        /// </summary>
        private async void ViewModel_OnReceiveDiscoveryReply(DiscoveryReplyData discoveryReplyData)
        {
            try
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateSiteTreeDelegate(UpdateSiteTree), discoveryReplyData);
                RefreshDeviceListTimer.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        #region [ Discovery / Device Objects ]

        /// <summary>
        /// Merges one discovery reply into the site layout. IsUpdatingSiteTree blocks re-entry: a
        /// reply that arrives while an earlier one is still being handled is dropped, not queued.
        /// </summary>
        private async void UpdateSiteTree(DiscoveryReplyData discoveryReplyData)
        {
            if (!IsUpdatingSiteTree)
            {
                IsUpdatingSiteTree = true;

                try
                {
                    bool IsNewDevice = false;

                    if (ViewModel.SiteObjectsFound != null)
                    {
                        // The results collection is emptied first, so the count checked below
                        // reflects only matches for this reply's MAC, hostname and IP address.
                        ViewModel.SiteObjectsFound.Clear();
                    }
                    else
                    {
                        ViewModel.SiteObjectsFound = new ObservableCollection<SiteObject>();
                    }

                    await ViewModel.FindSiteObject(-1, ViewModel.SiteLayout, discoveryReplyData.MAC!, discoveryReplyData.Hostname!, discoveryReplyData.IPaddress!, false);
                    if (ViewModel.SiteObjectsFound != null)
                    {
                        if (ViewModel.SiteObjectsFound.Count > 0)
                        {
                            // Only the first match is updated, even if the search found more than
                            // one site object.
                            await ViewModel.UpdateDiscoveredSiteObject(ViewModel.SiteObjectsFound[0].SiteObjectID, ViewModel.SiteLayout, discoveryReplyData, null);

                            if (!IsNfcTemplateLoaded)
                            {
                                await ViewModel.BuildNfcAccessControlTemplate();

                                // If the local NFC Template is outdated, automatically handle it for the user
                                bool NfcTemplateOutdated = false;

                                // Versions are compared as integers. For example, local "3"
                                // against reported "5" marks the template outdated. A non-numeric
                                // value throws here and is caught by the outer handler. An empty
                                // local version counts as outdated whenever the device reports any
                                // version. With no NFC config entries there is no check.
                                if (ViewModel.NfcConfigData.Count > 0)
                                {
                                    if (ViewModel.NfcConfigData[0].Version != "")
                                    {
                                        if (discoveryReplyData.FeatureAccessVersion != null && discoveryReplyData.FeatureAccessVersion != "")
                                        {
                                            if (Convert.ToInt32(ViewModel.NfcConfigData[0].Version) < Convert.ToInt32(discoveryReplyData.FeatureAccessVersion))
                                            {
                                                NfcTemplateOutdated = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (discoveryReplyData.FeatureAccessVersion != null && discoveryReplyData.FeatureAccessVersion != "")
                                        {
                                            NfcTemplateOutdated = true;
                                        }
                                    }

                                    if (NfcTemplateOutdated)
                                    {
                                        if (ViewModel.SiteObjectsFound != null)
                                        {
                                            // Only do this if this device is idle and if we are not doing the simple login/logout at this moment!
                                            if ((ViewModel.SiteObjectsFound[0].Status == 0 || ViewModel.SiteObjectsFound[0].Status == 99) && !IsSimpleLoginLogoutActive)
                                            {
                                                ViewModel.StatusBarMessage = "Preparing to update the local NFC Feature Access template file...";
                                                IsSimpleLoginLogoutActive = true;
                                                ViewModel.ActiveDeviceUpdating = null;
                                                // Re-Initalize or we would over-write the data from the discovery reply data
                                                ViewModel.ActiveDeviceUpdating = new();
                                                ViewModel.ActiveDeviceUpdating = ViewModel.SiteObjectsFound[0];
                                                // Runs only when the matched device's status is 0 or
                                                // 99 and no automated login/logout is under way;
                                                // IsSimpleLoginLogoutActive is set first so later
                                                // replies do not start a second one.
                                                await AutomatedDeviceLoginLogout(ViewModel.SiteObjectsFound[0]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            IsNewDevice = true;
                        }
                    }
                    else
                    {
                        IsNewDevice = true;
                    }

                    if (IsNewDevice)
                    {
                        // A device with no match is built from the reply's fields with an empty
                        // child collection and added through AddSiteObject with a start index of
                        // -1.
                        SiteObject newSiteObj = new SiteObject
                        {
                            DeviceNameLine1 = discoveryReplyData.DeviceNameLine1,
                            DeviceNameLine2 = discoveryReplyData.DeviceNameLine2,
                            DeviceType = discoveryReplyData.DeviceType,
                            Hostname = discoveryReplyData.Hostname,
                            IPaddress = discoveryReplyData.IPaddress,
                            MAC = discoveryReplyData.MAC,
                            Model = discoveryReplyData.Model,
                            Name = discoveryReplyData.Name,
                            Port = discoveryReplyData.Port,
                            Status = discoveryReplyData.Status,
                            FirmwareVersion = discoveryReplyData.FirmwareVersion,
                            SP2Master = discoveryReplyData.SP2Master,
                            UpdateTime = discoveryReplyData.UpdateTime,
                            SiteObjects = new ObservableCollection<SiteObject>()
                        };
                        await ViewModel.AddSiteObject(-1, ViewModel.SiteLayout, newSiteObj);
                        // Restarting the timer makes the next automatic discovery count from now.
                        // Interval index 0 leaves the timer stopped.
                        AutoDiscoveryTimer.Stop();
                        if (AppSettingsAutoDiscoverInterval.SelectedIndex > 0) AutoDiscoveryTimer.Start();
                        await RefreshSiteLayout();
                    }

                    if (ViewModel.SelectedDeviceSiteObj == null)
                    {
                        // With no selection, the first item in SiteLayout becomes the selected
                        // folder, so the header below always has a folder to describe.
                        ViewModel.SelectedDeviceSiteObj = ViewModel.SiteLayout[0];
                    }

                    if (ViewModel.SelectedDeviceSiteObj.SiteObjects != null)
                    {
                        // Only non-folder children are listed as devices; subfolders are excluded.
                        ObservableCollection<SiteObject> FoundDevices = new ObservableCollection<SiteObject>(ViewModel.SelectedDeviceSiteObj.SiteObjects.Where(so => so.IsFolder == false));
                        ViewModel.SelectedSiteObjects = FoundDevices;
                        int DeviceCount = -1;

                        if (ViewModel.IsTransparentFoldersEnabled)
                        {
                            // With transparent folders the count comes from FilteredDeviceList,
                            // not from the folder's direct children, so the header can include
                            // devices in nested folders.
                            DeviceCount = FilteredDeviceList.Count;
                        }
                        else
                        {
                            DeviceCount = FoundDevices.Count;
                        }

                        // Chooses singular or plural. For example, folder "Lobby" with one device
                        // shows "Lobby [1 device]", and with three shows "Lobby [3 devices]".
                        if (DeviceCount == 1)
                        {
                            SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name + " [" + DeviceCount.ToString() + " device]";
                        }
                        else
                        {
                            SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name + " [" + DeviceCount.ToString() + " devices]";
                        }
                        FoundDevices.Clear();
                        FoundDevices = null;
                    }

                    // A local config date later than DateTime.MinValue means a local configuration
                    // is recorded for the selected object, so its info panel is shown.
                    if (ViewModel.SelectedDeviceSiteObj.LocalConfigDate > DateTime.MinValue)
                    {
                        LocalConfigInfo.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LocalConfigInfo.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception ex)
                {
                    ViewModel.ErrorFile.CaughtErrorMsg(ex);
                }
                // Cleared after the try/catch, so an exception during the merge cannot block later
                // replies for good.
                IsUpdatingSiteTree = false;
            }
        }
        #endregion

        #region [ View Control Events ]

        /// <summary>
        /// Sets DiscoveryGridColumns. Index 0 in the column setting means the count is derived from
        /// the space left by the tree column. Index n means exactly n columns.
        /// </summary>
        private async void RefreshDeviceList(double DeviceListItemWidth)
        {
            try
            {
                // Used when auto mode is chosen but the item width is 0 or less, which would
                // otherwise divide by zero.
                int DeviceListCols = 4;

                if (AppSettingsDeviceGridColumns.SelectedIndex <= 0)
                {
                    if (DeviceListItemWidth > 0)
                    {
                        // For example, grid width 1300, tree column 300 and item width 250 give
                        // (1300 - 300) / 250 = 4 columns. Math.Round rounds halves to even, so 2.5
                        // becomes 2.
                        DeviceListCols = Convert.ToInt32(Math.Round((SiteLayoutGrid.ActualWidth - SiteLayoutGrid.ColumnDefinitions[0].ActualWidth) / DeviceListItemWidth, 0));
                    }
                }
                else
                {
                    DeviceListCols = AppSettingsDeviceGridColumns.SelectedIndex;
                }

                DiscoveryGridColumns = DeviceListCols;

                await Task.Yield();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        #endregion

        /// <summary>
        /// Passes the message's title, text, detail and type to ShowDeviceMessage on the
        /// dispatcher; any failure in queuing it is logged.
        /// </summary>
        private async void ViewModel_OnUpdatedMessage(MessageData messageData)
        {
            try
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowDeviceMessageDelegate(ShowDeviceMessage), messageData.Title, messageData.Message, messageData.Detail, messageData.Type);
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

    }

        #endregion
}
