/*
 * Handles the window's reactions to file-transfer progress, login results and status updates, and
 * keeps the layout sized to the window and its settings. ViewModel_OnUpdateProgress reads the
 * position and total it is given: both positive means a running transfer, and set negative or zero
 * pairs mean an outcome. It shares the Is…Started flags with the code that begins each transfer,
 * and it clears them only when an outcome arrives. For snapshot, log and CSR downloads it compares
 * a byte-sum checksum with the device's, and for snapshots it unpacks the zip through
 * ExtractSnapshotImages. UpdateWindowElements derives control heights and the device grid's column
 * count from the window size, and RestoreWindowState and SaveWindowState carry those values across
 * sessions through application settings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using System.Net.NetworkInformation;
using UniversalDeviceApplication.Views;
using Serilog;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// The transfer code calls this handler many times during a transfer and then once more at
        /// the end. Both arguments positive means progress. The end pairs are (0,0) for completed,
        /// (-1,-1) for aborted, (-999,-999) for interrupted and (-111,-111) for no response from
        /// the device. Any other pair, such as a positive position with a zero total, falls to the
        /// unknown-reason branch.
        /// </summary>
        private async void ViewModel_OnUpdateProgress(long position, long total, double avgwritespeed)   // Event Listener for firmware/sp2config update progress bar
        {
            try
            {
                // The wording depends on direction: "to " is used for uploads such as firmware or
                // SP2 config, and "from " replaces it for snapshot and diagnostic log downloads.
                string DirectionMsg = "to ";

                SiteObject activeDevice = new SiteObject();
                // During a multi-device update ActiveDeviceUpdating names the device being written
                // to. Otherwise it is null and the device selected in the UI is reported.
                if(ViewModel.ActiveDeviceUpdating == null)
                {
                    activeDevice = ViewModel.SelectedDeviceSiteObj;
                } else
                {
                    activeDevice = ViewModel.ActiveDeviceUpdating;
                }
                
                if (IsSnapshotDownloadStarted || IsDiagnosticLogsDownloadStarted)
                {
                    DirectionMsg = "from ";
                }

                long progressPercent = 0;
                // Both values must be positive to count as progress. This keeps a zero total out
                // of the division and sends every sentinel pair to the else branch.
                if (position > 0 && total > 0)
                {
                    // The multiply comes before the integer division, so the result is truncated
                    // rather than rounded. For example, 1023 of 2048 bytes gives 102300 / 2048 =
                    // 49%, and 512 of 2048 gives 25%.
                    progressPercent = position * 100 / total;
                    
                    ViewModel.StatusBarMessage = "File Transfer " + DirectionMsg + activeDevice.Name + " in Progress!  > > >  " + progressPercent.ToString() + "% Completed  > > >";

                    // The abort button is shown only while progress reports arrive. It is
                    // collapsed again in the else branch when any outcome is reported.
                    FileTransferAbortButton.Visibility = Visibility.Visible;
                    // The tooltip is built from buffer size over rounded delay plus average write
                    // time. For example, BUFFER_SIZE 1024, WRITE_DELAY 100 and avgwritespeed 50.6
                    // produce "1024 bytes / 151µ".
                    StatusBarItem1.ToolTip = "Average Transfer Speed: " + ViewModel.NetworkCommObj.BUFFER_SIZE.ToString() + " bytes / " + Math.Round(ViewModel.NetworkCommObj.WRITE_DELAY + avgwritespeed).ToString() + "µ";

                    // In multi-device mode the per-device row in the discovery list also gets the
                    // percentage, so each device in the folder shows its own progress.
                    if (IsMultiDeviceFirmwareUpdateActive && ViewModel.ActiveDeviceUpdating != null)
                    {
                        activeDevice.IsUpdateStarted = true;
                        activeDevice.UpdatePercentage = progressPercent;
                        activeDevice.UpdateStatusMessage = "File Transfer in Progress!  > > >  " + progressPercent.ToString() + "% Completed  > > >";
                        // Writes the changed copy back into MultiDeviceUpdateFolder.SiteObjects by
                        // SiteObjectID so the list reflects the new percentage.
                        await ViewModel.UpdateDiscoveredSiteObject(activeDevice.SiteObjectID, MultiDeviceUpdateFolder.SiteObjects, null, activeDevice);
                    }
                }
                else
                {
                    // Every outcome ends up here, whether success, abort, interruption or timeout.
                    // The logout and admin buttons are enabled again whatever the result.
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

                    // A (0,0) pair marks a finished transfer. The download checks below run only
                    // for the flags still set from when the transfer began.
                    if (position == 0 && total == 0)
                    {
                        // Hiding the device message area and clearing IsDownloadInProgress happen
                        // before the checksum dialogs, so the window is already out of transfer
                        // mode while a dialog waits for the user.
                        ViewModel.StatusBarMessage = "File Transfer " + DirectionMsg + activeDevice.Name + " completed successfully!";
                        DeviceMessageArea.Visibility = Visibility.Collapsed;
                        IsDownloadInProgress = false;
                        
                        // Extract the contents of the downloaded zip if we downloaded snapshots
                        if (IsSnapshotDownloadStarted)
                        {
                            // Snapshots are expected under SnapshotDownloadPath as "<device
                            // name>_Snapshots.zip". Diagnostic logs and CSR files below instead
                            // use the path held in NetworkCommObj.UpdateFilePath.
                            string FullZipPath = Path.Combine(ViewModel.SnapshotDownloadPath, activeDevice.Name + "_Snapshots.zip");

                            // If the file is absent, no checksum is computed and only the
                            // missing-file dialog is shown.
                            if (System.IO.File.Exists(FullZipPath))
                            {
                                // Make sure the checksum matches
                                var DownloadedFileBytes = System.IO.File.ReadAllBytes(FullZipPath);
                                // The checksum is the plain sum of every byte, kept in a long. For
                                // example, bytes 1, 255 and 16 sum to 272. ReadAllBytes loads the
                                // whole zip into memory to compute it.
                                long CalculatedChecksum = 0;
                                foreach (byte singleByte in DownloadedFileBytes)
                                {
                                    CalculatedChecksum += singleByte;
                                }

                                // Only a sum that matches the value reported by the device leads
                                // to extraction. A mismatch leaves the zip in place and shows both
                                // sums as device/calculated.
                                if (ViewModel.NetworkCommObj.DownloadFileCSUM == CalculatedChecksum)
                                {
                                    // Extract all the snapshots from the downloaded zip file
                                    ExtractSnapshotImages(FullZipPath);
                                    // This dialog is awaited after ExtractSnapshotImages returns.
                                    // Extraction errors are logged inside that method and do not
                                    // stop this success message.
                                    await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE SUCCESS", "The zip file just transfered as" + "\n" + FullZipPath + "\n" + "is complete!");
                                }
                                else
                                {
                                    // The corrupt-file message prints the device's sum first and
                                    // the locally calculated sum second, matching its
                                    // "(device/calculated)" label.
                                    await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE IS CORRUPT", "The zip file just transfered as" + "\n" + FullZipPath + "\n" + "is found to be corrupt or incomplete." + "\n" + "\n" + "Please try again." + "\n" + "\n" + "Checksum: " + ViewModel.NetworkCommObj.DownloadFileCSUM.ToString() + "/" + CalculatedChecksum.ToString() + "(device/calculated)");
                                }
                            }
                            else
                            {
                                await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE IS MISSING", "The zip file just transfered is not found at" + "\n" + FullZipPath + "\n" + "\n" + "Please try again.");
                            }
                        }

                        // Verify the downloaded zip if we downloaded diagnostic logs
                        if (IsDiagnosticLogsDownloadStarted)
                        {
                            // Diagnostic logs are only verified here and not unpacked. The zip
                            // stays at UpdateFilePath as downloaded.
                            string FullZipPath = ViewModel.NetworkCommObj.UpdateFilePath;

                            if (System.IO.File.Exists(FullZipPath))
                            {
                                // Make sure the checksum matches
                                var DownloadedFileBytes = System.IO.File.ReadAllBytes(FullZipPath);
                                long CalculatedChecksum = 0;
                                foreach (byte singleByte in DownloadedFileBytes)
                                {
                                    CalculatedChecksum += singleByte;
                                }

                                if (ViewModel.NetworkCommObj.DownloadFileCSUM == CalculatedChecksum)
                                {
                                    await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE SUCCESS", "The zip file just transfered as" + "\n" + FullZipPath + "\n" + "is complete!");
                                }
                                else
                                {
                                    await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE IS CORRUPT", "The zip file just transfered as" + "\n" + FullZipPath + "\n" + "is found to be corrupt or incomplete." + "\n" + "\n" + "Please try again." + "\n" + "\n" + "Checksum: " + ViewModel.NetworkCommObj.DownloadFileCSUM.ToString() + "/" + CalculatedChecksum.ToString() + "(device/calculated)");
                                }
                            }
                            else
                            {
                                await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE IS MISSING", "The zip file just transfered is not found at" + "\n" + FullZipPath + "\n" + "\n" + "Please try again.");
                            }
                        }


                        // A CSR download uses the same byte-sum check against DownloadFileCSUM.
                        // Only the wording differs, naming a CSR file instead of a zip.
                        if (IsCsrFileDownloadStarted)
                        {
                            string FullZipPath = ViewModel.NetworkCommObj.UpdateFilePath; 

                            if (System.IO.File.Exists(FullZipPath))
                            {
                                // Make sure the checksum matches
                                var DownloadedFileBytes = System.IO.File.ReadAllBytes(FullZipPath);
                                long CalculatedChecksum = 0;
                                foreach (byte singleByte in DownloadedFileBytes)
                                {
                                    CalculatedChecksum += singleByte;
                                }

                                if (ViewModel.NetworkCommObj.DownloadFileCSUM == CalculatedChecksum)
                                {
                                    await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE SUCCESS", "The CSR file just transfered as" + "\n" + FullZipPath + "\n" + "is complete!");
                                }
                                else
                                {
                                    await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE IS CORRUPT", "The CSR file just transfered as" + "\n" + FullZipPath + "\n" + "is found to be corrupt or incomplete." + "\n" + "\n" + "Please try again." + "\n" + "\n" + "Checksum: " + ViewModel.NetworkCommObj.DownloadFileCSUM.ToString() + "/" + CalculatedChecksum.ToString() + "(device/calculated)");
                                }
                            }
                            else
                            {
                                await DialogManager.ShowMessageAsync(this, "DOWNLOADED FILE IS MISSING", "The CSR file just transfered is not found at" + "\n" + FullZipPath + "\n" + "\n" + "Please try again.");
                            }
                        }

                        // In multi-device mode a finished transfer is followed by a logout from
                        // that device, after the completion message has been visible for two
                        // seconds.
                        if (IsMultiDeviceFirmwareUpdateActive && ViewModel.ActiveDeviceUpdating != null)
                        {
                            await Task.Delay(2000);
                            ViewModel.StatusBarMessage = "Logging out of " + activeDevice.Name + "...";
                            await DeviceLogout();

                            // Clearing FlagForUpdate and SkipOver marks the device as done, so it
                            // is no longer flagged for the batch.
                            activeDevice.IsUpdateStarted = false;
                            activeDevice.FlagForUpdate = false;
                            activeDevice.SkipOver = false;
                            activeDevice.UpdatePercentage = 0;
                            activeDevice.UpdateStatusMessage = "File Transfer completed successfully!";
                            await ViewModel.UpdateDiscoveredSiteObject(activeDevice.SiteObjectID, MultiDeviceUpdateFolder.SiteObjects, null, activeDevice);
                        }
                    }
                    else if (position == -1 && total == -1)
                    {
                        // An aborted pair (-1,-1) shows dialogs only for firmware and SP2 config
                        // transfers. Other transfer types just get the status bar text.
                        ViewModel.StatusBarMessage = "File Transfer " + DirectionMsg + activeDevice.Name + " was aborted!";
                        IsDownloadInProgress = false;
                        
                        // Firmware update was aborted
                        if (IsFirmwareUpdateStarted)
                        {
                            // The firmware abort dialog is awaited before the multi-device logout
                            // below, so the batch does not move on until the user closes it.
                            await DialogManager.ShowMessageAsync(this, "FIRMWARE UPDATE ABORTED", "The firmware update process was aborted and will have to be restarted again.");

                            // An aborted device in a batch is unflagged in the same way as a
                            // successful one: FlagForUpdate and SkipOver are cleared.
                            if (IsMultiDeviceFirmwareUpdateActive && ViewModel.ActiveDeviceUpdating != null)
                            {
                                await Task.Delay(2000);
                                ViewModel.StatusBarMessage = "Logging out of " + activeDevice.Name + "...";
                                await DeviceLogout();

                                activeDevice.IsUpdateStarted = false;
                                activeDevice.FlagForUpdate = false;
                                activeDevice.SkipOver = false;
                                activeDevice.UpdatePercentage = 0;
                                activeDevice.UpdateStatusMessage = "The firmware update process was aborted and will have to be restarted again.";
                                await ViewModel.UpdateDiscoveredSiteObject(activeDevice.SiteObjectID, MultiDeviceUpdateFolder.SiteObjects, null, activeDevice);
                            }
                        }

                        // SP2 config update was aborted
                        if (IsSP2ConfigUpdateStarted)
                        {
                            // The SP2 config dialog is separate from the firmware check above, so
                            // both can appear if both flags were set.
                            await DialogManager.ShowMessageAsync(this, "LOAD SP2 CONFIG ABORTED", "The loading the SP2 mutual config process was aborted and will have to be restarted again.");
                        }
                    }
                    else if (position == -999 && total == -999)
                    {
                        // An interrupted pair (-999,-999) logs out the device first when a batch
                        // is running. It shows the firmware dialog only outside batch mode, so a
                        // batch is not stopped by a modal prompt.
                        ViewModel.StatusBarMessage = "File Transfer " + DirectionMsg + activeDevice.Name + " was interrupted unexpectedly!";
                        IsDownloadInProgress = false;

                        // Firmware update was interrupted
                        if (IsMultiDeviceFirmwareUpdateActive && ViewModel.ActiveDeviceUpdating != null)
                        {
                            await Task.Delay(2000);
                            ViewModel.StatusBarMessage = "Logging out of " + activeDevice.Name + "...";
                            await DeviceLogout();

                            activeDevice.IsUpdateStarted = false;
                            // Unlike success or abort, an interruption leaves the device flagged
                            // for update and sets SkipOver, so its row is kept for another
                            // attempt.
                            activeDevice.FlagForUpdate = true;
                            activeDevice.SkipOver = true;
                            activeDevice.UpdatePercentage = 0;
                            activeDevice.UpdateStatusMessage = "The firmware update process was interrupted unexpectedly and will have to be restarted again.";
                            await ViewModel.UpdateDiscoveredSiteObject(activeDevice.SiteObjectID, MultiDeviceUpdateFolder.SiteObjects, null, activeDevice);
                        }

                        if (IsFirmwareUpdateStarted && !IsMultiDeviceFirmwareUpdateActive)
                        {
                            await DialogManager.ShowMessageAsync(this, "FIRMWARE UPDATE INTERRUPTED", "The firmware update process was interrupted unexpectedly and will have to be restarted again.");
                        }

                        // SP2 config update was interrupted
                        if (IsSP2ConfigUpdateStarted)
                        {
                            await DialogManager.ShowMessageAsync(this, "LOAD SP2 CONFIG INTERRUPTED", "The loading the SP2 mutual config process was interrupted unexpectedly and will have to be restarted again.");
                        }
                    }
                    else if (position == -111 && total == -111)
                    {
                        // A (-111,-111) pair reports that the device did not start the transfer.
                        // Unlike the interrupted and unknown-reason cases, this branch does not
                        // log out of a batch device or update its row.
                        ViewModel.StatusBarMessage = "File Transfer " + DirectionMsg + activeDevice.Name + " was canceled because the device never responded within 30 seconds!";
                        IsDownloadInProgress = false;

                        // Firmware update was canceled
                        if (IsFirmwareUpdateStarted && !IsMultiDeviceFirmwareUpdateActive)
                        {
                            // Firmware text is shown here only outside multi-device mode, and it
                            // includes a firewall port range to check.
                            await DialogManager.ShowMessageAsync(this, "FIRMWARE UPDATE CANCELED", "The device never initiated the file transfer within 30 seconds of making the file available.  The firmware update process was canceled and will have to be restarted again." + "\n" + "\n" + "TECHNICAL RESOLUTION: Please ensure TCP Ports 49152-65535 are opened and not blocked by the firewall.");
                        }

                        // SP2 config update was canceled
                        if (IsSP2ConfigUpdateStarted)
                        {
                            await DialogManager.ShowMessageAsync(this, "LOAD SP2 CONFIG CANCELED", "The device never initiated the file transfer within 30 seconds of making the file available.  The loading the SP2 mutual config process was canceled and will have to be restarted again." + "\n" + "\n" + "TECHNICAL RESOLUTION: Please ensure TCP Ports 49152-65535 are opened and not blocked by the firewall.");
                        }
                    }
                    else
                    {
                        // The unknown-reason branch handles any pair not matched above. It does
                        // the same batch handling as an interruption, leaving the device flagged
                        // and set to skip over.
                        ViewModel.StatusBarMessage = "File Transfer " + DirectionMsg + activeDevice.Name + " was canceled for an unknown reason!";
                        IsDownloadInProgress = false;

                        // Firmware update was canceled
                        if (IsMultiDeviceFirmwareUpdateActive && ViewModel.ActiveDeviceUpdating != null)
                        {
                            await Task.Delay(2000);
                            ViewModel.StatusBarMessage = "Logging out of " + activeDevice.Name + "...";
                            await DeviceLogout();

                            activeDevice.IsUpdateStarted = false;
                            activeDevice.FlagForUpdate = true;
                            activeDevice.SkipOver = true;
                            activeDevice.UpdatePercentage = 0;
                            activeDevice.UpdateStatusMessage = "The firmware update process was canceled for an unknown reason and will have to be restarted again.";
                            await ViewModel.UpdateDiscoveredSiteObject(activeDevice.SiteObjectID, MultiDeviceUpdateFolder.SiteObjects, null, activeDevice);
                        }

                        // As in the interrupted case, a batch run gets only the row message and
                        // not a firmware dialog.
                        if (IsFirmwareUpdateStarted && !IsMultiDeviceFirmwareUpdateActive)
                        {
                            await DialogManager.ShowMessageAsync(this, "FIRMWARE UPDATE CANCELED", "The firmware update process was canceled for an unknown reason and will have to be restarted again.");
                        }

                        // SP2 config update was canceled
                        if (IsSP2ConfigUpdateStarted)
                        {
                            await DialogManager.ShowMessageAsync(this, "LOAD SP2 CONFIG CANCELED", "The loading the SP2 mutual config process was canceled for an unknown reason and will have to be restarted again.");
                        }
                    }

                    // The flags are cleared only after an outcome, never during progress. While
                    // they remain set, later progress calls keep the "from " wording and the
                    // outcome checks above.
                    IsFirmwareUpdateStarted = false;
                    IsSP2ConfigUpdateStarted = false;
                    IsEntryStationGraphicsUpdateStarted = false;
                    IsSnapshotDownloadStarted = false;
                    IsDiagnosticLogsDownloadStarted = false;
                    IsCsrFileDownloadStarted = false;
                    IsSslCertFileUploadStarted = false;
                }

                activeDevice = null;
            }
            catch (Exception ex)
            {
                // Any exception, including file read errors during the checksum, is passed to the
                // error log, and the handler returns without clearing the flags.
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Unpacks a verified snapshot zip whose images sit under mnt/DATA/pictures and moves them
        /// to the top of SnapshotDownloadPath. The nested folders are removed at the end.
        /// </summary>
        private void ExtractSnapshotImages(string FullZipPath)
        {
            try
            {
                // Check for existing files in final destination and delete if they exist
                var subSnapshotFolder = Path.Combine(ViewModel.SnapshotDownloadPath, "mnt", "DATA", "pictures");
                // Leftover pictures and their mnt/DATA parent folders from an earlier run are
                // deleted first. ExtractToDirectory fails when a file it would write already
                // exists.
                if (System.IO.Directory.Exists(subSnapshotFolder))
                {
                    string[] OldFileList = System.IO.Directory.GetFiles(subSnapshotFolder);
                    if (OldFileList != null)
                    {
                        foreach (string file in OldFileList)
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                    // Directory.Delete is non-recursive here, so it throws if a folder still holds
                    // any entry. For the mnt and DATA levels this means anything else left inside
                    // makes the method jump to the catch and skip extraction.
                    System.IO.Directory.Delete(subSnapshotFolder);
                    System.IO.Directory.Delete(Path.Combine(ViewModel.SnapshotDownloadPath, "mnt", "DATA"));
                    System.IO.Directory.Delete(Path.Combine(ViewModel.SnapshotDownloadPath, "mnt"));
                }


                // Extract zip contents to proper download location
                ZipFile.ExtractToDirectory(FullZipPath, ViewModel.SnapshotDownloadPath);


                // Move all extracted files one directory level up
                if (System.IO.Directory.Exists(subSnapshotFolder))
                {
                    // Only files directly in the pictures folder are moved. Subfolders inside it
                    // would remain, and the non-recursive delete below would then throw.
                    string[] fileArray = System.IO.Directory.GetFiles(subSnapshotFolder);
                    if (fileArray != null)
                    {
                        foreach (string file in fileArray)
                        {
                            // Make sure old file does not exist at final location
                            if (System.IO.File.Exists(Path.Combine(ViewModel.SnapshotDownloadPath, Path.GetFileName(file))))
                            {
                                // A same-named image from an earlier download is deleted first,
                                // because File.Move throws if the destination already exists.
                                System.IO.File.Delete(Path.Combine(ViewModel.SnapshotDownloadPath, Path.GetFileName(file)));
                            }

                            // Move the image file to its new location
                            System.IO.File.Move(file, Path.Combine(ViewModel.SnapshotDownloadPath, Path.GetFileName(file)));
                        }
                    }

                    // After the move the three nested levels are removed from the inside out, so
                    // each one is empty when it is deleted.
                    System.IO.Directory.Delete(subSnapshotFolder);
                    System.IO.Directory.Delete(Path.Combine(ViewModel.SnapshotDownloadPath, "mnt", "DATA"));
                    System.IO.Directory.Delete(Path.Combine(ViewModel.SnapshotDownloadPath, "mnt"));
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Does the same steps as ExtractSnapshotImages, but under DiagnosticLogsDownloadPath and
        /// with mnt/DATA/logs as the nested folder.
        /// </summary>
        private void ExtractDiagnosticLogFiles(string FullZipPath)
        {
            try
            {
                // Check for existing files in final destination and delete if they exist
                var subDiagnosticLogsFolder = Path.Combine(ViewModel.DiagnosticLogsDownloadPath, "mnt", "DATA", "logs");
                // Clearing old logs first keeps ExtractToDirectory from failing on files that
                // already exist.
                if (System.IO.Directory.Exists(subDiagnosticLogsFolder))
                {
                    string[] OldFileList = System.IO.Directory.GetFiles(subDiagnosticLogsFolder);
                    if (OldFileList != null)
                    {
                        foreach (string file in OldFileList)
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                    System.IO.Directory.Delete(subDiagnosticLogsFolder);
                    System.IO.Directory.Delete(Path.Combine(ViewModel.DiagnosticLogsDownloadPath, "mnt", "DATA"));
                    System.IO.Directory.Delete(Path.Combine(ViewModel.DiagnosticLogsDownloadPath, "mnt"));
                }


                // Extract zip contents to proper download location
                ZipFile.ExtractToDirectory(FullZipPath, ViewModel.DiagnosticLogsDownloadPath);


                // Move all extracted files one directory level up
                if (System.IO.Directory.Exists(subDiagnosticLogsFolder))
                {
                    // Every log file is moved up to the download root, replacing any file of the
                    // same name left there earlier.
                    string[] fileArray = System.IO.Directory.GetFiles(subDiagnosticLogsFolder);
                    if (fileArray != null)
                    {
                        foreach (string file in fileArray)
                        {
                            // Make sure old file does not exist at final location
                            if (System.IO.File.Exists(Path.Combine(ViewModel.DiagnosticLogsDownloadPath, Path.GetFileName(file))))
                            {
                                System.IO.File.Delete(Path.Combine(ViewModel.DiagnosticLogsDownloadPath, Path.GetFileName(file)));
                            }

                            // Move the log file to its new location
                            System.IO.File.Move(file, Path.Combine(ViewModel.DiagnosticLogsDownloadPath, Path.GetFileName(file)));
                        }
                    }

                    // The nested folders are removed from deepest to shallowest, and each must be
                    // empty by then.
                    System.IO.Directory.Delete(subDiagnosticLogsFolder);
                    System.IO.Directory.Delete(Path.Combine(ViewModel.DiagnosticLogsDownloadPath, "mnt", "DATA"));
                    System.IO.Directory.Delete(Path.Combine(ViewModel.DiagnosticLogsDownloadPath, "mnt"));
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Derives every fixed control size from OuterMostGrid's current size. It also recalculates
        /// the device grid's column count when a device list or connection exists.
        /// </summary>
        private async Task UpdateWindowElements()
        {
            try
            {
                // The starting value of 4 columns is kept when no item width has been measured
                // yet.
                int ItemsPerRow = 4;

                // The grid area is the window content height minus 237. For example, a height of
                // 900 gives a GridAreaHeight of 663.
                ViewModel.GridAreaHeight = (OuterMostGrid.ActualHeight - 237);
                // The site area normally adds 90 to the grid area, giving 753 in the example. The
                // branches below set it again depending on whether the debug area is shown.
                ViewModel.SiteAreaHeight = ViewModel.GridAreaHeight + 90;

                // Only Visible takes this branch. Hidden and Collapsed both keep the larger site
                // area.
                if (DebugArea.Visibility.ToString() == "Visible")
                {
                    ViewModel.SiteAreaHeight = ViewModel.GridAreaHeight;
                    // The debug area takes the full width except 400 units. For example, a width
                    // of 1400 gives 1000.
                    DebugArea.MaxWidth = OuterMostGrid.ActualWidth - 400;
                    DebugArea.Width = OuterMostGrid.ActualWidth - 400;
                }
                else
                {
                    ViewModel.SiteAreaHeight = ViewModel.GridAreaHeight + 90;
                }

                // Tree view, device list and selected list all sit 45 below the site area height.
                // For example, 753 gives 708.
                SiteLayoutTreeView.MaxHeight = ViewModel.SiteAreaHeight - 45;
                SiteLayoutTreeView.MinHeight = ViewModel.SiteAreaHeight - 45;

                SiteObjectsListView.Height = ViewModel.SiteAreaHeight - 45;

                SelectedSiteObjectList.MaxHeight = ViewModel.SiteAreaHeight - 45;
                SelectedSiteObjectList.MinHeight = ViewModel.SiteAreaHeight - 45;

                // The configuration trees use the grid area height minus 60, and the NFC scroll
                // area below uses minus 180.
                ConfigTreeViewSections.MaxHeight = ViewModel.GridAreaHeight - 60;
                ConfigTreeViewSections.MinHeight = ViewModel.GridAreaHeight - 60;

                NfcConfigTreeViewSections.MaxHeight = ViewModel.GridAreaHeight - 60;
                NfcConfigTreeViewSections.MinHeight = ViewModel.GridAreaHeight - 60;

                NfcConfigSectionScroll.MaxHeight = ViewModel.GridAreaHeight - 180;
                NfcConfigSectionScroll.MinHeight = ViewModel.GridAreaHeight - 180;
                // The NFC scroll width is derived from the grid area height, not from the window
                // width. For example, a height of 663 gives a width of 763.
                NfcConfigSectionScroll.MaxWidth = ViewModel.GridAreaHeight + 100;
                NfcConfigSectionScroll.MinWidth = ViewModel.GridAreaHeight + 100;

                // Columns are recalculated only when there are selected devices or a connection.
                // Otherwise DiscoveryGridColumns keeps its earlier value.
                if (SelectedSiteObjectList.Items.Count > 0 || IsConnected == true)
                {
                    // A selected index of 0, or -1 with nothing selected, means automatic columns.
                    // A higher index is used as the column count itself.
                    if (AppSettingsDeviceGridColumns.SelectedIndex <= 0)
                    {
                        if (CurrentDeviceListItemWidth > 0)
                        {
                            // The usable width is the grid minus its first column, divided by one
                            // item's width. For example, (1200 - 300) / 220 = 4.09 rounds to 4.
                            // Math.Round uses banker's rounding, so 2.5 rounds to 2.
                            ItemsPerRow = Convert.ToInt32(Math.Round((SiteLayoutGrid.ActualWidth - SiteLayoutGrid.ColumnDefinitions[0].ActualWidth) / CurrentDeviceListItemWidth, 0));
                        }
                    }
                    else
                    {
                        // For example, selected index 3 gives 3 columns.
                        ItemsPerRow = Convert.ToInt32(AppSettingsDeviceGridColumns.SelectedIndex);
                    }

                    // Setting the dependency property updates any binding on DiscoveryGridColumns.
                    DiscoveryGridColumns = ItemsPerRow;
                    // Yields to the dispatcher so queued layout work can run before the debug
                    // sizing below.
                    await Task.Yield();
                }

                // The debug editor is resized only when the debug area is already taller than 90.
                // A shrunk or empty area keeps its size.
                if (DebugArea.ActualHeight > 90)
                {
                    DebugArea.Height = ViewModel.GridAreaHeight + 90;
                    DebugEditor.MinHeight = ViewModel.GridAreaHeight + 90;
                    DebugEditor.MaxHeight = ViewModel.GridAreaHeight + 90;
                    DebugEditor.Height = ViewModel.GridAreaHeight + 90;
                }
            }
            catch (Exception ex)
            {
                // Reads such as ColumnDefinitions[0] throw when that column is missing. Errors
                // here are logged and leave the earlier sizes in place.
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        // When MainWindow size is changed
        private async void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width measurement needs the selected list and a generated container at index 0.
            // Without them, the cached item width keeps its earlier value.
            if (SelectedSiteObjectList != null)
            {
                // ContainerFromIndex returns null until the list has generated a container for the
                // first item.
                var theFirstListViewItem = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
                if (theFirstListViewItem != null)
                {
                    // Get the width of the first device in the list for grid calcs
                    CurrentDeviceListItemWidth = theFirstListViewItem.ActualWidth;
                    // Awaiting the dispatcher operation waits until RefreshDeviceList has run with
                    // the new width, before the layout is recalculated.
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(this.RefreshDeviceList), CurrentDeviceListItemWidth);
                }
            }

            // The layout is recalculated after the item width is refreshed, so the column count
            // uses the current width.
            await UpdateWindowElements();

            // With the automatic setting (index 0), the column count computed above is replaced by
            // 24 after every resize.
            if (AppSettingsDeviceGridColumns.SelectedIndex == 0)
            {
                DiscoveryGridColumns = 6*4;
            }

            if (RefreshDeviceListTimer != null)
            {
                // Enables the device-list refresh timer again after any resize, if the timer
                // exists.
                RefreshDeviceListTimer.IsEnabled = true;
            }
        }

        // DependencyProperty for grid
        public int DiscoveryGridColumns
        {
            // Backed by DiscoveryGridColumnsProperty, so the value comes from the WPF property
            // system and supports binding.
            get { return (int)GetValue(DiscoveryGridColumnsProperty); }
            set { SetValue(DiscoveryGridColumnsProperty, value); }
        }

        /// <summary>
        /// A non-null status is passed to RefreshStatus on the dispatcher. A null status is treated
        /// as a dropped connection.
        /// </summary>
        private async void ViewModel_OnUpdatedStatus(StatusData statusData)   // Event Listener for updated status
        {
            if (statusData != null)
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshStatusDelegate(this.RefreshStatus), statusData);
            }
            else
            {
                // The lost-connection warning appears only when connected and not in a batch
                // update, so batch logouts do not produce prompts.
                if (IsConnected && !IsMultiDeviceFirmwareUpdateActive)
                {
                    // The last argument, -1, is the status code passed to ShowMessageBox for this
                    // warning.
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(this.ShowMessageBox), "The connection to " + ViewModel.SelectedDeviceSiteObj.Name + " was lost unexpectedly.", "WARNING", -1);
                }
            }
        }



        
        /// <summary>
        /// Removes every file except .txt files from the GUDA folder under common application data.
        /// </summary>
        public async Task DeleteFirmwareUpdateFiles()   // Delete all firmware update files after updates or program startup
        {
            try
            {
                // Get list of files from folder where the program dumps the firmware files in local computer
                var updateFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"GUDA\");
                // GetFiles throws if the folder does not exist. The catch below logs this and
                // nothing is deleted.
                string[] fileArray = System.IO.Directory.GetFiles(updateFileFolder);

                // Delete all the firmware files regardless of a promt because they are from an abnormal termination
                if (fileArray != null)
                {
                    foreach (string fileName in fileArray)
                    {
                        var file = new System.IO.FileInfo(fileName);

                        // The extension comparison is exact and case-sensitive, so only the
                        // lowercase ".txt" extension is kept.
                        if (file.Extension != ".txt")
                        {
                            file.Delete();
                            await SendDebugMessage("# # # DELETED FIRMWARE FILE: " + fileName + " # # #", 2);
                        }
                    }
                }

                // Yields to the dispatcher before the method finishes.
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        
        /// <summary>
        /// Status 0 means refused, 1 means accepted and 2 means accepted with a required credential
        /// change. Other values do nothing.
        /// </summary>
        private async void ViewModel_OnLoginResults(int Status)   // Event Listener for login results
        {
            try
            {
                // Password refused
                if (Status == 0)
                {
                    // The status code is passed on to ShowMessageBox along with the title and
                    // text.
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(this.ShowMessageBox), "The User Name and/or Password entered has been refused by the device.", "Login Unsuccessful", Status);
                }

                // Password accepted
                if (Status == 1)
                {
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowMessageBoxDelegate(this.ShowMessageBox), "You are now connected to the device and are able to view/modify the configuration and see live status messages.", "Login Successful", Status);
                }

                // Password was accepted but user needs to change their user name and password
                if (Status == 2)
                {
                    // The flag is set before the change-credentials window is queued, so that
                    // window's code can read it.
                    IsChangePasswordRequired = true;
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowChangeUsernamePasswordDelegate(this.ShowChangeUsernamePasswordWindow));
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Applies the saved window bounds, state, grid height and column count, then measures the
        /// device item and reapplies the layout.
        /// </summary>
        private async Task RestoreWindowState() // Check for and restore previous window position from app settings
        {
            try
            {
                // Position and size are applied before WindowState, so a restored maximized window
                // still has its saved normal bounds.
                this.Top = UniversalDeviceApplication.Properties.Settings.Default.myWindowTop;
                this.Left = UniversalDeviceApplication.Properties.Settings.Default.myWindowLeft;
                this.Height = UniversalDeviceApplication.Properties.Settings.Default.myWindowHeight;
                this.Width = UniversalDeviceApplication.Properties.Settings.Default.myWindowWidth;
                this.WindowState = UniversalDeviceApplication.Properties.Settings.Default.myWindowState;

                // The saved grid height is set again by UpdateWindowElements below, which derives
                // it from the live window height.
                ViewModel.GridAreaHeight = UniversalDeviceApplication.Properties.Settings.Default.myGridAreaHeight;
                DiscoveryGridColumns = UniversalDeviceApplication.Properties.Settings.Default.myDiscoveryGridColumns;
                
                // If no first item has been generated yet, a width of 100 is used as the fallback
                // for column calculations.
                var theFirstListViewItem = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
                if (theFirstListViewItem != null)
                {
                    // Get the width of the first device in the list for grid calcs
                    CurrentDeviceListItemWidth = theFirstListViewItem.ActualWidth;

                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(this.RefreshDeviceList), CurrentDeviceListItemWidth);
                }
                else
                {
                    CurrentDeviceListItemWidth = 100;
                }

                // After the layout pass, RefreshDeviceList runs once more with the final item
                // width, in both the measured case and the fallback case.
                await UpdateWindowElements();

                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(this.RefreshDeviceList), CurrentDeviceListItemWidth);
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Saves the window bounds, state, grid area height and column count so RestoreWindowState
        /// can apply them next time.
        /// </summary>
        private async Task SaveWindowState() // Store current window position in app settings
        {
            try
            {
                // Height and Width store the current sizes, even when the window is maximized and
                // WindowState is saved as Maximized.
                UniversalDeviceApplication.Properties.Settings.Default.myWindowTop = this.Top;
                UniversalDeviceApplication.Properties.Settings.Default.myWindowLeft = this.Left;
                UniversalDeviceApplication.Properties.Settings.Default.myWindowHeight = this.Height;
                UniversalDeviceApplication.Properties.Settings.Default.myWindowWidth = this.Width;
                UniversalDeviceApplication.Properties.Settings.Default.myWindowState = this.WindowState;

                // The grid height and column count are saved as they are now, and a restore
                // applies them before recalculating.
                UniversalDeviceApplication.Properties.Settings.Default.myGridAreaHeight = ViewModel.GridAreaHeight;

                UniversalDeviceApplication.Properties.Settings.Default.myDiscoveryGridColumns = DiscoveryGridColumns;

                // Nothing is persisted until Save is called. An exception here is logged and the
                // earlier saved values remain.
                UniversalDeviceApplication.Properties.Settings.Default.Save();
                await Task.Yield();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

    }
}
