/*
 * Code-behind for the main window's tab switching, device admin commands, time zone selection and
 * firmware update dialog. When the Status or Tools tab is selected, the tab handler refreshes that
 * tab's list and NFC reader state from the view model. Reboot, speaker calibration and factory
 * reset all reset the window to the Devices tab before calling the matching view model command.
 * Firmware updates run in three steps: SelectFirmwareFile_Click picks and, if needed, copies the
 * file or folder; BeginUpdateFirmwareButton_Click confirms it; then either BeginFirmwareUpdate
 * runs for one device or FlagDevices2Update marks devices for MultiDeviceUpdateTimer.
 */
using AutoUpdaterDotNET;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MaterialDesignThemes.Wpf;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using ListView = System.Windows.Controls.ListView;
using Orientation = System.Windows.Controls.Orientation;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {

        /// <summary>
        /// SelectionChanged is a routed event that bubbles up from ComboBoxes, ListViews and other
        /// selectors inside the tabs, so the TabControl check makes the handler act only when the
        /// tab itself changes. It is async void, so its awaits run on the UI thread and any
        /// exception they throw is not caught here.
        /// </summary>
        private async void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //we have navigated to another tab so let us refresh on what we have selected
            if (e.Source is TabControl)
            {
                // this TabControl
                if (StatusTabItem != null && StatusTabItem.IsSelected)
                {
                    // On the Status tab the first section is selected again and its entries are
                    // shown, so the view always opens on section 0 rather than the last section
                    // viewed.
                    if (StatusTreeViewSections.Items.Count > 0)
                    {
                        // ContainerFromIndex returns null when the tree has not yet generated item
                        // containers, so focus and selection are only set once the container
                        // exists.
                        TreeViewItem? tvi = StatusTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (tvi != null)
                        {
                            tvi.Focus();
                            tvi.IsSelected = true;
                        }

                        if (ViewModel.currentStatusData != null)
                        {
                            StatusSectionName.Text = ViewModel.currentStatusData[0].Title;
                            // The old collection is emptied and then replaced by a new one built
                            // from section 0. ItemsSource is set again because it was assigned in
                            // code and still points at the old instance.
                            ViewModel.currentStatusStatus.Clear();
                            ViewModel.currentStatusStatus = new ObservableCollection<StatusStatus>(ViewModel.currentStatusData[0].Status);
                            StatusListView.ItemsSource = ViewModel.currentStatusStatus;
                        }
                    }
                }

                if (ToolsTabItem != null)
                {
                    if (ToolsTabItem.IsSelected)
                    {
                        // The NFC access control template is built only while IsNfcTemplateLoaded
                        // is false. The reader refresh and connection status below still run on
                        // every visit to the tab.
                        if (IsNfcTemplateLoaded == false)
                        {
                            await ViewModel.BuildNfcAccessControlTemplate();
                        }

                        // The reader list is rebuilt on every visit to the Tools tab. If no reader
                        // is found, the warning dialog appears each time the tab is selected.
                        if (RefreshNfcReaders() == false)
                        {
                            await DialogManager.ShowMessageAsync(this, "No NFC Readers Found", "Unable to find an NFC Reader to use.\nEnsure that one of the supported readers are connected to the PC.\nA list of supported NFC readers can be found bu clicking the View Supported Readers button.");
                        }

                        if (ViewModel.NfcConfigData.Count > 0)
                        {
                            NfcConfigTreeViewSections.ToolTip = "Current Configuration Version: " + ViewModel.NfcConfigData[0].Version;
                        }

                        // The status text, icon colour and instructions are chosen only from the
                        // current connection state. NFC_ReaderList.Text is used in the message and
                        // holds the first reader if RefreshNfcReaders just filled the list.
                        if (ViewModel.IsNfcCardReaderConnected())
                        {
                            CardReaderStatusText.Text = "CONNECTED";
                            CardReaderStatusIcon.Text = "\uE73A";
                            CardReaderStatusIcon.Foreground = new SolidColorBrush(Colors.Green);
                            NFC_ConnectionStatus.Text = "Touch an NFC card to the reader...";
                            NFC_ToolInstructions.Text = "INSTRUCTIONS:\nThe attached NFC reader, " + NFC_ReaderList.Text + ", is now connected.\nTouch a MIFARE Classic tag to the card reader to attempt connecting and reading.\nPlease be patient as the tag is being scanned by allowing it to remain in contact with the card reader.";
                        }
                        else
                        {
                            CardReaderStatusText.Text = "Not Connected!";
                            CardReaderStatusIcon.Text = "\uE783";
                            CardReaderStatusIcon.Foreground = new SolidColorBrush(Colors.Red);
                            NFC_ConnectionStatus.Text = "Waiting to connect to an NFC reader...";
                            NFC_ToolInstructions.Text = "INSTRUCTIONS:\nAn NFC reader is currently not connected.  Use the drop down list below to select an appropriate reader and then use the connect button.";
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Fills NFC_ReaderList from ViewModel.FindNfcReaders, selects the first entry and enables
        /// the connect button. It returns true only when at least one reader was found, for example
        /// three readers give three items, index 0 selected and true.
        /// </summary>
        private bool RefreshNfcReaders()
        {
            var bResult = false;

            List<string> readers = ViewModel.FindNfcReaders();
            if (readers.Count > 0)
            {
                NFC_ReaderList.Items.Clear();
                foreach (string s in readers)
                {
                    NFC_ReaderList.Items.Add(s);
                }
                NFC_ReaderList.SelectedIndex = 0;
                btnConnectNfcReader.IsEnabled = true;
                bResult = true;
            }
            else
            {
                // With no readers found, the existing items are not cleared; only the connect
                // button is disabled, so stale names can stay in the list.
                btnConnectNfcReader.IsEnabled = false;
            }

            return bResult;
        }
        /// <summary>
        /// Closes the admin dialog before opening the username and password window. OuterMostGrid
        /// is not re-enabled here.
        /// </summary>
        private void ChangeUserPassAdminButton_Click(Object sender, RoutedEventArgs e)
        {
            AdminDialog.IsOpen = false;
            ShowChangeUsernamePasswordWindow();
        }
        /// <summary>
        /// Asks for confirmation itself and then calls RebootDevice with false so the user is not
        /// asked a second time.
        /// </summary>
        private async void ResetDeviceAdminButton_Click(Object sender, RoutedEventArgs e)
        {
            AdminDialog.IsOpen = false;

            var result = await this.ShowMessageAsync("Reboot Device Confirmation", "You are about to reboot the device remotely.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative);

            if (result != MessageDialogResult.Affirmative)
            {
                // On cancel the main grid is enabled again, because the admin dialog that was open
                // has already been closed.
                OuterMostGrid.IsEnabled = true;
                return;
            }

            await RebootDevice(false);
        }
        /// <summary>
        /// With UsePrompt true, the user must confirm first; declining does nothing further, since
        /// the grid is already enabled and the admin dialog closed. IsAttemptRebootDeviceActive
        /// chooses the path: when true, DeviceReset(true) is sent and the window stays as it is;
        /// otherwise the window is reset to the Devices tab and DeviceReset(false) is called.
        /// </summary>
        private async Task RebootDevice(bool UsePrompt)
        {
            try
            {
                OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;

                bool DoReboot = false;

                if (UsePrompt)
                {
                    var result = await this.ShowMessageAsync("Reboot Device Confirmation", "You are about to reboot the device remotely.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative);

                    if (result == MessageDialogResult.Affirmative)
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
                    if (IsAttemptRebootDeviceActive)
                    {
                        ViewModel.StatusBarMessage = "Sending reboot command to " + ViewModel.SelectedDeviceSiteObj.Name + "...";

                        await ViewModel.DeviceReset(true);
                    }
                    else
                    {

                        // This reset block marks the connection as gone, stops ConnectionTimer,
                        // enables only the Devices and Tools tabs, selects tab 0 and re-enables
                        // discovery. The same sequence appears in Sp2SpeakerCalibration and
                        // FactoryResetDevice, so a change to one should be copied to the others.
                        StatusBarItem2.ToolTip = "Device connection not established";
                        StatusBarItem2.Opacity = 0.10;
                        OuterMostGrid.IsEnabled = true;
                        ConnectionTimer.IsEnabled = false;

                        //Force user back to the Devices Tab
                        DevicesTabItem.IsEnabled = true;
                        ConfigurationTabItem.IsEnabled = false;
                        StatusTabItem.IsEnabled = false;
                        ToolsTabItem.IsEnabled = true;
                        tabControl.SelectedIndex = 0;
                        SiteLayoutGrid.IsEnabled = true;
                        DeviceDiscoveryTimeout.IsEnabled = true;

                        // The device list is refreshed before DeviceReset(false) is awaited, so
                        // the Devices tab is repopulated first. Any exception from either call
                        // goes to the catch below and is logged through ErrorFile.
                        await UpdateDeviceList();

                        await ViewModel.DeviceReset(false);

                        return;
                    }


                }


            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }

        }


        /// <summary>
        /// Resets the window to the Devices tab in the same way as RebootDevice, refreshes the
        /// device list, and then passes CMD unchanged to ViewModel.SpeakerCalibration. It shows no
        /// confirmation of its own.
        /// </summary>
        private async Task Sp2SpeakerCalibration(int CMD)
        {
            try
            {
                OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;



                StatusBarItem2.ToolTip = "Device connection not established";
                StatusBarItem2.Opacity = 0.10;
                OuterMostGrid.IsEnabled = true;
                ConnectionTimer.IsEnabled = false;

                //Force user back to the Devices Tab
                DevicesTabItem.IsEnabled = true;
                ConfigurationTabItem.IsEnabled = false;
                StatusTabItem.IsEnabled = false;
                ToolsTabItem.IsEnabled = true;
                tabControl.SelectedIndex = 0;
                SiteLayoutGrid.IsEnabled = true;
                DeviceDiscoveryTimeout.IsEnabled = true;

                await UpdateDeviceList();

                await ViewModel.SpeakerCalibration(CMD);


            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }


        }


        /// <summary>
        /// Resets the window to the Devices tab and refreshes the device list before awaiting
        /// ViewModel.FactoryReset. It shows no confirmation of its own, and exceptions are logged,
        /// not rethrown.
        /// </summary>
        private async Task FactoryResetDevice()
        {
            try
            {
                OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;

                StatusBarItem2.ToolTip = "Device connection not established";
                StatusBarItem2.Opacity = 0.10;
                OuterMostGrid.IsEnabled = true;
                ConnectionTimer.IsEnabled = false;

                //Force user back to the Devices Tab
                DevicesTabItem.IsEnabled = true;
                ConfigurationTabItem.IsEnabled = false;
                StatusTabItem.IsEnabled = false;
                ToolsTabItem.IsEnabled = true;
                tabControl.SelectedIndex = 0;
                SiteLayoutGrid.IsEnabled = true;
                DeviceDiscoveryTimeout.IsEnabled = true;

                await UpdateDeviceList();

                await ViewModel.FactoryReset();


            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }


        }
        /// <summary>
        /// Closing the admin dialog by cancel re-enables the main grid, undoing the disabled state
        /// it had while the dialog was open.
        /// </summary>
        private void CancelAdminButton_Click(Object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            AdminDialog.IsOpen = false;
        }

        /// <summary>
        /// Replaces the admin dialog with the time zone dialog. The grid stays disabled until that
        /// dialog is closed by Cancel or Set.
        /// </summary>
        private void SetTimezoneTimeAdminButton_Click(Object sender, RoutedEventArgs e)
        {
            AdminDialog.IsOpen = false;
            TimezoneTimeDialog.IsOpen = true;
        }
        private void CancelTimezoneTimeButton_Click(Object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            TimezoneTimeDialog.IsOpen = false;
        }
        /// <summary>
        /// Closes the dialog and asks the view model to apply the region and zone stored by the two
        /// combo handlers below.
        /// </summary>
        private void SetTimeButton_Click(Object sender, RoutedEventArgs e)
        {
            OuterMostGrid.IsEnabled = true;
            TimezoneTimeDialog.IsOpen = false;
            ViewModel.UpdateLocalTimeZoneTime();
        }
        /// <summary>
        /// Stores the chosen region's Name and fills LocalTimezoneCombo with that region's Zone
        /// list. Picking a new region therefore replaces the local zone choices.
        /// </summary>
        private void TimezoneRegionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox? item = sender as ComboBox;
                if (item != null)
                {
                    // SelectedItem is null when the selection is cleared, and that case is
                    // skipped. A bad cast to Regions throws and is logged by the catch.
                    if (item.SelectedItem != null)
                    {
                        ViewModel.SelectedTimeZoneRegion = ((Regions)item.SelectedItem).Name;
                        LocalTimezoneCombo.ItemsSource = ((Regions)item.SelectedItem).Zone;
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }

        }
        /// <summary>
        /// Stores the ZoneName of the chosen local zone. Replacing this combo's ItemsSource after a
        /// region change can raise the event with a null SelectedItem, which is skipped.
        /// </summary>
        private void LocalTimezoneCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox? item = sender as ComboBox;
                if (item != null)
                {

                    if (item.SelectedItem != null)
                    {
                        ViewModel.SelectedLocalTimeZone = ((LocalTimeZone)item.SelectedItem).ZoneName;
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }


        /// <summary>
        /// A right mouse click on the logo with either Ctrl key held opens a fixed folder under the
        /// common application data directory. Without Ctrl, nothing happens.
        /// </summary>
        private void ALDENORLogo_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\GUDA\\";

                // CreateDirectory does nothing if the folder already exists. Calling it first
                // means Process.Start always gets a folder that exists.
                System.IO.Directory.CreateDirectory(folderPath);
                Process.Start(folderPath);
            }
        }



        /// <summary>
        /// The dialog title text decides between multi-device mode and single-device mode.
        /// ViewModel.LocateFirmwareUpdateFile fills ViewModel.FirmwareFilePath with a path, an
        /// empty string, or one of the markers TIMED-OUT or FILE-NOT-FOUND. A remote path is copied
        /// locally before the Begin button is enabled.
        /// </summary>
        private async void SelectFirmwareFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // Both SP2 folder fields are cleared first so that, after this handler, at most
                // one of them is set. BeginFirmwareUpdate uses that to tell the multi-device and
                // single-device cases apart.
                Sp2UpdateFolderSingle = "";
                Sp2UpdateFolderMulti = "";

                if (UpdateFirmwareDialog.IsOpen == true && UpdateFirmwareDialogTitle.Text == "Multi-Device Firmware Update")
                {
                    // The selected target index plus one is passed as the device type. For
                    // example, SelectedIndex 2 passes 3, and no selection (-1) passes 0.
                    await ViewModel.LocateFirmwareUpdateFile(true, FirmwareTargetDevice.SelectedIndex + 1);

                    if (ViewModel.FirmwareFilePath == "TIMED-OUT")
                    {
                        // The update dialog is closed while the message shows and reopened
                        // afterwards, with Begin disabled and the file area hidden.
                        UpdateFirmwareDialog.IsOpen = false;

                        await this.ShowMessageAsync("SP2 Response Timeout", "The SP2 device never responded with the correct update file to use in the selectecd folder.");


                        UpdateFirmwareDialog.IsOpen = true;
                        BeginUpdateFirmwareButton.IsEnabled = false;
                        UpdateFirmwareFileArea.Visibility = Visibility.Hidden;
                        // Resetting the path to an empty string sends the code below into the
                        // branch that hides the file area, instead of treating the marker text as
                        // a path.
                        ViewModel.FirmwareFilePath = "";

                    }
                    else if (ViewModel.FirmwareFilePath == "FILE-NOT-FOUND")
                    {
                        UpdateFirmwareDialog.IsOpen = false;

                        await this.ShowMessageAsync("Error Locating a Valid File", "There was a problem locating an *.LDR file in the selected directory that contains a valid version number.  Please try another folder that contains the versioned SP2 firmware files.");

                        UpdateFirmwareDialog.IsOpen = true;
                        BeginUpdateFirmwareButton.IsEnabled = false;
                        UpdateFirmwareFileArea.Visibility = Visibility.Hidden;
                        ViewModel.FirmwareFilePath = "";

                    }

                    // Target value 6 expects a folder rather than a single file, so the label
                    // wording changes. This matches the folder wording in the confirmation in
                    // BeginUpdateFirmwareButton_Click.
                    if (FirmwareTargetDevice.SelectedIndex + 1 == 6)
                    {
                        UpdateFirmwareFileNameLabel.Text = "Path to Firmware Folder:";
                    }
                    else
                    {
                        UpdateFirmwareFileNameLabel.Text = "Path to Firmware File:";
                    }

                    // The folder is stored before any local copy below, so it keeps the path that
                    // was located rather than the copied one.
                    Sp2UpdateFolderMulti = ViewModel.FirmwareFilePath;

                }
                else
                {

                    // Single-device mode always passes false and 0, whatever target is selected.
                    await ViewModel.LocateFirmwareUpdateFile(false, 0);

                    if (ViewModel.FirmwareFilePath == "TIMED-OUT")
                    {
                        UpdateFirmwareDialog.IsOpen = false;

                        await this.ShowMessageAsync("SP2 Response Timeout", "The SP2 device never responded with the correct update file to use in the selectecd folder.");


                        UpdateFirmwareDialog.IsOpen = true;
                        BeginUpdateFirmwareButton.IsEnabled = false;
                        UpdateFirmwareFileArea.Visibility = Visibility.Hidden;
                        ViewModel.FirmwareFilePath = "";

                    }
                    else if (ViewModel.FirmwareFilePath == "FILE-NOT-FOUND")
                    {
                        UpdateFirmwareDialog.IsOpen = false;

                        await this.ShowMessageAsync("Error Locating a Valid File", "There was a problem locating an *.LDR file in the selected directory that contains a valid version number.  Please try another folder that contains the versioned SP2 firmware files.");

                        UpdateFirmwareDialog.IsOpen = true;
                        BeginUpdateFirmwareButton.IsEnabled = false;
                        UpdateFirmwareFileArea.Visibility = Visibility.Hidden;
                        ViewModel.FirmwareFilePath = "";

                    }

                    if (FirmwareTargetDevice.SelectedIndex + 1 == 6)
                    {
                        UpdateFirmwareFileNameLabel.Text = "Path to Firmware Folder:";
                    }
                    else
                    {
                        UpdateFirmwareFileNameLabel.Text = "Path to Firmware File:";
                    }

                    Sp2UpdateFolderSingle = ViewModel.FirmwareFilePath;

                }


                if (ViewModel.FirmwareFilePath != "")
                {
                    UpdateFirmwareFileArea.Visibility = Visibility.Visible;
                    if (IsFileRemote(ViewModel.FirmwareFilePath) == true)
                    {
                        // Before copying, the abort flag and progress display are reset. Select
                        // and Cancel are disabled so the dialog cannot be restarted or closed
                        // while the copy runs.
                        UserAbortFileTransfer = false;
                        UpdateFirmwareCopyProgress.Value = 0;
                        UpdateFirmwareCopyPercent.Text = "";

                        UpdateFirmwareCopyProgressArea.Visibility = Visibility.Visible;

                        SelectFirmwareFile.IsEnabled = false;
                        CancelUpdateFirmwareButton.IsEnabled = false;
                        UpdateFirmwareFileName.Text = "PLEASE WAIT...Copying the file locally...";
                        IsDownloadInProgress = true;

                        // CopyFileLocally's result replaces the path. An empty result means no
                        // local copy exists, which leads to the not-copied message below.
                        // IsDownloadInProgress is true only while this await is pending.
                        ViewModel.FirmwareFilePath = await CopyFileLocally(ViewModel.FirmwareFilePath);
                        IsDownloadInProgress = false;

                        UpdateFirmwareCopyProgressArea.Visibility = Visibility.Hidden;
                        UpdateFirmwareCopyProgress.Value = 0;
                        UpdateFirmwareCopyPercent.Text = "";

                        SelectFirmwareFile.IsEnabled = true;
                        CancelUpdateFirmwareButton.IsEnabled = true;


                    }

                    if (ViewModel.FirmwareFilePath != "")
                    {
                        UpdateFirmwareFileName.Text = ViewModel.FirmwareFilePath;

                        // In single-device mode Begin follows whether a usable path exists. In
                        // multi-device mode it is decided separately below.
                        if (!IsMultiDeviceFirmwareUpdateActive)
                        {
                            BeginUpdateFirmwareButton.IsEnabled = true;
                        }


                    }
                    else
                    {
                        UpdateFirmwareFileName.Text = "The firmware update file was not copied locally.";
                    }

                }
                else
                {
                    UpdateFirmwareFileArea.Visibility = Visibility.Hidden;
                    UpdateFirmwareFileName.Text = "";

                    if (!IsMultiDeviceFirmwareUpdateActive)
                    {
                        BeginUpdateFirmwareButton.IsEnabled = false;
                    }
                }

                // In multi-device mode Begin is enabled whenever the file name text is not empty.
                // The target index check allows every index from -1 upward.
                if (IsMultiDeviceFirmwareUpdateActive)
                {

                    if ((FirmwareTargetDevice.SelectedIndex + 1 >= 0) && UpdateFirmwareFileName.Text != "")
                    {
                        BeginUpdateFirmwareButton.IsEnabled = true;
                    }
                    else
                    {
                        BeginUpdateFirmwareButton.IsEnabled = false;
                    }


                }


            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Cancelling ends multi-device mode and clears the active device, so a later dialog opens
        /// in a fresh state.
        /// </summary>
        private void CancelUpdateFirmwareButton_Click(Object sender, RoutedEventArgs e)
        {

            IsMultiDeviceFirmwareUpdateActive = false;

            ViewModel.ActiveDeviceUpdating = null;

            OuterMostGrid.IsEnabled = true;
            UpdateFirmwareDialog.IsOpen = false;
        }
        /// <summary>
        /// The dialog is closed for a confirmation whose wording depends on mode and target.
        /// Declining reopens the dialog with its contents unchanged.
        /// </summary>
        private async void BeginUpdateFirmwareButton_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateFirmwareDialog.IsOpen = false;

                MessageDialogResult result;
                // There are three wordings: single device; multi-device with target value 6 (a
                // folder); and multi-device with any other target (a file).
                if (IsMultiDeviceFirmwareUpdateActive == false)
                {
                    result = await this.ShowMessageAsync("CONFIRM SINGLE-DEVICE FIRMWARE UPDATE", "Click OK if you are sure that you want to begin the firmware update process now using the following file.\n\n" + ViewModel.FirmwareFilePath + "\n\nYou can still abort the file transfer process to cancel the update after initiated.", MessageDialogStyle.AffirmativeAndNegative);
                }
                else if (FirmwareTargetDevice.SelectedIndex + 1 == 6)
                {
                    result = await this.ShowMessageAsync("CONFIRM MULTI-DEVICE FIRMWARE UPDATE", "Click OK if you are sure that you want to begin the automatic update of each qualifiying device found using the following folder.\n\n" + ViewModel.FirmwareFilePath + "\n\nThe ABORT ALL button can be used at anytime to cancel the process after intitated.", MessageDialogStyle.AffirmativeAndNegative);
                }
                else
                {
                    result = await this.ShowMessageAsync("CONFIRM MULTI-DEVICE FIRMWARE UPDATE", "Click OK if you are sure that you want to begin the automatic update of each qualifiying device found using the following file.\n\n" + ViewModel.FirmwareFilePath + "\n\nThe ABORT ALL button can be used at anytime to cancel the process after intitated.", MessageDialogStyle.AffirmativeAndNegative);
                }

                if (result != MessageDialogResult.Affirmative)
                {
                    UpdateFirmwareDialog.IsOpen = true;
                    return;
                }


                if (IsMultiDeviceFirmwareUpdateActive == false)
                {
                    // IsFirmwareUpdateStarted blocks a second start while a single-device update
                    // is already under way.
                    if (IsFirmwareUpdateStarted == false)
                    {
                        BeginUpdateFirmwareButton.IsEnabled = false;
                        UpdateFirmwareDialog.IsOpen = false;

                        OuterMostGrid.IsEnabled = true;
                        // Logout and the other admin commands are disabled so they cannot be
                        // started during the transfer.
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

                        ShowDeviceMessage("Initializing Device Firmware Update", "Setting up file transfer protocol.", "Please wait while the device is preparing to receive the firmware file.", 0);

                        ViewModel.StatusBarMessage = "Preparing " + ViewModel.SelectedDeviceSiteObj.Name + " to receive " + ViewModel.FirmwareFilePath + "...";

                        // ActiveDeviceUpdating must be set before BeginFirmwareUpdate runs. That
                        // method reads it and logs an error if it is null.
                        ViewModel.ActiveDeviceUpdating = ViewModel.SelectedDeviceSiteObj;

                        IsFirmwareUpdateStarted = true;

                        // Awaiting a Dispatcher.BeginInvoke operation completes once the delegate
                        // returns. Because BeginFirmwareUpdate is async void, that happens at its
                        // first pending await, not when the transfer finishes.
                        await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginFirmwareUpdateDelegate(BeginFirmwareUpdate));
                    }
                }
                else
                {


                    UpdateFirmwareDialog.IsOpen = false;

                    OuterMostGrid.IsEnabled = true;


                    // A multi-device update starts only when the selected site object is a folder
                    // with children. Otherwise the dialog just closes and nothing is queued.
                    if (ViewModel.SelectedDeviceSiteObj.IsFolder == true && ViewModel.SelectedDeviceSiteObj.SiteObjects.Count > 0)
                    {
                        btnMultiDeviceFirwareUpdate.IsEnabled = false;
                        // The cascading toggle takes the multi-update button's new disabled state,
                        // and site navigation is locked so the selected folder cannot change
                        // during the update.
                        btnToggleCascadingDevices.IsEnabled = btnMultiDeviceFirwareUpdate.IsEnabled;
                        SiteLayoutNavigationArea.IsEnabled = false;
                        // Every qualifying device is flagged before the folder is recorded and
                        // MultiDeviceUpdateTimer is started. DeviceFirmwareUpdateCount is reset to
                        // 0 just after the timer starts.
                        await FlagDevices2Update(ViewModel.SelectedDeviceSiteObj);

                        MultiDeviceUpdateFolder = ViewModel.SelectedDeviceSiteObj;


                        FileTransferAbortAllButton.Visibility = Visibility.Visible;

                        MultiDeviceUpdateTimer.Start();
                        DeviceFirmwareUpdateCount = 0;
                    }


                }



            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }




        }



        /// <summary>
        /// Walks the folder's direct children and resets the update fields of each device that
        /// matches the selected target. Devices that do not match keep their previous fields. Each
        /// recursive call has its own try and catch, so an error inside a subfolder is logged and
        /// the outer loop continues.
        /// </summary>
        private async Task FlagDevices2Update(SiteObject SelectedFolder)
        {
            try
            {


                if (SelectedFolder.SiteObjects != null && SelectedFolder.SiteObjects.Count > 0)
                {
                    foreach (SiteObject so in SelectedFolder.SiteObjects)
                    {
                        if (so.IsFolder == false)
                        {

                            // Target value 6 matches device types 6 and 8, the same pair that
                            // BeginFirmwareUpdate sends through the file-request step.
                            if (FirmwareTargetDevice.SelectedIndex + 1 == 6)
                            {
                                if (so.DeviceType == 6 || so.DeviceType == 8)
                                {
                                    so.FlagForUpdate = true;
                                    so.IsUpdateStarted = false;
                                    so.SkipOver = false;
                                    so.SkipOverCount = 0;
                                    so.UpdateStatusMessage = "Queued for a firmware update.";
                                    so.UpdatePercentage = 0;
                                }
                            }
                            else if (FirmwareTargetDevice.SelectedIndex + 1 == 0 || FirmwareTargetDevice.SelectedIndex + 1 == so.DeviceType)
                            {
                                // A value of 0 comes from no selection (index -1) and flags every
                                // device. Any other value flags only that DeviceType; for example,
                                // index 3 gives 4 and matches only type 4.
                                so.FlagForUpdate = true;
                                so.IsUpdateStarted = false;
                                so.SkipOver = false;
                                so.SkipOverCount = 0;
                                so.UpdateStatusMessage = "Queued for a firmware update.";
                                so.UpdatePercentage = 0;
                            }

                        }
                        else
                        {
                            // Subfolders are searched only when transparent folders are enabled.
                            // Otherwise devices nested deeper than the selected folder are not
                            // flagged.
                            if (ViewModel.IsTransparentFoldersEnabled == true)
                            {
                                await FlagDevices2Update(so);
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }

        }


        /// <summary>
        /// IsBeginFirmwareUpdate stops a second call from overlapping one already running. For
        /// device types 6 and 8 in multi-device mode, it reads a version from the folder's first
        /// LDR file, sends a request, and polls ViewModel.FirmwareFilePath until a file name
        /// arrives or the retries run out. The path is then joined to the folder and sent with
        /// ViewModel.UpdateFirmware.
        /// </summary>
        private async void BeginFirmwareUpdate()
        {
            if (IsBeginFirmwareUpdate == false)
            {
                IsBeginFirmwareUpdate = true;
                try
                {
                    if (ViewModel.ActiveDeviceUpdating != null)
                    {
                        //SP2 devices need to send a firmware update request first
                        if (ViewModel.ActiveDeviceUpdating.DeviceType == 6 || ViewModel.ActiveDeviceUpdating.DeviceType == 8)
                        {

                            string versionNumber = "";
                            string FirmwareFileFolder = "";
                            bool DidTimeout = false;
                            // SelectFirmwareFile_Click leaves only one of the two folder fields
                            // set. Multi-device mode queries the device. Single-device mode uses
                            // the stored folder without a request. Any other combination is only
                            // logged, and the transfer below still runs.
                            if (Sp2UpdateFolderMulti != "" && Sp2UpdateFolderSingle == "")
                            {

                                FirmwareFileFolder = Sp2UpdateFolderMulti;


                                // The pattern matches three or four dot-separated number groups
                                // with an optional capital letter at the end. For example, a file
                                // named "fw_2.10.5B.ldr" gives "2.10.5B"; a name with no match
                                // gives an empty version.
                                var pattern = new Regex(@"(\d+\.)(\d+\.)(\d+\.)?(\d+)[A-Z]?");

                                await SendDebugMessage("The file folder to use is " + FirmwareFileFolder, 2);

                                //Get the file name from the selected file
                                if (Directory.GetFiles(FirmwareFileFolder).Length > 0)
                                {
                                    foreach (string UpdateFilePath in Directory.GetFiles(FirmwareFileFolder))
                                    {
                                        // The extension comparison ignores case. Only the first
                                        // LDR file returned is used, and Directory.GetFiles does
                                        // not guarantee any order.
                                        if (Path.GetExtension(Path.GetFileName(UpdateFilePath)).ToUpper() == ".LDR")
                                        {
                                            await SendDebugMessage("The 1st file in that folder is " + Path.GetFileName(UpdateFilePath), 2);
                                            var match = pattern.Match(Path.GetFileName(UpdateFilePath));
                                            versionNumber = match.Value;
                                            break;
                                        }
                                    }
                                }

                                ViewModel.StatusBarMessage = "Waiting for the device to pass the official file name back (5 seconds max)...";
                                await SendDebugMessage("Waiting for the device to pass the official file name back (5 seconds max)...", 1);
                                // The path is cleared before the request so that the loop below
                                // ends only when FirmwareFilePath is filled in while this method
                                // waits. Each Task.Delay gives the UI thread the chance to do
                                // that.
                                ViewModel.FirmwareFilePath = "";
                                await SendDebugMessage("The version number is " + versionNumber, 2);
                                await ViewModel.Sp2FirmwareUpdateRequest(versionNumber);

                                ViewModel.SecondaryStatusMessage = "Querying the SP2 device for the correct update file to use...";

                                // timeOutCnt counts one-second waits. Once it passes 5 (about 6
                                // seconds), the request is sent again and numTimes goes up. When
                                // numTimes reaches 4, about 24 seconds in and after five requests
                                // in total, the device is marked to be skipped and the loop stops.
                                int numTimes = 0;
                                int timeOutCnt = 0;
                                while (ViewModel.FirmwareFilePath == "")
                                {
                                    if (timeOutCnt > 5)
                                    {
                                        numTimes++;
                                        timeOutCnt = 0;

                                        await SendDebugMessage("*** No reponse after 5 seconds...trying again! ATTEMPT #" + numTimes.ToString() + " ***", 1);

                                        ViewModel.SecondaryStatusMessage = "Querying the SP2 device for the correct update file to use...";
                                        await ViewModel.Sp2FirmwareUpdateRequest(versionNumber);

                                        if (numTimes > 3)
                                        {
                                            DidTimeout = true;

                                            await SendDebugMessage("*** TIMED OUT and SKIPPING OVER!!! ***", 1);

                                            ViewModel.ActiveDeviceUpdating.IsUpdateStarted = false;
                                            ViewModel.ActiveDeviceUpdating.SkipOver = true;
                                            ViewModel.ActiveDeviceUpdating.UpdateStartTime = DateTime.Now;
                                            ViewModel.StatusBarMessage = ">>> Skipping over the device " + ViewModel.ActiveDeviceUpdating.Name + " until it is available to connect and update...";

                                            break;
                                        }
                                    }

                                    await Task.Delay(1000);
                                    timeOutCnt++;
                                }

                            }
                            else if (Sp2UpdateFolderMulti == "" && Sp2UpdateFolderSingle != "")
                            {
                                // In single-device mode no request is sent, so FirmwareFilePath
                                // still holds whatever the dialog left there.
                                FirmwareFileFolder = Sp2UpdateFolderSingle;
                            }
                            else
                            {
                                await SendDebugMessage("ERROR: Problem trying to decide which SP2 folder to use!! ", 2);
                            }


                            if (DidTimeout == false)
                            {
                                // Path.Combine returns its second argument unchanged when that
                                // argument is already rooted. A full path left in FirmwareFilePath
                                // therefore passes through instead of being joined to the folder.
                                await SendDebugMessage(ViewModel.ActiveDeviceUpdating.Name + " is requesting to use file: " + ViewModel.FirmwareFilePath, 1);

                                ViewModel.FirmwareFilePath = Path.Combine(FirmwareFileFolder, ViewModel.FirmwareFilePath);

                                await SendDebugMessage("Attempting to transfer " + ViewModel.FirmwareFilePath + " to " + ViewModel.ActiveDeviceUpdating.Name + "...", 1);

                                await ViewModel.UpdateFirmware();
                            }
                            else
                            {
                                // The skip fields and log message are set again here, but only for
                                // a device still flagged for update. The device is then logged
                                // out, and UpdateStartTime records when the skip began.
                                if (ViewModel.ActiveDeviceUpdating.FlagForUpdate == true)
                                {
                                    ViewModel.ActiveDeviceUpdating.IsUpdateStarted = false;
                                    ViewModel.ActiveDeviceUpdating.SkipOver = true;
                                    ViewModel.ActiveDeviceUpdating.UpdateStartTime = DateTime.Now;
                                    ViewModel.StatusBarMessage = ">>> Skipping over the device " + ViewModel.ActiveDeviceUpdating.Name + " until it is available to connect and update...";
                                    await SendDebugMessage(">>> Skipping over the device " + ViewModel.ActiveDeviceUpdating.Name + " until it is available to connect and update...", 1);
                                    await ViewModel.DeviceLogout();
                                }
                            }

                        }
                        else
                        {
                            // Devices of any other type use the path chosen in the dialog
                            // directly, with no request step.
                            await SendDebugMessage("Attempting to transfer " + ViewModel.FirmwareFilePath + " to " + ViewModel.ActiveDeviceUpdating.Name + "...", 1);

                            //call the update function
                            await ViewModel.UpdateFirmware();
                        }
                    }
                    else
                    {
                        // A null ActiveDeviceUpdating only reports an error in the debug output
                        // and status bar; no transfer is attempted.
                        await SendDebugMessage("ERROR: The details for the device to update was not communicated properly!", 1);
                        ViewModel.StatusBarMessage = "ERROR: The details for the device to update was not communicated properly!";
                    }



                }
                catch (Exception ex)
                {
                    ViewModel.ErrorFile.CaughtErrorMsg(ex);
                }

                // The guard is cleared after the catch, so a failed attempt does not block later
                // calls.
                IsBeginFirmwareUpdate = false;
            }


        }


        /// <summary>
        /// Returns true for a UNC path or a path on a network drive. Null or empty input returns
        /// false. An input that Uri or DriveInfo rejects throws to the caller; in
        /// SelectFirmwareFile_Click that is the handler's catch.
        /// </summary>
        internal static bool IsFileRemote(string FilePath)
        {
            bool FileIsRemote = false;

            if (!String.IsNullOrEmpty(FilePath))
            {
                // The Uri constructor accepts absolute paths such as "C:\fw\a.ldr" and
                // "\\server\share\a.ldr". IsUnc is true only for the second kind.
                Uri localPath = new Uri(FilePath);
                if (localPath.IsUnc)
                {
                    FileIsRemote = true;
                }
                else
                {
                    // A local path that is not UNC is checked by drive type, so a mapped network
                    // drive letter also counts as remote.
                    DriveInfo di = new DriveInfo(FilePath);
                    if (di.DriveType == DriveType.Network)
                    {
                        FileIsRemote = true;
                    }
                }
            }

            return FileIsRemote;
        }


    }




}
