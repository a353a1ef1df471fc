/*
 * Refreshes the main window after device configuration data arrives, and reacts to messages a
 * connected device sends. RefreshConfig stamps each section with its parent's title through
 * BuildConfigItemParent, rebinds the section tree and tries to reselect the section the user had
 * open through SelectConfigItem. It then runs whichever follow-up the shared mode flags ask for:
 * logout after a resync or reboot, starting a multi-device firmware update, refreshing the NFC
 * feature access template, or a quick login and logout. ShowDeviceMessage shows a message as a
 * banner, a dialog or a disconnect, then acts on file-transfer start and cancel titles. Both are
 * async void, so each catches and logs its own exceptions.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Media;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;

namespace UniversalDeviceApplication.Views
{
    public partial class MainWindow : MetroWindow
    {
        #region Async Task Methods

        /// <summary>
        /// Entry point after a configuration download: takes the device's root ConfigData, rebuilds
        /// the tree, then runs follow-up steps in a fixed order (logout for resync or reboot,
        /// firmware update, NFC template check, simple logout). Mode flags set elsewhere on the
        /// window decide which steps run, and several of them are cleared here once their step
        /// finishes.
        /// </summary>
        private async void RefreshConfig(ConfigData configData)
        {
            try{
                SiteObject activeDevice = new SiteObject();
                // During a multi-device firmware update or a simple login/logout, the device being
                // worked on is ActiveDeviceUpdating rather than the device picked in the list. The
                // new SiteObject above is always replaced by one of these two.
                if ((IsMultiDeviceFirmwareUpdateActive == true && ViewModel.ActiveDeviceUpdating != null) || IsSimpleLoginLogoutActive == true)
                {
                    activeDevice = ViewModel.ActiveDeviceUpdating;
                } 
                else
                {
                    activeDevice = ViewModel.SelectedDeviceSiteObj;
                }

                ObservableCollection<ConfigData> UpdatedConfigData = new ObservableCollection<ConfigData>();

                if (IsSimpleLoginLogoutActive == false)
                {
                    // A status message that contains "Preparing " or " to receive " is left in
                    // place, so a transfer message is not overwritten by the connection text.
                    if (ViewModel.StatusBarMessage.Contains("Preparing ") == false && ViewModel.StatusBarMessage.Contains(" to receive ") == false)
                    {
                        // FinishedImportingFile suppresses the "Connected to" message for exactly
                        // one refresh and is reset here, so the next refresh shows it again.
                        if (FinishedImportingFile == false)
                        {
                            ViewModel.StatusBarMessage = "Connected to " + activeDevice.Name;
                        }
                        else
                        {
                            FinishedImportingFile = false;
                        }
                    }

                    // Full opacity and a name@IP:port tooltip mark the status bar item as
                    // connected. The disconnect case in ShowDeviceMessage sets it back to 0.1.
                    StatusBarItem2.Opacity = 1;
                    StatusBarItem2.ToolTip = "Connected to " + activeDevice.Name + " @ " + activeDevice.IPaddress + ":" + activeDevice.Port;
                }

                // The connection timer is only enabled for an ordinary interactive session.
                // Resync, reboot, multi-device update, simple login/logout and view-only modes all
                // leave it as it is.
                if (IsResyncLocalConfigActive == false && IsMultiDeviceFirmwareUpdateActive == false && IsAttemptRebootDeviceActive == false && IsSimpleLoginLogoutActive == false && IsViewOnlyConfig == false)
                {
                    ConnectionTimer.IsEnabled = true;
                }

                string DeviceTabText = "";

                // A DeviceDisplayName outside these four cases leaves both tab captions empty. For
                // example, SHOW_HOSTNAME_AND_NAME with hostname "gate1" and name "North" gives
                // "gate1 - North".
                switch (ViewModel.DeviceDisplayName)
                {
                    case DEVICE_NAME_DISPLAY.SHOW_NAME:
                        DeviceTabText = activeDevice.Name;
                        break;
                    case DEVICE_NAME_DISPLAY.SHOW_HOSTNAME:
                        DeviceTabText = activeDevice.Hostname;
                        break;
                    case DEVICE_NAME_DISPLAY.SHOW_NAME_AND_HOSTNAME:
                        DeviceTabText = activeDevice.Name + " - " + activeDevice.Hostname;
                        break;
                    case DEVICE_NAME_DISPLAY.SHOW_HOSTNAME_AND_NAME:
                        DeviceTabText = activeDevice.Hostname + " - " + activeDevice.Name;
                        break;
                }

                UnitDescriptionTabText1.Text = DeviceTabText;
                UnitDescriptionTabText2.Text = DeviceTabText;

                // When a section is already selected, its title and parent title are captured
                // before the tree is replaced, so the same section can be found again in the new
                // data.
                if (ConfigTreeViewSections.SelectedItem != null)
                {
                    string SelItemTitle = (ConfigTreeViewSections.SelectedItem as ConfigData).Title;
                    // A null ParentTitle is treated as "", matching the "" that
                    // BuildConfigItemParent gives the root, so a selected root section can still
                    // be matched.
                    string SelItemParent = "";

                    if ((ConfigTreeViewSections.SelectedItem as ConfigData).ParentTitle != null)
                    {
                        SelItemParent = (ConfigTreeViewSections.SelectedItem as ConfigData).ParentTitle;
                    }

                    // Both views are unbound before the rebuild. In this branch the settings list
                    // is only rebound by the fallback below.
                    ConfigTreeViewSections.ItemsSource = null;
                    ConfigSettingsListView.ItemsSource = null;

                    UpdatedConfigData.Add(configData);
                    // The tree always has a single root, the received configData. Parent titles
                    // must be assigned before SelectConfigItem runs, because it matches on them.
                    await BuildConfigItemParent(UpdatedConfigData, "");
                    ViewModel.currentConfigData.Clear();
                    ViewModel.currentConfigData = new ObservableCollection<ConfigData>();
                    ViewModel.currentConfigData.Add(UpdatedConfigData[0]);
                    ConfigTreeViewSections.ItemsSource = ViewModel.currentConfigData;

                    // If no section with the same title and parent title exists in the new data,
                    // selection falls back to the first tree item.
                    if (!await SelectConfigItem(ViewModel.currentConfigData, SelItemTitle, SelItemParent))
                    {
                        if (ConfigTreeViewSections.Items.Count > 0)
                        {
                            // ContainerFromIndex returns null while WPF has not yet generated the
                            // item containers, so focus and selection are skipped in that case,
                            // but the section name and settings are still filled in.
                            TreeViewItem myTreeViewItem = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                            if (myTreeViewItem != null)
                            {
                                myTreeViewItem.Focus();
                                myTreeViewItem.IsSelected = true;
                            }

                            if (ViewModel.currentConfigData != null)
                            {
                                // Shows the root section and its settings directly, rather than
                                // relying on a tree selection event to fill the list.
                                ConfigSectionName.Text = ViewModel.currentConfigData[0].Title;

                                ViewModel.currentSettingsData.Clear();
                                // The settings list is a new collection copied from the root's
                                // Settings, so the view is not bound to the ConfigData's own list.
                                ViewModel.currentSettingsData = new ObservableCollection<ConfigSettings>(ViewModel.currentConfigData[0].Settings);
                                ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
                            }
                        }
                    }
                }
                else
                {
                    // With nothing selected, the same rebuild runs and the first item is always
                    // selected.
                    UpdatedConfigData.Add(configData);
                    await BuildConfigItemParent(UpdatedConfigData, "");
                    ViewModel.currentConfigData.Clear();
                    ViewModel.currentConfigData = new ObservableCollection<ConfigData>();
                    ViewModel.currentConfigData.Add(UpdatedConfigData[0]);
                    ConfigTreeViewSections.ItemsSource = ViewModel.currentConfigData;

                    if (ConfigTreeViewSections.Items.Count > 0)
                    {
                        TreeViewItem myTreeViewItem = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (myTreeViewItem != null)
                        {
                            myTreeViewItem.Focus();
                            myTreeViewItem.IsSelected = true;
                        }

                        if (ViewModel.currentConfigData != null)
                        {
                            ConfigSectionName.Text = ViewModel.currentConfigData[0].Title;

                            ViewModel.currentSettingsData.Clear();
                            ViewModel.currentSettingsData = new ObservableCollection<ConfigSettings>(ViewModel.currentConfigData[0].Settings);
                            ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
                        }
                    }
                }

                // A resync or reboot session ends by logging out once the fresh configuration is
                // shown, and both flags are cleared so the next refresh behaves normally.
                if (IsResyncLocalConfigActive == true || IsAttemptRebootDeviceActive == true)
                {
                    //Adding in the reboot since we are not able to retrieve the status info if no reboot is necessary automatically
                    if (IsAttemptRebootDeviceActive == true)
                    {
                        await RebootDevice(false);
                    }

                    // RebootDevice has completed by this point when a reboot was requested, so the
                    // logout always comes after it.
                    ViewModel.StatusBarMessage = "Logging out of " + activeDevice.Name + "...";
                    await DeviceLogout();
                    IsResyncLocalConfigActive = false;
                    IsAttemptRebootDeviceActive = false;
                }

                // For a multi-device update, receiving the configuration is the signal to start
                // the firmware transfer for ActiveDeviceUpdating.
                if (IsMultiDeviceFirmwareUpdateActive == true && ViewModel.ActiveDeviceUpdating != null)
                {
                    IsFirmwareUpdateStarted = true;
                    IsBeginFirmwareUpdate = false;
                    // Awaiting the DispatcherOperation waits until BeginFirmwareUpdate has been
                    // invoked at Normal priority on the UI thread. The flags above are set before
                    // it is queued, so it sees them.
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginFirmwareUpdateDelegate(BeginFirmwareUpdate));
                }

                // The template check runs until IsNfcTemplateLoaded is set, which only happens in
                // the simple logout block below. IsUpdatingNfcTemplateFile keeps overlapping async
                // void calls from running the check at the same time.
                if (IsNfcTemplateLoaded == false && IsUpdatingNfcTemplateFile == false)
                {
                    IsUpdatingNfcTemplateFile = true;
                    await ViewModel.BuildNfcAccessControlTemplate();

                    //Compare the two files and update if necessary
                    bool UpdateNfcFeatureAccessTemplate = false;
                    // Versions are compared as integers. A local "3" with an online "5" triggers
                    // the update, while equal versions or an older online version do not. A
                    // non-numeric version makes Convert.ToInt32 throw, and the catch below then
                    // resets the guard flag.
                    if (ViewModel.NfcConfigData[0].Version != "")
                    {
                        // NfcConfigData[0] must exist after BuildNfcAccessControlTemplate, since
                        // it is read without a count check.
                        if (configData.FeatureAccess != null && configData.FeatureAccess.Version != "" && Convert.ToInt32(ViewModel.NfcConfigData[0].Version) < Convert.ToInt32(configData.FeatureAccess.Version))
                        {
                            UpdateNfcFeatureAccessTemplate = true;
                        }
                    }
                    else
                    {
                        // With no local version, any online template that has a non-empty version
                        // is taken.
                        if (configData.FeatureAccess != null && configData.FeatureAccess.Version != "")
                        {
                            UpdateNfcFeatureAccessTemplate = true;
                        }
                    }

                    //Save the new online template to the local folder
                    if (UpdateNfcFeatureAccessTemplate == true && configData.FeatureAccess != null)
                    {
                        ViewModel.StatusBarMessage = "Updating the NFC Feature Access template...";
                        // The status message stays visible for two seconds before the file is
                        // replaced.
                        await Task.Delay(2000);

                        // The template lives in the application's base directory. It is deleted
                        // and rewritten only when IsLocked reports that no other process holds it.
                        string newPath = System.AppDomain.CurrentDomain.BaseDirectory + "NFC_AccessControl_DataTemplate.json";
                        FileInfo checkFile = new FileInfo(newPath);
                        // When the file is locked, the old template stays in place and the failure
                        // is logged at debug level 1 and shown in the status bar.
                        if ((await ViewModel.IsLocked(checkFile)) == false)
                        {
                            File.Delete(newPath);
                            await ViewModel.SaveConfigLocally(newPath, configData.FeatureAccess, true);
                            IsSimpleLoginLogoutActive = true; // Since this update will happen regular regardless of if any firmware updates are available for the site - Set this to true to put the Simple Login credentials back on after
                        }
                        else
                        {
                            await SendDebugMessage("Unable to update " + newPath + " because it is locked by another process.", 1);
                            ViewModel.StatusBarMessage = "Unable to update " + newPath + " because it is locked by another process.";
                        }
                    }

                    IsUpdatingNfcTemplateFile = false;
                }

                // A simple login/logout session ends here after everything above has run. It also
                // marks the NFC template as handled, which stops the template check on later
                // refreshes.
                if (IsSimpleLoginLogoutActive == true)
                {
                    IsNfcTemplateLoaded = true;

                    ViewModel.StatusBarMessage = "Logging out of " + activeDevice.Name + "...";

                    // Two beeps one second apart come before the logout. ActiveDeviceUpdating is
                    // cleared afterwards, so later calls fall back to the selected device.
                    SystemSounds.Beep.Play();
                    await Task.Delay(1000);
                    SystemSounds.Beep.Play();
                    await DeviceLogout();
                    IsSimpleLoginLogoutActive = false;
                    ViewModel.ActiveDeviceUpdating = null;
                }

                // The temporary wrapper collection and device reference are released.
                // ViewModel.currentConfigData still holds the root item.
                UpdatedConfigData.Clear();
                UpdatedConfigData = null;
                activeDevice = null;
            }
            catch (Exception ex)
            {
                // A failed template check must not block the next refresh's check.
                IsUpdatingNfcTemplateFile = false;
                // Because this method is async void, any exception it did not catch would go to
                // the dispatcher. Here it is logged through ErrorFile instead.
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Walks the section tree depth-first and sets each node's ParentTitle to the Title of the
        /// node that contains it. For example, a root "Network" with a child "IP" gives the root ""
        /// and the child "Network". Each level is awaited in turn.
        /// </summary>
        private async Task BuildConfigItemParent(ObservableCollection<ConfigData> CurrentConfigData, string PreviousParentTitle)
        {
            try
            {
                foreach (var data in CurrentConfigData)
                {
                    // Only the direct parent's title is stored, so two sections with the same
                    // title under parents of the same title cannot be told apart.
                    data.ParentTitle = PreviousParentTitle;
                    if (data.Sections != null && data.Sections.Count > 0)
                    {
                        await BuildConfigItemParent(data.Sections, data.Title);
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Depth-first search for the first node whose Title and ParentTitle both match. It sets
        /// that node's IsSelected and stops, returning true. It returns false when nothing matches
        /// or an exception occurs.
        /// </summary>
        private async Task<bool> SelectConfigItem(ObservableCollection<ConfigData> CurrentConfigData, string ConfigTitle, string ConfigParentTitle)
        {
            bool IsSelected = false;
            try
            {
                foreach (var data in CurrentConfigData)
                {
                    // A match at this level wins before any child subtree is searched.
                    if (data.Title == ConfigTitle && data.ParentTitle == ConfigParentTitle)
                    {
                        data.IsSelected = true;
                        IsSelected = true;
                        break;
                    }
                    else if (data.Sections != null && data.Sections.Count > 0)
                    {
                        // A child search that succeeds stops the loop. Otherwise the search goes
                        // on with the next sibling.
                        IsSelected = await SelectConfigItem(data.Sections, ConfigTitle, ConfigParentTitle);
                        if (IsSelected)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error is logged and reported as "not found", which sends RefreshConfig to its
                // first-item fallback.
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
                IsSelected = false;
            }

            return IsSelected;
        }

        #endregion

        #region Async Void UI Methods

        /// <summary>
        /// Shows a message the device sent, in a form chosen by MsgType: 0 is an inline banner, 1
        /// is a modal dialog, and 2 is a forced disconnect. Any other value skips the switch. The
        /// file-transfer title checks after the switch run for every type.
        /// </summary>
        private async void ShowDeviceMessage(string MsgTitle, string MsgMessage, string MsgDetail, int MsgType)
        {
            try
            {
                // Every message is logged first at level 2, for example "Message Type: [1] <<<
                // Title >>> text: detail".
                await SendDebugMessage("Message Type: [" + MsgType.ToString() + "] <<< " + MsgTitle + " >>> " + MsgMessage + ": " + MsgDetail, 2);

                // The device being updated takes priority over the device selected in the list
                // when naming the message's source.
                SiteObject activeDevice = new SiteObject();
                if (ViewModel.ActiveDeviceUpdating == null)
                {
                    activeDevice = ViewModel.SelectedDeviceSiteObj;
                }
                else
                {
                    activeDevice = ViewModel.ActiveDeviceUpdating;
                }

                switch (MsgType)
                {
                    // The banner stays visible until a later message or a cancel hides it.
                    case 0:
                        DeviceMessageArea.Visibility = Visibility.Visible;
                        UpdateMessageTitle.Text = MsgTitle;
                        UpdateMessageMessage.Text = "MESSAGE FROM " + activeDevice.Name + ": " + MsgMessage;
                        UpdateMessageDetail.Text = MsgDetail;
                        break;
                    case 1:
                        // Only one device dialog is shown at a time. The window and admin buttons
                        // are re-enabled, and the banner and abort button hidden, before the
                        // dialog opens.
                        if (IsDeviceMessageBoxOpen == false)
                        {
                            OuterMostGrid.IsEnabled = true;
                            btnConfigLogout.IsEnabled = true;
                            btnStatusLogout.IsEnabled = true;
                            ResetDeviceAdminButton.IsEnabled = true;
                            FirmwareUpdateAdminButton.IsEnabled = true;
                            SP2MutualConfigAdminButton.IsEnabled = true;
                            EntryStationGraphicsAdminButton.IsEnabled = true;
                            DownloadVideoSnapshotsAdminButton.IsEnabled = true;
                            DownloadDiagnosticLogsAdminButton.IsEnabled = true;
                            UploadWavAdminButton.IsEnabled = true;
                            CreateCsrAdminButton.IsEnabled = true;
                            ImportCertAdminButton.IsEnabled = true;

                            FileTransferAbortButton.Visibility = Visibility.Collapsed;
                            DeviceMessageArea.Visibility = Visibility.Collapsed;
                            IsDeviceMessageBoxOpen = true;

                            // The flag is cleared only when the dialog returns Affirmative. Any
                            // other result keeps later type 1 messages from opening a dialog.
                            if (await DialogManager.ShowMessageAsync(this, MsgTitle, "MESSAGE FROM " + activeDevice.Name + ":\n\n" + MsgMessage + Environment.NewLine + MsgDetail) == MessageDialogResult.Affirmative)
                            {
                                IsDeviceMessageBoxOpen = false;
                            }
                        }
                        break;
                    // Type 2 ends the session: it saves the local configuration, closes every
                    // dialog, logs out, returns to the Devices tab and restarts discovery timers.
                    case 2:
                        // The local configuration file is written before the logout.
                        await UpdateLocalConfigurationFile();

                        ConnectionTimer.IsEnabled = false;
                        btnConfigLogout.IsEnabled = true;
                        btnStatusLogout.IsEnabled = true;
                        ResetDeviceAdminButton.IsEnabled = true;
                        FirmwareUpdateAdminButton.IsEnabled = true;
                        SP2MutualConfigAdminButton.IsEnabled = true;
                        EntryStationGraphicsAdminButton.IsEnabled = true;
                        DownloadVideoSnapshotsAdminButton.IsEnabled = true;
                        DownloadDiagnosticLogsAdminButton.IsEnabled = true;
                        UploadWavAdminButton.IsEnabled = true;
                        CreateCsrAdminButton.IsEnabled = true;
                        ImportCertAdminButton.IsEnabled = true;

                        FileTransferAbortButton.Visibility = Visibility.Collapsed;
                        StatusBarItem2.ToolTip = "Device connection not established";
                        StatusBarItem2.Opacity = .1;

                        OuterMostGrid.IsEnabled = true;
                        ConnectionTimer.IsEnabled = false;
                        InactiveUserLogoutDialog.IsOpen = false;
                        AdminDialog.IsOpen = false;
                        TimezoneTimeDialog.IsOpen = false;
                        UpdateFirmwareDialog.IsOpen = false;
                        LoadSP2ConfigDialog.IsOpen = false;
                        ChangeUsernamePasswordDialog.IsOpen = false;

                        DeviceMessageArea.Visibility = Visibility.Collapsed;

                        // IsConnected and the tab states are changed only after the ViewModel
                        // logout has finished.
                        await ViewModel.DeviceLogout();

                        IsConnected = false;

                        ConfigurationTabItem.IsEnabled = false;
                        StatusTabItem.IsEnabled = false;
                        ToolsTabItem.IsEnabled = true;

                        // Auto-discovery restarts only for an interval index above 0, while the
                        // version check timer always restarts.
                        if (AppSettingsAutoDiscoverInterval.SelectedIndex > 0) AutoDiscoveryTimer.Start();
                        VersionCheckTimer.Start();

                        IsViewOnlyConfig = false;

                        DevicesTabItem.IsEnabled = true;
                        ConfigurationTabItem.IsEnabled = false;
                        StatusTabItem.IsEnabled = false;
                        ToolsTabItem.IsEnabled = true;
                        tabControl.SelectedIndex = 0;

                        // A device interrupted mid-update is logged out, flagged for a fresh
                        // update with progress reset to 0, and marked SkipOver. The change is then
                        // written back into MultiDeviceUpdateFolder.SiteObjects.
                        if (IsMultiDeviceFirmwareUpdateActive == true && ViewModel.ActiveDeviceUpdating != null)
                        {
                            ViewModel.StatusBarMessage = "Logging out of " + activeDevice.Name + "...";
                            await DeviceLogout();
                            activeDevice.IsUpdateStarted = false;
                            activeDevice.FlagForUpdate = true;
                            activeDevice.SkipOver = true;
                            activeDevice.UpdatePercentage = 0;
                            activeDevice.UpdateStatusMessage = "The firmware update process was interrupted unexpectedly and will have to be restarted again.";
                            await ViewModel.UpdateDiscoveredSiteObject(activeDevice.SiteObjectID, MultiDeviceUpdateFolder.SiteObjects, null, activeDevice);
                        }

                        // The session is torn down before the user sees this dialog. The site
                        // grid, the discovery timeout and the device list are restored only after
                        // it is dismissed.
                        await DialogManager.ShowMessageAsync(this, MsgTitle, "MESSAGE FROM " + activeDevice.Name + ":\n\n" + MsgMessage + Environment.NewLine + MsgDetail);

                        SiteLayoutGrid.IsEnabled = true;
                        DeviceDiscoveryTimeout.IsEnabled = true;

                        // activeDevice is cleared once the device list has been refreshed.
                        await UpdateDeviceList();
                        activeDevice = null;
                        break;
                }

                // File-transfer handling keys on exact title strings, whatever the MsgType. Each
                // download that is flagged as started has its begin method queued on the
                // dispatcher, so more than one can be queued.
                if (MsgTitle == "Beginning File Transfer")
                {
                    ViewModel.StatusBarMessage = "Initializing File Transfer from " + activeDevice.Name + "...";

                    if (IsSnapshotDownloadStarted == true)
                    {
                        await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginSnapshotDownloadDelegate(BeginSnapshotDownload));
                    }

                    if (IsDiagnosticLogsDownloadStarted == true)
                    {
                        await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginDiagnosticLogsDownloadDelegate(BeginDiagnosticLogsDownload));
                    }

                    if (IsCsrFileDownloadStarted == true)
                    {
                        await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginCsrFileDownloadDelegate(BeginCsrFileDownload));
                    }
                }

                // On cancel, the snapshot and log downloads report that no files were found, while
                // a CSR cancel shows no dialog. All download flags are then cleared and the admin
                // buttons re-enabled.
                if (MsgTitle == "Canceling File Transfer")
                {
                    ViewModel.StatusBarMessage = "Canceling File Transfer from " + activeDevice.Name + "...";

                    if (IsSnapshotDownloadStarted == true)
                    {
                        await DialogManager.ShowMessageAsync(this, "DOWNLOAD VIDEO SNAPSHOTS CANCELED", "There are no video snapshot images found on " + activeDevice.Name + ".");
                    }
                    if (IsDiagnosticLogsDownloadStarted == true)
                    {
                        await DialogManager.ShowMessageAsync(this, "DOWNLOAD DIAGNOSTIC LOGS CANCELED", "There are no diagnostic log files found on " + activeDevice.Name + ".");
                    }

                    // Clearing every started flag means a later "Beginning File Transfer" message
                    // queues nothing until a new download sets its flag again.
                    DeviceMessageArea.Visibility = Visibility.Collapsed;
                    IsDownloadInProgress = false;
                    IsSnapshotDownloadStarted = false;
                    IsDiagnosticLogsDownloadStarted = false;
                    IsCsrFileDownloadStarted = false;
                    
                    btnConfigLogout.IsEnabled = true;
                    btnStatusLogout.IsEnabled = true;
                    ResetDeviceAdminButton.IsEnabled = true;
                    FirmwareUpdateAdminButton.IsEnabled = true;
                    SP2MutualConfigAdminButton.IsEnabled = true;
                    EntryStationGraphicsAdminButton.IsEnabled = true;
                    DownloadVideoSnapshotsAdminButton.IsEnabled = true;
                    DownloadDiagnosticLogsAdminButton.IsEnabled = true;
                    UploadWavAdminButton.IsEnabled = true;
                    CreateCsrAdminButton.IsEnabled = true;
                    ImportCertAdminButton.IsEnabled = true;
                    FileTransferAbortButton.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Errors from any branch, including failed dialogs or logout, are logged rather
                // than left to reach the dispatcher.
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        #endregion
    }
}
