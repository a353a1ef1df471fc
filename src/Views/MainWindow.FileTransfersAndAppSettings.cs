/*
 * Copies files in half-megabyte chunks with progress shown in the window, and handles the admin
 * dialog buttons, the application settings dialog and the selection and click events of the site
 * layout tree. The SP2 configuration flow runs in order: SP2MutualConfigAdminButton_Click opens
 * the dialog, SelectSP2ConfigFile_Click picks the file and copies remote files into local storage
 * through CopyFileLocally, and BeginUpdateSP2ConfigButton_Click queues BeginSP2ConfigUpdate on the
 * dispatcher. UserAbortFileTransfer is shared state: UpdateFirmwareStopCopy_Click sets it and the
 * copy loop in CopyFileAsync reads it between chunks. FilteredDeviceList is rebuilt on each folder
 * selection, filled by FindDevicesNested in sorted order, and then handed to the view model and
 * the device list view.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using UniversalDeviceApplication.ViewModels;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Media;
using System.Windows.Resources;
using System.Windows.Interop;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Serilog;
using LibVLCSharp.Shared;
using Path = System.IO.Path;
using File = System.IO.File;
using MaterialDesignThemes.Wpf;
using Microsoft.WindowsAPICodePack.Dialogs;
using UniversalDeviceApplication.Views;
using ListViewItem = System.Windows.Controls.ListViewItem;



namespace UniversalDeviceApplication.Views
{
    public partial class MainWindow : MetroWindow
    {

        #region Start - File Copy Methods

        /// <summary>
        /// Returns true only when every chunk was written and no abort was requested. Any exception
        /// is logged and reported, and the method returns false. On abort the partly written
        /// destination file is left in place, and this method does not delete it.
        /// </summary>
        public async Task<bool> CopyFileAsync(string sourcePath, string destinationPath)
        {
            bool IsSuccessful = false;
            try
            {
                int Counter = 0;
                // Whole-number percentage of the source already read, from 0 to 100, which feeds
                // the progress bar and its text.
                long UpdatePercentage = 0;

                await SendDebugMessage("Attempting to copy file [" + sourcePath + "] to [" + destinationPath + "]", 1);
                // FileMode.Create overwrites an existing destination file. Both the write buffer
                // and the read buffer below are 2^19 = 524,288 bytes, so each loop pass moves one
                // full chunk, except the last pass.
                using (Stream destination = new FileStream(destinationPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, (int)Math.Pow(2, 19), FileOptions.Asynchronous))
                {
                    using (Stream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                    {
                        var buffer = new byte[(int)Math.Pow(2, 19)];
                        int bytesRead;

                        // ConfigureAwait(true) resumes on the captured context, so when this runs
                        // from the WPF UI thread the progress controls below are updated on that
                        // thread. An empty source returns 0 on the first read, so the loop body,
                        // and its division by source.Length, never runs.
                        while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(true)) != 0)
                        {
                            // The flag is checked after each read, so a chunk that was already
                            // read when the user aborts is dropped and not written. This method
                            // only reads the flag and never resets it.
                            if (UserAbortFileTransfer == true)
                            {
                                break;
                            }
                            else
                            {
                                // The percentage uses the read position, which already counts the
                                // current chunk. Example: for a 1,572,864-byte source (three
                                // chunks), the passes report 524,288*100/1,572,864 = 33, then 66,
                                // then 100.
                                UpdatePercentage = (source.Position * 100) / source.Length;
                                await destination.WriteAsync(buffer, 0, bytesRead);

                                UpdateFirmwareCopyProgress.Value = UpdatePercentage;
                                UpdateFirmwareCopyPercent.Text = UpdatePercentage + "%";
                            }
                            Counter = Counter + 1;
                        }

                        // An aborted copy clears and hides the file area and disables BEGIN
                        // UPDATE, so the user has to pick a file again before retrying.
                        if (UserAbortFileTransfer == true)
                        {
                            UpdateFirmwareFileArea.Visibility = Visibility.Hidden;
                            UpdateFirmwareFileName.Text = "";
                            BeginUpdateFirmwareButton.IsEnabled = false;
                        }
                        else
                        {
                            IsSuccessful = true;
                            await SendDebugMessage("File copy to [" + destinationPath + "] successful!", 1);
                        }

                        source.Close();
                        source.Dispose();
                    }

                    destination.Close();
                    destination.Dispose();
                }

            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
                await ViewModel.ErrorFile.GenericError("FAILED to copy file '" + sourcePath + "' to '" + destinationPath + "'");
            }

            return IsSuccessful;
        }

        /// <summary>
        /// Copies a file into a GUDA folder under the common application data directory, keeping
        /// the original file name, and returns the new local path. Returns "" when the copy fails
        /// or throws, and callers test for "" to detect failure.
        /// </summary>
        private async Task<string> CopyFileLocally(string SourceFilePath)
        {
            try
            {
                string filename = Path.GetFileName(SourceFilePath);
                // Example: on a typical Windows install, the source \\server\share\cfg.bin maps to
                // C:\ProgramData\GUDA\cfg.bin. The folder is not created here. If it is absent,
                // CopyFileAsync catches the resulting exception and returns false, and this method
                // returns "".
                string DestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\GUDA\", filename);

                await SendDebugMessage("Attempting to copy file [" + SourceFilePath + "] to [" + DestPath + "]", 1);
                // CopyFileAsync reports its own exceptions and returns false, so this method's
                // catch only handles failures outside the copy, such as path building.
                if (!await CopyFileAsync(SourceFilePath, DestPath))
                {
                    // had an error copying file, clear out destination
                    DestPath = "";
                    await SendDebugMessage("File copy to [" + DestPath + "] successful!", 1);
                }
                return DestPath;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
                return "";
            }
        }

        #endregion End - File Copy Methods



        #region Start - Admin Controls

        /// <summary>
        /// Closes the admin dialog and reopens the firmware update dialog with a freshly cleared
        /// file path. The wording is adapted to the selected device, and device types 6 and 8 ask
        /// for a folder instead of a single file.
        /// </summary>
        private void FirmwareUpdateAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AdminDialog.IsOpen = false;
                ViewModel.FirmwareFilePath = "";

                UpdateFirmwareDialogTitle.Text = "Device Firmware Update";
                UpdateFirmwareDialogLine1.Text = "Locate the firmware update file/folder to use for the " + ViewModel.SelectedDeviceSiteObj.Name + " device.";
                UpdateFirmwareDialogLine2.Text = "Select BEGIN UPDATE to start the designated file transfer.";

                if (ViewModel.SelectedDeviceSiteObj.DeviceType == 6 || ViewModel.SelectedDeviceSiteObj.DeviceType == 8)
                {
                    SelectFirmwareFile.Content = "Locate Firmware Update Folder...";
                    ViewModel.FirmwareFilePath = "";
                }
                else
                    SelectFirmwareFile.Content = "Locate Firmware Update File...";

                // The file area and BEGIN UPDATE are shown or enabled only when a firmware path is
                // set. Otherwise both are hidden or disabled, so the update cannot start without a
                // selection.
                SelectTargetDeviceArea.Visibility = Visibility.Hidden;
                if (ViewModel.FirmwareFilePath != "")
                {
                    UpdateFirmwareFileArea.Visibility = Visibility.Visible;
                    UpdateFirmwareFileName.Text = ViewModel.FirmwareFilePath;
                    BeginUpdateFirmwareButton.IsEnabled = true;
                }
                else
                {
                    UpdateFirmwareFileArea.Visibility = Visibility.Hidden;
                    UpdateFirmwareFileName.Text = "";
                    BeginUpdateFirmwareButton.IsEnabled = false;
                }
                UpdateFirmwareDialog.IsOpen = true;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        void UpdateMessageDismiss_Click(object sender, RoutedEventArgs e)
        {
            DeviceMessageArea.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The button's Uid picks the scope of the abort: "0" aborts the current device's transfer,
        /// "1" aborts the whole multi-device run, and any other value does nothing. Both paths ask
        /// for a Yes/No confirmation first.
        /// </summary>
        private async void FileTransferAbortButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (((Button)sender).Uid == "0")
                {
                    if (await DialogManager.ShowMessageAsync(this, "Abort Current File Transfer Operation", "Are you sure you want to stop the firmware update and abort the file transfer operation for the connected device?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings() { AffirmativeButtonText = "Yes", NegativeButtonText = "No" }) == MessageDialogResult.Affirmative)
                        ViewModel.AbortFileTransfer();
                }

                if (((Button)sender).Uid == "1")
                {
                    if (await DialogManager.ShowMessageAsync(this, "Abort Multi-Device File Transfer Operation", "Are you sure you want to stop the firmware update and abort the file transfer operation for this device and any remaining devices in this folder?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings() { AffirmativeButtonText = "Yes", NegativeButtonText = "No" }) == MessageDialogResult.Affirmative)
                    {
                        ViewModel.AbortFileTransfer();
                        // Clearing the multi-device flags and the active device stops the run from
                        // moving on to another device, and the later double-click check stops new
                        // connections from being refused.
                        IsMultiDeviceFirmwareUpdateActive = false;
                        IsFirmwareUpdateStarted = false;
                        ViewModel.ActiveDeviceUpdating = null;
                        ViewModel.StatusBarMessage = "Please wait while the file transfer and connection to the current device is aborted...";
                        // Waits two seconds so the aborted transfer can wind down before the
                        // device session is logged out.
                        await Task.Delay(2000);
                        await DeviceLogout();

                        // Resets the update state of every object in the multi-device folder, so
                        // that none of them stays flagged, skipped or partly updated in the list.
                        foreach (var sO in MultiDeviceUpdateFolder.SiteObjects)
                        {
                            sO.FlagForUpdate = false;
                            sO.IsUpdateStarted = false;
                            sO.UpdatePercentage = 0;
                            sO.SkipOver = false;
                            sO.UpdateStatusMessage = "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private async void btnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveConfigLocally(null, null, false);
        }

        /// <summary>
        /// Detaches both config views before the import replaces the data they are bound to. A Uid
        /// of "1" passes true to ImportLocalConfig, and any other Uid passes false.
        /// </summary>
        private async void btnImportConfig_Click(object sender, RoutedEventArgs e)
        {
            ConfigSettingsListView.ItemsSource = null;
            ConfigTreeViewSections.ItemsSource = null;
            await ViewModel.ImportLocalConfig(((Button)sender).Uid == "1", "");
            ConfigTreeViewSections.ItemsSource = ViewModel.currentConfigData;

            // After a non-empty import, the first section becomes the active one and its settings
            // fill the list view. FinishedImportingFile is set to true whether or not any sections
            // came back.
            if (ConfigTreeViewSections.Items.Count > 0)
            {
                // ContainerFromIndex returns null while item containers have not been generated
                // yet, which is why the focus call is guarded and the section data is set directly
                // from the view model.
                TreeViewItem firstSection = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                if (firstSection != null)
                    firstSection.Focus();

                ConfigSectionName.Text = ViewModel.currentConfigData[0].Title;
                ViewModel.currentSettingsData = ViewModel.currentConfigData[0].Settings;
                ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
            }
            FinishedImportingFile = true;
        }

        /// <summary>
        /// Re-enables the main grid and closes the admin dialog before asking the view model to
        /// toggle the device, so the window stays usable while that call runs.
        /// </summary>
        private async void EnableDisableAdminButton_Click(object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            AdminDialog.IsOpen = false;
            await ViewModel.DeviceEnableDisable();
        }

        /// <summary>
        /// Passing null settings uses the dialog's default button text. The reboot runs only on the
        /// affirmative answer.
        /// </summary>
        private async void btnConfigNeedsReboot_Click(object sender, RoutedEventArgs e)
        {
            if (await DialogManager.ShowMessageAsync(this, "Reboot Device Confirmation", "You are about to reboot the device remotely.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative, null) == MessageDialogResult.Affirmative)
                await RebootDevice(false);
        }

        /// <summary>
        /// Same confirmation and reboot as the config tab's button, wired to the status tab.
        /// </summary>
        private async void btnStatusNeedsReboot_Click(object sender, RoutedEventArgs e)
        {
            if (await DialogManager.ShowMessageAsync(this, "Reboot Device Confirmation", "You are about to reboot the device remotely.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative, null) == MessageDialogResult.Affirmative)
                await RebootDevice(false);
        }

        /// <summary>
        /// Opens the SP2 configuration dialog, showing any path chosen earlier. BEGIN UPDATE is
        /// enabled only when a path is already set.
        /// </summary>
        private void SP2MutualConfigAdminButton_Click(object sender, RoutedEventArgs e)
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
                    SP2ConfigFileArea.Visibility = Visibility.Hidden;
                    SP2ConfigFileName.Text = "";
                    BeginUpdateSP2ConfigButton.IsEnabled = false;
                }
                LoadSP2ConfigDialog.IsOpen = true;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Lets the user locate the file. A path that IsFileRemote flags is first copied into local
        /// storage, and the local copy's path replaces it. A failed copy yields "", which falls
        /// through to the cleared, disabled state below.
        /// </summary>
        private async void SelectSP2ConfigFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.LocateSP2ConfigFile();
                if (ViewModel.SP2ConfigFilePath != "")
                {
                    SP2ConfigFileArea.Visibility = Visibility.Visible;
                    if (IsFileRemote(ViewModel.SP2ConfigFilePath))
                    {
                        // Select and Cancel are disabled during the copy so the dialog cannot be
                        // dismissed or restarted while CopyFileLocally is still writing. They are
                        // re-enabled once it returns, whether it succeeded or failed.
                        SelectSP2ConfigFile.IsEnabled = false;
                        CancelLoadSP2ConfigButton.IsEnabled = false;
                        SP2ConfigFileName.Text = "PLEASE WAIT...Copying the file locally...";
                        ViewModel.SP2ConfigFilePath = await CopyFileLocally(ViewModel.SP2ConfigFilePath);
                        SelectSP2ConfigFile.IsEnabled = true;
                        CancelLoadSP2ConfigButton.IsEnabled = true;
                    }

                    if (ViewModel.SP2ConfigFilePath != "")
                    {
                        SP2ConfigFileName.Text = ViewModel.SP2ConfigFilePath;
                        BeginUpdateSP2ConfigButton.IsEnabled = true;
                    }
                    else
                    {
                        SP2ConfigFileArea.Visibility = Visibility.Hidden;
                        SP2ConfigFileName.Text = "";
                        BeginUpdateSP2ConfigButton.IsEnabled = false;
                    }
                }
                else
                {
                    SP2ConfigFileArea.Visibility = Visibility.Hidden;
                    SP2ConfigFileName.Text = "";
                    BeginUpdateSP2ConfigButton.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        private void CancelLoadSP2ConfigButton_Click(object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            LoadSP2ConfigDialog.IsOpen = false;
        }

        /// <summary>
        /// The IsSP2ConfigUpdateStarted guard makes repeated clicks start the update only once, and
        /// this handler never clears it.
        /// </summary>
        private async void BeginUpdateSP2ConfigButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsSP2ConfigUpdateStarted == false)
            {
                IsSP2ConfigUpdateStarted = true;
                BeginUpdateSP2ConfigButton.IsEnabled = false;
                LoadSP2ConfigDialog.IsOpen = false;
                OuterMostGrid.IsEnabled = true;

                // Logout and every admin action are disabled while the configuration transfer
                // runs, so no other device operation can start alongside it.
                btnConfigLogout.IsEnabled = false;
                btnStatusLogout.IsEnabled = false;

                ResetDeviceAdminButton.IsEnabled = false;
                FirmwareUpdateAdminButton.IsEnabled = false;
                SP2MutualConfigAdminButton.IsEnabled = false;
                EntryStationGraphicsAdminButton.IsEnabled = false;
                DownloadVideoSnapshotsAdminButton.IsEnabled = false;
                DownloadDiagnosticLogsAdminButton.IsEnabled = false;
                UploadWavAdminButton.IsEnabled = false;
                CreateCsrAdminButton.IsEnabled = false;
                ImportCertAdminButton.IsEnabled = false;

                ShowDeviceMessage("Initializing SP2 Mutual Configuration Update", "Setting up file transfer protocol.", "Please wait while the device is preparing to receive the update file.", 0);
                ViewModel.StatusBarMessage = "Preparing " + ViewModel.SelectedDeviceSiteObj.Name + " to receive " + ViewModel.SP2ConfigFilePath + "...";
                // BeginSP2ConfigUpdate is async void. The awaited dispatcher operation therefore
                // completes when that method reaches its first await, not when the update
                // finishes.
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginSP2ConfigUpdateDelegate(BeginSP2ConfigUpdate));

            }
        }

        /// <summary>
        /// Runs on the dispatcher after the UI has switched to its in-progress state. It logs the
        /// file being sent and hands the transfer to the view model, logging any exception thrown
        /// along the way.
        /// </summary>
        private async void BeginSP2ConfigUpdate()
        {
            try
            {
                await SendDebugMessage("Sending " + ViewModel.SP2ConfigFilePath + "...", 1);
                await ViewModel.UpdateSP2ConfigStart();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        #endregion End - Admin Controls



        #region Start - Configure Application Parameters

        // Refresh NIC List when button is pressed
        private async void btnRefreshNICList_Click(object sender, RoutedEventArgs e)
        {
            // The list view is detached while the view model rebuilds its network device
            // collection, then bound to the rebuilt collection. The true argument is passed to
            // BuildNetworkDeviceList unchanged.
            NetDeviceList.ItemsSource = null;
            await ViewModel.BuildNetworkDeviceList(true);
            NetDeviceList.ItemsSource = ViewModel.LocalNetworkDevices;
        }

        private void UpdateFirmwareStopCopy_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the flag. CopyFileAsync notices it after its current read, stops writing
            // and resets the firmware file area.
            UserAbortFileTransfer = true;
        }

        private void AppSettings_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the settings dialog, so the same button both opens and closes it.
            AppSettingsDialog.IsOpen = !AppSettingsDialog.IsOpen;
        }

        /// <summary>
        /// Saving needs a selected network interface. Without one, the dialog is closed only while
        /// the warning shows and is then reopened, so the user cannot leave it.
        /// </summary>
        private async void SaveAppSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (NetDeviceList.SelectedIndex >= 0)
                {
                    // A startup sequence paused for settings resumes first, before the dialog
                    // closes and the new values are applied.
                    if (IsInterruptedStatupSequence == true)
                        await ContinueStartupSequence();
                    AppSettingsDialog.IsOpen = false;

                    if (AppSettingsDeviceGridColumns.SelectedIndex == 0)
                    {
                        // Grid column index 0 sets DiscoveryGridColumns to 24.
                        DiscoveryGridColumns = 24;
                    }
                    ViewModel.DeviceDisplayName = AppSettingsDeviceDisplayName.SelectedIndex;
                    ViewModel.DeviceDisplayOrder = AppSettingsDeviceOrder.SelectedIndex;
                    // Each combo box stores its SelectedIndex, not its displayed text. The view
                    // model gets the same values, so the new order, name style and discovery
                    // interval apply straight away.
                    Properties.Settings.Default.myDeviceGridColumnSetting = AppSettingsDeviceGridColumns.SelectedIndex;
                    Properties.Settings.Default.myDeviceDisplayName = AppSettingsDeviceDisplayName.SelectedIndex;
                    Properties.Settings.Default.myDeviceDisplayOrder = AppSettingsDeviceOrder.SelectedIndex;
                    Properties.Settings.Default.myAutoDiscoveryInterval = AppSettingsAutoDiscoverInterval.SelectedIndex;
                    ViewModel.AutoDiscoveryInterval = AppSettingsAutoDiscoverInterval.SelectedIndex;
                    Properties.Settings.Default.myMultiSiteMode = EnableMultiSiteMode.IsChecked.Value;
                    Properties.Settings.Default.myDeviceUnavailableThreshold = AppSettingsUnavailableThreshold.Value;
                    ViewModel.DeviceUnavailableThreshold = AppSettingsUnavailableThreshold.Value;
                    Properties.Settings.Default.myAllowAppUpdateChecking = AllowAppUpdateChecking.IsChecked.Value;

                    Properties.Settings.Default.myInactivityTimeout = AppSettingsInactivityTimeout.Value;

                    if (DevicesTabItem.IsEnabled)
                    {
                        DeviceDiscoveryTimeout.IsEnabled = true;
                        // The device list is refreshed only while the Devices tab is enabled.
                        await UpdateDeviceList();
                    }

                    // Convert.ToInt32 throws on empty or non-numeric text. The catch then logs the
                    // error after the earlier settings have already been applied and the dialog
                    // closed, and the write method on the next line is not changed.
                    ViewModel.ChangeTempWriteDelay(System.Convert.ToInt32(AppSettingsFirmwareUpdateWriteDelay.Text));
                    ViewModel.ChangeTempWriteMethod(AppSettingsDeviceWriteMethod.SelectedIndex);

                    OuterMostGrid.IsEnabled = true;
                }
                else
                {
                    AppSettingsDialog.IsOpen = false;
                    await DialogManager.ShowMessageAsync(this, "Critical Setting Required", "Unable to continue until a Network Interface is selected.", MessageDialogStyle.Affirmative, null);
                    AppSettingsDialog.IsOpen = true;
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Cancel follows the same rule as Save: it cannot close the dialog until an interface is
        /// selected. It also resumes an interrupted startup, but it applies no setting.
        /// </summary>
        private async void CancelAppSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (NetDeviceList.SelectedIndex < 0)
            {
                AppSettingsDialog.IsOpen = false;
                await DialogManager.ShowMessageAsync(this, "Critical Setting Required", "Unable to cancel until a Network Interface is selected.", MessageDialogStyle.Affirmative, null);
                AppSettingsDialog.IsOpen = true;
            }
            else
            {
                if (IsInterruptedStatupSequence == true)
                    await ContinueStartupSequence();
                AppSettingsDialog.IsOpen = false;
                OuterMostGrid.IsEnabled = true;
            }
        }

        #endregion Start - Configure Application Parameters




        #region Start - Nested Folder Displays

        /// <summary>
        /// Walks the folder tree depth-first and inserts every non-folder object into
        /// FilteredDeviceList in sorted order. Child folders are awaited in turn, so nested devices
        /// join the one list. Folders whose SiteObjects is null or empty are skipped.
        /// </summary>
        private async Task FindDevicesNested(SiteObject siteObject)
        {
            try
            {
                // Every call, including each recursive one, first yields to the dispatcher for 50
                // ms, so deeper trees take longer to fill.
                await Task.Delay(50);

                foreach (var sO in siteObject.SiteObjects)
                {
                    if (sO.IsFolder == false)
                    {
                        int insertAt = 0;
                        bool appendToEnd = true;

                        //Find the right position
                        foreach (var existing_so in FilteredDeviceList)
                        {
                            // Display order 1 sorts by Hostname, and every other value sorts by
                            // Name. A null key on the new object is replaced with "" on the object
                            // itself before comparing.
                            if (ViewModel.DeviceDisplayOrder == 1)
                            {
                                if (sO.Hostname == null) sO.Hostname = "";
                                if (sO.Hostname.CompareTo(existing_so.Hostname) < 0)
                                {
                                    // The loop breaks right after Insert, so enumeration never
                                    // continues over the collection it just changed.
                                    FilteredDeviceList.Insert(insertAt, sO);
                                    appendToEnd = false;
                                    break;
                                }
                            }
                            else
                            {
                                if (sO.Name == null) sO.Name = "";
                                if (sO.Name.CompareTo(existing_so.Name) < 0)
                                {
                                    FilteredDeviceList.Insert(insertAt, sO);
                                    appendToEnd = false;
                                    break;
                                }
                            }


                            insertAt++;
                        }

                        if (appendToEnd == true)
                            FilteredDeviceList.Add(sO);
                    }
                    else
                    {
                        if (sO.SiteObjects != null)
                            if (sO.SiteObjects.Count > 0)
                                await FindDevicesNested(sO);

                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        // Handle Site Layout Tree View Updates - controls which objects in resources to assign to selection
        private async void SiteLayoutTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                TreeViewItem myItem = SiteLayoutTreeView.SelectedItem as TreeViewItem;
                if (myItem != null)
                {
                    myItem.IsExpanded = true;
                }

                SiteObject SelectedSiteObject = new SiteObject();
                if (e.NewValue != null)
                {
                    SelectedSiteObject = (SiteObject)e.NewValue;
                    ViewModel.SelectedDeviceSiteObj = SelectedSiteObject;
                    if (SelectedSiteObject.IsFolder == true)
                    {  // Folder Selected in Tree View
                        SelectedFolderArea.Visibility = Visibility.Visible;
                        SelectedDeviceArea.Visibility = Visibility.Hidden;
                        SiteLayoutTreeView.ContextMenu = SiteLayoutTreeView.Resources["FolderContext"] as ContextMenu;

                        if (SelectedSiteObject.SiteObjects != null)
                        {
                            // The old collection is cleared before being replaced, which empties
                            // any view still bound to it.
                            if (FilteredDeviceList != null)
                            {
                                FilteredDeviceList.Clear();
                                FilteredDeviceList = null;
                            }
                            FilteredDeviceList = new ObservableCollection<SiteObject>();

                            // With transparent folders enabled, devices from nested folders are
                            // collected and sorted. When that finds nothing, or the option is off,
                            // the list falls back to the folder's direct non-folder children in
                            // their stored order.
                            if (ViewModel.IsTransparentFoldersEnabled)
                                await FindDevicesNested(SelectedSiteObject);

                            if (SelectedSiteObject.SiteObjects.Count > 0)
                            {
                                if (FilteredDeviceList != null)
                                {
                                    if (FilteredDeviceList.Count == 0)
                                        FilteredDeviceList = new ObservableCollection<SiteObject>(SelectedSiteObject.SiteObjects.Where(so => so.IsFolder == false));
                                }
                                else
                                    FilteredDeviceList = new ObservableCollection<SiteObject>(SelectedSiteObject.SiteObjects.Where(so => so.IsFolder == false));

                                SelectedSiteObjectList.ItemsSource = null;
                                ViewModel.SelectedSiteObjects = FilteredDeviceList;
                                // With transparent folders off, the view shows the direct
                                // non-folder children, while the count and the view model use
                                // FilteredDeviceList.
                                if (ViewModel.IsTransparentFoldersEnabled)
                                    SelectedSiteObjectList.ItemsSource = FilteredDeviceList;
                                else
                                    SelectedSiteObjectList.ItemsSource = SelectedSiteObject.SiteObjects.Where(so => so.IsFolder == false);

                                // Example: a folder named Lobby with one device shows Lobby [1
                                // device], and with 0 or 3 devices it shows Lobby [0 devices] or
                                // Lobby [3 devices].
                                int numItems = FilteredDeviceList.Count;
                                if (numItems == 1)
                                    SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name + " [" + numItems.ToString() + " device]";
                                else
                                    SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name + " [" + numItems.ToString() + " devices]";

                                // The first list item's container may not exist yet right after
                                // rebinding. In that case the width is not captured and
                                // RefreshDeviceList is not queued.
                                ListViewItem firstDeviceItem = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
                                if (firstDeviceItem != null)
                                {
                                    CurrentDeviceListItemWidth = firstDeviceItem.ActualWidth;
                                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(RefreshDeviceList), CurrentDeviceListItemWidth);
                                }

                                await UpdateWindowElements();
                                if (AppSettingsDeviceGridColumns.SelectedIndex == 0)
                                {
                                    DiscoveryGridColumns = 24;
                                }
                                // The device list refresh timer is enabled again only when it
                                // exists and the selected folder has children.
                                if (RefreshDeviceListTimer != null)
                                {
                                    RefreshDeviceListTimer.IsEnabled = true;
                                }

                            }
                            else
                            {
                                SelectedSiteObjectList.ItemsSource = null;
                                SiteObjectsListFolderName.Text = SelectedSiteObject.Name;
                            }
                        }
                        else
                        {
                            SelectedSiteObjectList.ItemsSource = null;
                            SiteObjectsListFolderName.Text = SelectedSiteObject.Name;
                        }
                    }
                    else
                    {  // Device Selected in Tree View
                        SelectedDeviceArea.Visibility = Visibility.Visible;
                        SelectedFolderArea.Visibility = Visibility.Hidden;

                        SelectedDeviceName.Text = SelectedSiteObject.Name;
                        SiteLayoutTreeView.ContextMenu = SiteLayoutTreeView.Resources["DeviceContext"] as ContextMenu;
                        SelectedDeviceDataGrid.DataContext = SelectedSiteObject;
                        ViewModel.SelectedDeviceSiteObj = SelectedSiteObject;
                        // Only device type 4 shows the web portal button.
                        if (SelectedSiteObject.DeviceType == 4)
                            OpenWebPortalButton.Visibility = Visibility.Visible;
                        else
                            OpenWebPortalButton.Visibility = Visibility.Hidden;
                    }

                    // LocalConfigDate at DateTime.MinValue counts as having no saved local
                    // configuration, so the local config info is hidden.
                    if (SelectedSiteObject.LocalConfigDate > DateTime.MinValue)
                        LocalConfigInfo.Visibility = Visibility.Visible;
                    else
                        LocalConfigInfo.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        // Handle Site Layout Tree View Right Button Down Event - assign resource based on object selected
        private void SiteLayoutTreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The menu follows the already-selected item, not necessarily the one under the
                // cursor. The SiteObject cast assumes every tree item is a SiteObject.
                if (((TreeView)sender).SelectedItem != null)
                {
                    SiteObject selectedItem = (SiteObject)((TreeView)sender).SelectedItem;
                    if (selectedItem.IsFolder == true)
                    {
                        SiteLayoutTreeView.ContextMenu = SiteLayoutTreeView.Resources["FolderContext"] as ContextMenu;

                        if (selectedItem.SiteObjects != null)
                        {
                            SelectedSiteObjectList.ItemsSource = null;
                            ViewModel.SelectedSiteObjects = new ObservableCollection<SiteObject>(selectedItem.SiteObjects.Where(so => so.IsFolder == false));
                            SelectedSiteObjectList.ItemsSource = selectedItem.SiteObjects.Where(so => so.IsFolder == false);
                        }
                    }
                    else
                    {
                        SiteLayoutTreeView.ContextMenu = SiteLayoutTreeView.Resources["DeviceContext"] as ContextMenu;
                    }
                    ViewModel.SelectedDeviceSiteObj = selectedItem;
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        // Handle Site Layout Tree View Double Click Event - expand folders, connect to devices
        private async void SiteLayoutTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (((TreeView)sender).SelectedItem != null)
            {
                SiteObject selectedItem = (SiteObject)((TreeView)sender).SelectedItem;
                if (selectedItem.IsFolder == true)
                    selectedItem.IsExpanded = !(selectedItem.IsExpanded);
                else
                {
                    selectedItem.IsExpanded = false;
                    if (IsMultiDeviceFirmwareUpdateActive == true)
                        ShowMessageBox("Unable to connect to other devices while a Multi-Device Firmware Update is in progress.", "Device Connection Refused", -1);
                    else
                        await DeviceConnect(false, null);
                }
            }
        }

        #endregion End - Nested Folder Displays

    }
}
