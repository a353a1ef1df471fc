/*
 * Event handlers for the main window's administrator tools, which send maintenance commands to the
 * selected device and run file transfers to and from it. Most handlers close AdminDialog and
 * re-enable OuterMostGrid first. They then either ask for confirmation and call a view-model or
 * window method, or open a secondary dialog for entry-station graphics, snapshot download,
 * diagnostic logs, WAV upload or CSR creation. File and folder pickers go through the view model's
 * Locate* methods, and an empty-string path means nothing was chosen. Remote files are copied
 * locally with CopyFileLocally before use. Starting a transfer sets an Is*Started flag against a
 * second start, disables the other admin buttons, shows a device message and hands the work to the
 * view model.
 */
using AutoUpdaterDotNET;
using LibVLCSharp.Shared;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MaterialDesignThemes.Wpf;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using UniversalDeviceApplication.ViewModels;
using static System.Net.Mime.MediaTypeNames;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : MetroWindow
    { 
        /// <summary>
        /// Shows the message and stack trace of CurrentCriticalError, which is dereferenced
        /// directly, so it has to be set before the shield's More Info button can be clicked.
        /// </summary>
        private async void MoreInfoProcessingShield_Click(object sender, RoutedEventArgs e)
        {
            await this.ShowMessageAsync("Recurring Critical Error Message", CurrentCriticalError.Message + "\n\n" + CurrentCriticalError.StackTrace);
        }

        private async void ClearUserPinsAdminButton_Click(object sender, RoutedEventArgs e)
        {
            // Any exception, including one from the view-model call, is passed to
            // ErrorFile.CaughtErrorMsg instead of escaping this async void handler.
            try
            {
                // The admin dialog is closed and the window re-enabled before the confirmation
                // appears, so the message dialog is shown over a usable window.
                this.OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;
                // Only Affirmative continues; Negative, or closing the dialog, sends nothing to
                // the device.
                if (await this.ShowMessageAsync("Clear User PINs Confirmation", "You are about to clear all the saved User PINs in this device.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                {
                    // The status text is set before the await so it stays visible while
                    // ClearUserPins is in flight.
                    ViewModel.StatusBarMessage = "Sending clear user PINs command to " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                    await ViewModel.ClearUserPins();
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Rebuilds the graphics dialog from the paths the view model still holds from an earlier
        /// visit, so previously chosen images reappear without a new pick.
        /// </summary>
        private void EntryStationGraphicsAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AdminDialog.IsOpen = false;
                // An empty string is the "no file" value throughout this file; the path is
                // compared with "" and never checked for null.
                if (ViewModel.EntryStationLandscapeImagePath != "")
                {
                    ESlandscapeFileArea.Visibility = Visibility.Visible;
                    ESlandscapeFileName.Text = ViewModel.EntryStationLandscapeImagePath;
                    // Either image alone is enough to enable Begin, because each non-empty branch
                    // sets it to true independently.
                    BeginEntryStationGraphicsButton.IsEnabled = true;
                }
                else
                {
                    ESlandscapeFileArea.Visibility = Visibility.Hidden;
                    ESlandscapeFileName.Text = "";
                }
                if (ViewModel.EntryStationPortraitImagePath != "")
                {
                    ESportraitFileArea.Visibility = Visibility.Visible;
                    ESportraitFileName.Text = ViewModel.EntryStationPortraitImagePath;
                    BeginEntryStationGraphicsButton.IsEnabled = true;
                }
                else
                {
                    ESportraitFileArea.Visibility = Visibility.Hidden;
                    ESportraitFileName.Text = "";
                }
                // Begin is disabled only when both paths are empty, for example landscape "" and
                // portrait "" gives false, but landscape "" with a portrait path leaves it
                // enabled.
                if (ViewModel.EntryStationLandscapeImagePath == "" && ViewModel.EntryStationPortraitImagePath == "") { BeginEntryStationGraphicsButton.IsEnabled = false; }
                EntryStationGraphicsDialog.IsOpen = true;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Lets the user pick a landscape image, copies it locally if it is remote, shows its size
        /// and a warning on a non-800×75 size, and then resynchronises both file areas from the
        /// view-model paths.
        /// </summary>
        private async void SelectESlandscapeFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // LocateESlandscapeFile sets EntryStationLandscapeImagePath, which is read right
                // after the await.
                await ViewModel.LocateESlandscapeFile();
                if (ViewModel.EntryStationLandscapeImagePath != "")
                {
                    ESlandscapeFileArea.Visibility = Visibility.Visible;
                    // While a remote file is copied, the picker and Cancel are disabled so the
                    // user can neither start another pick nor close the dialog mid-copy.
                    if (IsFileRemote(ViewModel.EntryStationLandscapeImagePath))
                    {
                        SelectESlandscapeFile.IsEnabled = false;
                        CancelEntryStationGraphicsButton.IsEnabled = false;
                        ESlandscapeFileName.Text = "PLEASE WAIT...Copying the file locally...";
                        // The copy result replaces the stored path, so later steps and the upload
                        // use the local copy. An empty result falls through to the resync below.
                        ViewModel.EntryStationLandscapeImagePath = await CopyFileLocally(ViewModel.EntryStationLandscapeImagePath);
                        SelectESlandscapeFile.IsEnabled = true;
                        CancelEntryStationGraphicsButton.IsEnabled = true;
                    }
                    // This is re-checked because the copy above may have left the path empty.
                    if (ViewModel.EntryStationLandscapeImagePath != "")
                    {
                        ESlandscapeFileName.Text = ViewModel.EntryStationLandscapeImagePath;
                        BeginEntryStationGraphicsButton.IsEnabled = true;
                        // The image is decoded from the path through a Uri to read its pixel size.
                        // An invalid image throws here and ends up in the catch.
                        BitmapImage selectedImage = new BitmapImage(new Uri(ViewModel.EntryStationLandscapeImagePath));
                        ESlandscapeImageDimensions.Text = selectedImage.PixelWidth.ToString() + " pixels wide by " + selectedImage.PixelHeight.ToString() + " pixels high";
                        ESlandscapeImage.Source = selectedImage;
                        // The warning appears unless the size is exactly 800 by 75. For example,
                        // 800×80 or 799×75 both show it.
                        if (selectedImage.PixelWidth != 800 || selectedImage.PixelHeight != 75) { ESlandscapeImageWarning.Visibility = Visibility.Visible; } else { ESlandscapeImageWarning.Visibility = Visibility.Hidden; }
                    }
                }
                else
                {
                    ESlandscapeFileArea.Visibility = Visibility.Hidden;
                    ESlandscapeFileName.Text = "";
                }
                // The resync hides the area and clears the "PLEASE WAIT" text when the copy
                // yielded an empty path. It also restores the portrait area and the Begin button
                // state.
                if (ViewModel.EntryStationLandscapeImagePath != "")
                {
                    ESlandscapeFileArea.Visibility = Visibility.Visible;
                    ESlandscapeFileName.Text = ViewModel.EntryStationLandscapeImagePath;
                    BeginEntryStationGraphicsButton.IsEnabled = true;
                }
                else
                {
                    ESlandscapeFileArea.Visibility = Visibility.Hidden;
                    ESlandscapeFileName.Text = "";
                }
                if (ViewModel.EntryStationPortraitImagePath != "")
                {
                    ESportraitFileArea.Visibility = Visibility.Visible;
                    ESportraitFileName.Text = ViewModel.EntryStationPortraitImagePath;
                    BeginEntryStationGraphicsButton.IsEnabled = true;
                }
                else
                {
                    ESportraitFileArea.Visibility = Visibility.Hidden;
                    ESportraitFileName.Text = "";
                }
                // This is the final guard: with both paths empty, Begin ends up disabled whatever
                // the branches above set.
                if (ViewModel.EntryStationLandscapeImagePath == "" && ViewModel.EntryStationPortraitImagePath == "") { BeginEntryStationGraphicsButton.IsEnabled = false; }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Portrait counterpart of the landscape picker. It handles empty results inside its own
        /// else branches and does not run a trailing resync block.
        /// </summary>
        private async void SelectESportraitFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.LocateESportraitFile();
                if (ViewModel.EntryStationPortraitImagePath != "")
                {
                    ESportraitFileArea.Visibility = Visibility.Visible;
                    if (IsFileRemote(ViewModel.EntryStationPortraitImagePath))
                    {
                        SelectESportraitFile.IsEnabled = false;
                        CancelEntryStationGraphicsButton.IsEnabled = false;
                        ESportraitFileName.Text = "PLEASE WAIT...Copying the file locally...";
                        // The local copy's path replaces the remote path in the view model, as in
                        // the landscape picker.
                        ViewModel.EntryStationPortraitImagePath = await CopyFileLocally(ViewModel.EntryStationPortraitImagePath);
                        SelectESportraitFile.IsEnabled = true;
                        CancelEntryStationGraphicsButton.IsEnabled = true;
                    }
                    if (ViewModel.EntryStationPortraitImagePath != "")
                    {
                        ESportraitFileName.Text = ViewModel.EntryStationPortraitImagePath;
                        BeginEntryStationGraphicsButton.IsEnabled = true;
                        BitmapImage selectedImage = new BitmapImage(new Uri(ViewModel.EntryStationPortraitImagePath));
                        ESportraitImageDimensions.Text = selectedImage.PixelWidth.ToString() + " pixels wide by " + selectedImage.PixelHeight.ToString() + " pixels high";
                        ESportraitImage.Source = selectedImage;
                        // The portrait image is expected to be exactly 480 by 75; any other size,
                        // such as 480×80, shows the warning.
                        if (selectedImage.PixelWidth != 480 || selectedImage.PixelHeight != 75) { ESportraitImageWarning.Visibility = Visibility.Visible; } else { ESportraitImageWarning.Visibility = Visibility.Hidden; }
                    }
                    else
                    {
                        // This branch is reached when the copy returned an empty path. It hides
                        // the area that was made visible above.
                        ESportraitFileArea.Visibility = Visibility.Hidden;
                        ESportraitFileName.Text = "";
                        if (ViewModel.EntryStationLandscapeImagePath == "" && ViewModel.EntryStationPortraitImagePath == "") { BeginEntryStationGraphicsButton.IsEnabled = false; }
                    }
                }
                else
                {
                    ESportraitFileArea.Visibility = Visibility.Hidden;
                    ESportraitFileName.Text = "";
                    if (ViewModel.EntryStationLandscapeImagePath == "" && ViewModel.EntryStationPortraitImagePath == "") { BeginEntryStationGraphicsButton.IsEnabled = false; }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// The IsEntryStationGraphicsUpdateStarted flag makes repeated clicks start only one
        /// update. Nothing in this handler sets it back to false.
        /// </summary>
        private async void BeginEntryStationGraphicsButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsEntryStationGraphicsUpdateStarted == false)
            {
                IsEntryStationGraphicsUpdateStarted = true;
                BeginEntryStationGraphicsButton.IsEnabled = false;
                EntryStationGraphicsDialog.IsOpen = false;
                this.OuterMostGrid.IsEnabled = true;
                // Logout and every admin action are disabled for the duration of the update. None
                // of them is re-enabled in this handler.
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
                ShowDeviceMessage("Initializing Entry Station Graphics Update", "Setting up file transfer protocol.", "Please wait while the device is preparing to receive the custom images.", 0);
                ViewModel.StatusBarMessage = "Preparing " + ViewModel.SelectedDeviceSiteObj.Name + " to receive custom images...";
                // The start is queued through the Dispatcher at Normal priority, so the UI changes
                // above get processed first. The await ends when BeginUpdateEntryStationGraphics
                // first yields, not when the update finishes, because that method is async void.
                await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginUpdateEntryStationGraphicsDelegate(BeginUpdateEntryStationGraphics));
            }
        }

        /// <summary>
        /// A parameterless delegate type so BeginUpdateEntryStationGraphics can be passed to
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void BeginUpdateEntryStationGraphicsDelegate();
        /// <summary>
        /// As an async void method it returns to the dispatcher at its first await. Exceptions from
        /// UpdateEntryStationGraphicsStart are not caught here.
        /// </summary>
        private async void BeginUpdateEntryStationGraphics()
        {
            await ViewModel.UpdateEntryStationGraphicsStart();
        }

        /// <summary>
        /// Cancel closes the dialog but keeps both image paths in the view model, so reopening the
        /// dialog shows the same selection.
        /// </summary>
        private void CancelEntryStationGraphicsButton_Click(object sender, RoutedEventArgs e)
        {
            this.OuterMostGrid.IsEnabled = true;
            EntryStationGraphicsDialog.IsOpen = false;
            EntryStationGraphicsAdminButton.IsEnabled = true;
        }

        private async void ESlandscapeImageWarning_Click(object sender, RoutedEventArgs e)
        {
            // The graphics dialog is closed while the warning is shown and reopened afterwards
            // with its selection still in place.
            EntryStationGraphicsDialog.IsOpen = false;
            // The recommended size in this text matches the 800×75 check in
            // SelectESlandscapeFile_Click.
            await this.ShowMessageAsync("Non-conforming Image Size Warning", "It is recommended to use an image that is exactly 800 pixels wide by 75 pixels high to prevent image distortion or misplacement.");
            EntryStationGraphicsDialog.IsOpen = true;
        }

        private async void ESportraitImageWarning_Click(object sender, RoutedEventArgs e)
        {
            EntryStationGraphicsDialog.IsOpen = false;
            // The recommended size in this text matches the 480×75 check in
            // SelectESportraitFile_Click.
            await this.ShowMessageAsync("Non-conforming Image Size Warning", "It is recommended to use an image that is exactly 480 pixels wide by 75 pixels high to prevent image distortion or misplacement.");
            EntryStationGraphicsDialog.IsOpen = true;
        }

        private void RemoveESlandscapeFile_Click(object sender, RoutedEventArgs e)
        {
            ESlandscapeFileArea.Visibility = Visibility.Hidden;
            ESlandscapeFileName.Text = "";
            // Clearing the view-model path as well as the UI keeps a later reopen of the dialog
            // from restoring the removed file.
            ViewModel.EntryStationLandscapeImagePath = "";
            // After removing the landscape file, Begin stays enabled only if a portrait path
            // remains.
            if (ViewModel.EntryStationLandscapeImagePath == "" && ViewModel.EntryStationPortraitImagePath == "") { BeginEntryStationGraphicsButton.IsEnabled = false; }
        }

        private void RemoveESportraitFile_Click(object sender, RoutedEventArgs e)
        {
            ESportraitFileArea.Visibility = Visibility.Hidden;
            ESportraitFileName.Text = "";
            ViewModel.EntryStationPortraitImagePath = "";
            if (ViewModel.EntryStationLandscapeImagePath == "" && ViewModel.EntryStationPortraitImagePath == "") { BeginEntryStationGraphicsButton.IsEnabled = false; }
        }

        /// <summary>
        /// Opens the snapshot dialog and shows the folder remembered in SnapshotDownloadPath. Begin
        /// is enabled only when that folder is set.
        /// </summary>
        private void DownloadVideoSnapshotsAdminButton_Click(object sender, RoutedEventArgs e)
        {
            this.OuterMostGrid.IsEnabled = true;
            AdminDialog.IsOpen = false;
            DownloadVideoSnapshotsDialog.IsOpen = true;
            if (ViewModel.SnapshotDownloadPath != "")
            {
                DVSFolderArea.Visibility = Visibility.Visible;
                DVSFolder.Text = ViewModel.SnapshotDownloadPath;
                BeginDVSButton.IsEnabled = true;
            }
            else
            {
                DVSFolderArea.Visibility = Visibility.Hidden;
                // "EMPTY" is placeholder text only; the area holding it is hidden in this branch.
                DVSFolder.Text = "EMPTY";
                BeginDVSButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// An async void wrapper that starts the snapshot download. A caller cannot await its
        /// completion or catch its exceptions.
        /// </summary>
        private async void BeginSnapshotDownload()
        {
            await ViewModel.SnapshotDownloadStart();
        }

        /// <summary>
        /// An async void wrapper for the diagnostic logs download, with the same fire-and-forget
        /// behaviour as BeginSnapshotDownload.
        /// </summary>
        private async void BeginDiagnosticLogsDownload()
        {
            await ViewModel.DiagnosticLogsDownloadStart();
        }

        /// <summary>
        /// An async void wrapper for the CSR file download, with the same fire-and-forget behaviour
        /// as the other wrappers.
        /// </summary>
        private async void BeginCsrFileDownload()
        {
            await ViewModel.CsrFileDownloadStart();
        }

        /// <summary>
        /// Any change of firmware target discards the chosen firmware path and disables Begin, so a
        /// file picked for one target is never used with another.
        /// </summary>
        private void FirmwareTargetDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModel.FirmwareFilePath = "";
            UpdateFirmwareFileArea.Visibility = Visibility.Hidden;
            UpdateFirmwareFileName.Text = "";
            BeginUpdateFirmwareButton.IsEnabled = false;
            // SelectedIndex + 1 == 6 matches only the sixth entry (index 5). For that target the
            // picker asks for a folder instead of a file.
            if (FirmwareTargetDevice.SelectedIndex + 1 == 6)
            {
                SelectFirmwareFile.Content = "Locate Firmware Update Folder...";
            }
            else
            {
                SelectFirmwareFile.Content = "Locate Firmware Update File...";
            }
        }

        /// <summary>
        /// Looks up the site object with the given IP address and connects to the first match.
        /// </summary>
        private async void HandleConnect2IpAddress(string IpAddressArg)
        {
            // The result list is cleared first, so a stale result from an earlier search is not
            // taken as a match.
            ViewModel.SiteObjectsFound = null;
            await ViewModel.FindSiteObject(-1, ViewModel.SiteLayout, "", "", IpAddressArg, false);
            // A null list and an empty list both lead to the same "Device Not Found" message.
            if (ViewModel.SiteObjectsFound != null)
            {
                if (ViewModel.SiteObjectsFound.Count > 0)
                {
                    // With several matches, only the first one, at index 0, is selected and
                    // connected.
                    ViewModel.SelectedDeviceSiteObj = ViewModel.SiteObjectsFound[0];
                    await DeviceConnect(false, null);
                }
                else
                {
                    await this.ShowMessageAsync("Device Not Found!", "The device at IP address " + IpAddressArg + " could not be found!");
                }
            }
            else
            {
                await this.ShowMessageAsync("Device Not Found!", "The device at IP address " + IpAddressArg + " could not be found!");
            }
        }

        /// <summary>
        /// Moving the mouse over the processing shield dismisses it only when its dismiss button
        /// reads exactly "AUTO-RESUME ENABLED". Any other content leaves the shield up.
        /// </summary>
        private async void ProcessingShield_MouseMove(object sender, MouseEventArgs e)
        {
            if ((string)DismissProcessingShield.Content == "AUTO-RESUME ENABLED")
            {
                if (IsMulticastStopped)
                {
                    // FindDevices is awaited before IsMulticastStopped is cleared, so the flag
                    // changes only after discovery has restarted without throwing.
                    await FindDevices();
                    IsMulticastStopped = false;
                    // The toggle button is put back to its running look, which offers to pause the
                    // multicast client.
                    btnToggleMulticast.Background = new SolidColorBrush(Color.FromRgb(178, 34, 34));
                    btnToggleMulticast.Content = "\uE769";
                    btnToggleMulticast.ToolTip = "Pause the Multicast Client";
                }
                MoreInfoProcessingShield.Visibility = Visibility.Hidden;
                ProcessingShield.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The folder area is shown even when no folder was chosen. In that case it shows an empty
        /// string and Begin is disabled.
        /// </summary>
        private async void SelectDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.LocateSnapshotDownloadDirectory();
            BeginDVSButton.IsEnabled = ViewModel.SnapshotDownloadPath != "";
            DVSFolderArea.Visibility = Visibility.Visible;
            DVSFolder.Text = ViewModel.SnapshotDownloadPath;
        }

        /// <summary>
        /// Starts the snapshot download once. IsDownloadInProgress is set alongside the per-task
        /// flag, and neither flag is cleared in this handler.
        /// </summary>
        private async void BeginDVSButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsSnapshotDownloadStarted == false)
            {
                DownloadVideoSnapshotsDialog.IsOpen = false;
                IsSnapshotDownloadStarted = true;
                IsDownloadInProgress = true;
                this.OuterMostGrid.IsEnabled = true;
                ResetDeviceAdminButton.IsEnabled = false;
                FirmwareUpdateAdminButton.IsEnabled = false;
                SP2MutualConfigAdminButton.IsEnabled = false;
                EntryStationGraphicsAdminButton.IsEnabled = false;
                DownloadVideoSnapshotsAdminButton.IsEnabled = false;
                DownloadDiagnosticLogsAdminButton.IsEnabled = false;
                UploadWavAdminButton.IsEnabled = false;
                CreateCsrAdminButton.IsEnabled = false;
                ImportCertAdminButton.IsEnabled = false;
                ShowDeviceMessage("Initializing Snapshot Download", "Setting up file transfer protocol.", "Please wait while the device is preparing to send the snapshot images.", 0);
                ViewModel.StatusBarMessage = ViewModel.SelectedDeviceSiteObj.Name + " is preparing to send snapshot images...";
                // Unlike the graphics and WAV uploads, the view-model call here is awaited
                // directly rather than queued through the Dispatcher.
                await ViewModel.InitiateSnapshotDownload();
            }
        }

        /// <summary>
        /// Cancel re-enables the snapshot admin button but keeps SnapshotDownloadPath for the next
        /// time the dialog opens.
        /// </summary>
        private void CancelDVSButton_Click(object sender, RoutedEventArgs e)
        {
            this.OuterMostGrid.IsEnabled = true;
            DownloadVideoSnapshotsAdminButton.IsEnabled = true;
            DownloadVideoSnapshotsDialog.IsOpen = false;
        }

        /// <summary>
        /// The three speaker-calibration handlers differ only in their wording and in the command
        /// code passed to Sp2SpeakerCalibration.
        /// </summary>
        private async void SpkrCalibAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;
                if (await this.ShowMessageAsync("Speaker Calibration Confirmation", "The " + ViewModel.SelectedDeviceSiteObj.Name + " device is about to receive a command to calibrate the speaker.  Click OK to initiate the Speaker Calibration process now.", MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                {
                    ViewModel.StatusBarMessage = "Sending Speaker Calibration command to " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                    // The enum command code is cast to ushort, the parameter type that
                    // Sp2SpeakerCalibration takes.
                    await Sp2SpeakerCalibration((ushort)Models.CommandsCodes.CMD_SPEAKERCALIBRATION);
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private async void SpkrCalibAAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;
                if (await this.ShowMessageAsync("Speaker Calibration [A] Confirmation", "The " + ViewModel.SelectedDeviceSiteObj.Name + " device is about to receive a command to calibrate the speaker.  Click OK to initiate the Speaker Calibration [A] process now.", MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                {
                    ViewModel.StatusBarMessage = "Sending Speaker Calibration [A] command to " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                    // The [A] variant sends CMD_SPEAKERCALIBRATION_A.
                    await Sp2SpeakerCalibration((ushort)Models.CommandsCodes.CMD_SPEAKERCALIBRATION_A);
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private async void SpkrCalibBAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;
                if (await this.ShowMessageAsync("Speaker Calibration [B] Confirmation", "The " + ViewModel.SelectedDeviceSiteObj.Name + " device is about to receive a command to calibrate the speaker.  Click OK to initiate the Speaker Calibration [B] process now.", MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                {
                    ViewModel.StatusBarMessage = "Sending Speaker Calibration [B] command to " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                    // The [B] variant sends CMD_SPEAKERCALIBRATION_B.
                    await Sp2SpeakerCalibration((ushort)Models.CommandsCodes.CMD_SPEAKERCALIBRATION_B);
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// The factory reset is sent only after the user confirms a dialog that states the reset
        /// cannot be halted or reversed.
        /// </summary>
        private async void FactoryResetAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.OuterMostGrid.IsEnabled = true;
                AdminDialog.IsOpen = false;
                if (await this.ShowMessageAsync("Factory Reset Confirmation", "The " + ViewModel.SelectedDeviceSiteObj.Name + " device is about to be reset back to factory defaults.  Click OK to initiate the factory reset process now. \n\nWARNING: This action cannot be halted or reversed!", MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                {
                    ViewModel.StatusBarMessage = "Sending Factory Reset command to " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                    await FactoryResetDevice();
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Opens the diagnostic logs dialog, following the same pattern as the snapshot dialog but
        /// using DiagnosticLogsDownloadPath.
        /// </summary>
        private void DownloadDiagnosticLogsAdminButton_Click(object sender, RoutedEventArgs e)
        {
            this.OuterMostGrid.IsEnabled = true;
            AdminDialog.IsOpen = false;
            DownloadDiagnosticLogsDialog.IsOpen = true;
            if (ViewModel.DiagnosticLogsDownloadPath != "")
            {
                DDLFolderArea.Visibility = Visibility.Visible;
                DDLFolder.Text = ViewModel.DiagnosticLogsDownloadPath;
                BeginDDLButton.IsEnabled = true;
            }
            else
            {
                DDLFolderArea.Visibility = Visibility.Hidden;
                DDLFolder.Text = "EMPTY";
                BeginDDLButton.IsEnabled = false;
            }
        }

        private async void SelectDDLDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            // LocateDiagnosicLogsDownloadDirectory sets DiagnosticLogsDownloadPath, and Begin is
            // enabled only if that path is non-empty.
            await ViewModel.LocateDiagnosicLogsDownloadDirectory();
            BeginDDLButton.IsEnabled = ViewModel.DiagnosticLogsDownloadPath != "";
            DDLFolderArea.Visibility = Visibility.Visible;
            DDLFolder.Text = ViewModel.DiagnosticLogsDownloadPath;
        }

        /// <summary>
        /// Cancel closes the dialog and keeps the chosen folder for the next time the dialog opens.
        /// </summary>
        private void CancelDDLButton_Click(object sender, RoutedEventArgs e)
        {
            this.OuterMostGrid.IsEnabled = true;
            DownloadDiagnosticLogsDialog.IsOpen = false;
        }

        /// <summary>
        /// Starts the diagnostic logs download once, setting its own flag and IsDownloadInProgress,
        /// then hands over to the view model.
        /// </summary>
        private async void BeginDDLButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsDiagnosticLogsDownloadStarted == false)
            {
                DownloadDiagnosticLogsDialog.IsOpen = false;
                IsDiagnosticLogsDownloadStarted = true;
                IsDownloadInProgress = true;
                this.OuterMostGrid.IsEnabled = true;
                ResetDeviceAdminButton.IsEnabled = false;
                FirmwareUpdateAdminButton.IsEnabled = false;
                SP2MutualConfigAdminButton.IsEnabled = false;
                EntryStationGraphicsAdminButton.IsEnabled = false;
                DownloadVideoSnapshotsAdminButton.IsEnabled = false;
                DownloadDiagnosticLogsAdminButton.IsEnabled = false;
                UploadWavAdminButton.IsEnabled = false;
                CreateCsrAdminButton.IsEnabled = false;
                ImportCertAdminButton.IsEnabled = false;
                ShowDeviceMessage("Initializing Diagnostic Logs Download", "Setting up file transfer protocol.", "Please wait while the device is preparing to send the diagnostic log files.", 0);
                ViewModel.StatusBarMessage = ViewModel.SelectedDeviceSiteObj.Name + " is preparing to send diagnostic log files...";
                await ViewModel.InitiateDiagnosticLogsDownload();
            }
        }

        /// <summary>
        /// Unlike the graphics dialog, the WAV dialog starts fresh on every open. The path is
        /// cleared and IsWavFileUploadStarted is reset, so a new upload can begin after an earlier
        /// one.
        /// </summary>
        private void UploadWavAdminButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AdminDialog.IsOpen = false;
                ViewModel.WavFilePath = "";
                IsWavFileUploadStarted = false;
                SelectWavFile.IsEnabled = true;
                WavFileArea.Visibility = Visibility.Hidden;
                WavFileName.Text = "";
                BeginUploadWavFileButton.IsEnabled = false;
                UploadWavFileDialog.IsOpen = true;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// The started flag guards against repeated clicks, as in the graphics upload. Logout and
        /// the admin buttons are disabled while the upload runs.
        /// </summary>
        private async void BeginUploadWavFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsWavFileUploadStarted == false)
            {
                IsWavFileUploadStarted = true;
                BeginUploadWavFileButton.IsEnabled = false;
                UploadWavFileDialog.IsOpen = false;
                this.OuterMostGrid.IsEnabled = true;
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
                ShowDeviceMessage("Initializing Wav File Upload", "Setting up file transfer protocol.", "Please wait while the device is preparing to receive the Wav file.", 0);
                // The status bar shows the full WAV path, which is the local copy if the chosen
                // file was remote.
                ViewModel.StatusBarMessage = "Preparing " + ViewModel.SelectedDeviceSiteObj.Name + " to receive " + ViewModel.WavFilePath + "...";
                // The upload is queued through the Dispatcher like the graphics update, so the
                // await returns at BeginWavFileUpload's first await.
                await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new BeginWavFileUploadDelegate(BeginWavFileUpload));
            }
        }

        private delegate void BeginWavFileUploadDelegate();
        private async void BeginWavFileUpload()
        {
            await ViewModel.UploadWavFileStart();
        }

        private void CancelUploadWavFileButton_Click(object sender, RoutedEventArgs e)
        {
            this.OuterMostGrid.IsEnabled = true;
            UploadWavFileDialog.IsOpen = false;
        }

        /// <summary>
        /// Follows the same pick-then-copy-if-remote flow as the image pickers. Begin is enabled
        /// only when a non-empty local path results.
        /// </summary>
        private async void SelectWavFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.LocateWavFile();
                if (ViewModel.WavFilePath != "")
                {
                    WavFileArea.Visibility = Visibility.Visible;
                    if (IsFileRemote(ViewModel.WavFilePath))
                    {
                        SelectWavFile.IsEnabled = false;
                        CancelUploadWavFileButton.IsEnabled = false;
                        WavFileName.Text = "PLEASE WAIT...Copying the file locally...";
                        // If the copy returns an empty path, the area stays visible with the
                        // "PLEASE WAIT" text and Begin stays disabled.
                        ViewModel.WavFilePath = await CopyFileLocally(ViewModel.WavFilePath);
                        SelectWavFile.IsEnabled = true;
                        CancelUploadWavFileButton.IsEnabled = true;
                    }
                    if (ViewModel.WavFilePath != "")
                    {
                        WavFileName.Text = ViewModel.WavFilePath;
                        BeginUploadWavFileButton.IsEnabled = true;
                    }
                }
                else
                {
                    WavFileArea.Visibility = Visibility.Hidden;
                    WavFileName.Text = "";
                    BeginUploadWavFileButton.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Opens the device's web portal at https on port 8081. A null or empty IP address does
        /// nothing, and a failure to start the process is logged.
        /// </summary>
        private void OpenWebPortalButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ViewModel.SelectedDeviceSiteObj.IPaddress != null && ViewModel.SelectedDeviceSiteObj.IPaddress != "")
                {
                    System.Diagnostics.Process.Start("https://" + ViewModel.SelectedDeviceSiteObj.IPaddress + ":8081");
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Prepares the CSR dialog. It first asks the device whether a CSR file already exists and
        /// offers to download it before showing the dialog.
        /// </summary>
        private async void CreateCsrAdminButton_Click(object sender, RoutedEventArgs e)
        {
            AdminDialog.IsOpen = false;
            Mouse.OverrideCursor = Cursors.Wait;
            // Generate is disabled and Download hidden before the check, so neither can be used
            // until the check and the later validation have run.
            GenerateCsrButton.IsEnabled = false;
            DownloadCsrButton.Visibility = Visibility.Hidden;
            ViewModel.StatusBarMessage = "Checking for an existing CSR file on the device...";
            // The status message is also sent as a debug message with level 1.
            await SendDebugMessage(ViewModel.StatusBarMessage, 1);
            if (await CheckForCsrFile())
            {
                // The cursor is reset before the message box, so the user is not shown a wait
                // cursor while reading it.
                Mouse.OverrideCursor = Cursors.Arrow;
                DownloadCsrButton.Visibility = Visibility.Visible;
                await this.ShowMessageAsync("Previously Generated CSR File Found", "You may download the CSR file from the device after selecting the folder to use.");
            }
            // The dialog opens whether or not a CSR file was found. Only the Download button's
            // visibility depends on the check.
            CreateCsrDialog.IsOpen = true;
            // The validation handler is called directly with null sender and event args to
            // evaluate the current CSR fields once the dialog is open.
            ValidateRequiredCsrCertData(null, null);
            // This second cursor reset covers the path where no CSR file was found.
            Mouse.OverrideCursor = Cursors.Arrow;
        }
    }
}
