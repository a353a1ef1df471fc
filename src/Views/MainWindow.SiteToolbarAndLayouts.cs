/*
 * Handles the toolbar and dialog actions for a site layout in the main window. It switches the
 * device list between view modes, removes, cuts and pastes folders and devices in the layout tree,
 * records user activity, saves and re-queries the layout, starts an application update, resyncs a
 * device's local configuration, prepares the multi-device firmware dialog, and opens, creates,
 * renames or deletes named site layouts. Most layout edits change ViewModel.SiteLayout through the
 * view model and then call RefreshSiteLayout, which sorts the tree, handles duplicate devices,
 * saves the layout and runs FindDevices. Cut and paste share state across two clicks: a cut fills
 * CutSiteObject or CutSiteObjects and sets IsCuttingAndPasting, and a paste into a folder consumes
 * that state and clears it. Tree edits detach SiteLayoutTreeView.ItemsSource before changing the
 * collection and rebind it afterwards, and ManageFolderDialog is reused with different texts for
 * folders and site layouts.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Microsoft.WindowsAPICodePack.Dialogs;

using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

using MaterialDesignThemes.Wpf;
using AutoUpdaterDotNET;
using System.Net;
using System.Net.Sockets;
using Serilog;

using System.Security.Cryptography;
using System.Collections.Generic;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Puts the device list into list mode by setting SelectedSiteObjectList.Uid to "1". The
        /// pressed button is dimmed to 0.25 opacity and the other two go back to 1. If the list has
        /// a first item container, its current ActualWidth is stored and RefreshDeviceList is
        /// queued on the dispatcher with that width. Awaiting the returned operation waits until
        /// the queued refresh has run. With an empty list no refresh is queued, but the window
        /// elements are still updated and the timer is still enabled.
        /// </summary>
        private async void BtnListView_Click(object sender, RoutedEventArgs e)
        {
            SelectedSiteObjectList.Uid = "1";
            btnGridView.Background.Opacity = 1;
            btnListView.Background.Opacity = 0.25;
            btnDetailView.Background.Opacity = 1;
            ListViewItem item = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
            if (item != null)
            {
                CurrentDeviceListItemWidth = item.ActualWidth;

                await Dispatcher.BeginInvoke(new RefreshDeviceListDelegate(RefreshDeviceList), DispatcherPriority.Normal, CurrentDeviceListItemWidth);
            }
            await UpdateWindowElements();

            // Only when the first entry of the grid-columns setting is selected is
            // DiscoveryGridColumns forced to 24. Any other selection leaves the current value
            // unchanged.
            if (AppSettingsDeviceGridColumns.SelectedIndex == 0)
            {
                DiscoveryGridColumns = 24;
            }
            // RefreshDeviceListTimer is enabled at the end of every view switch, whether or not a
            // refresh was queued above.
            RefreshDeviceListTimer.IsEnabled = true;
        }
        /// <summary>
        /// Works the same way as the list-view handler, but tags SelectedSiteObjectList.Uid with
        /// "2" and dims the detail-view button instead of the list-view button.
        /// </summary>
        private async void BtnDetailView_Click(object sender, RoutedEventArgs e)
        {
            SelectedSiteObjectList.Uid = "2";
            btnGridView.Background.Opacity = 1;
            btnListView.Background.Opacity = 1;
            btnDetailView.Background.Opacity = 0.25;
            ListViewItem item = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
            if (item != null)
            {
                CurrentDeviceListItemWidth = item.ActualWidth;

                await Dispatcher.BeginInvoke(new RefreshDeviceListDelegate(RefreshDeviceList), DispatcherPriority.Normal, CurrentDeviceListItemWidth);
            }
            await UpdateWindowElements();

            if (AppSettingsDeviceGridColumns.SelectedIndex == 0)
            {
                DiscoveryGridColumns = 24;
            }
            RefreshDeviceListTimer.IsEnabled = true;
        }
        /// <summary>
        /// Only prepares and opens the shared ManageFolderDialog, with an empty entry for the new
        /// folder name. The dialog's confirmation is what acts on the entered text.
        /// </summary>
        private async void BtnNewFolder_Click(object sender, RoutedEventArgs e)
        {
            ManageFolderDialogTitle.Text = "Create New Folder";
            ManageFolderDialogLabel.Text = "Folder Name: ";
            ManageFolderDialogEntry.Text = "";
            ManageFolderDialog.IsOpen = true;
        }
        /// <summary>
        /// Reuses ManageFolderDialog for renaming. The entry is prefilled with the Name of
        /// ViewModel.SelectedDeviceSiteObj, so a selection is needed before this runs.
        /// </summary>
        private async void BtnRenameFolder_Click(object sender, RoutedEventArgs e)
        {
            ManageFolderDialogTitle.Text = "Rename Folder";
            ManageFolderDialogLabel.Text = "Folder Name: ";
            ManageFolderDialogEntry.Text = ViewModel.SelectedDeviceSiteObj.Name;
            ManageFolderDialog.IsOpen = true;
        }
        /// <summary>
        /// Removes the selected folder or device after a Yes/No confirmation. The top-level folder,
        /// SiteLayout[0], is refused, and so is a folder that still has children. Both refusals
        /// return before any refresh. For devices, a list selection of more than one item removes
        /// every selected item; otherwise only SelectedDeviceSiteObj is removed. After any
        /// non-refused branch, including one where the user answered No, focus returns to the tree
        /// and RefreshSiteLayout saves and re-queries the layout.
        /// </summary>
        private async void BtnRemoveObject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ViewModel.SelectedDeviceSiteObj != null)
                {
                    if (ViewModel.SelectedDeviceSiteObj.IsFolder)
                    {
                        if (ViewModel.SelectedDeviceSiteObj.SiteObjectID == ViewModel.SiteLayout[0].SiteObjectID)
                        {
                            await this.ShowMessageAsync("Remove Folder Limitation", "The top level folder cannot be removed.", MessageDialogStyle.Affirmative);
                            return;
                        }
                        else if (ViewModel.SelectedDeviceSiteObj.SiteObjects != null && ViewModel.SelectedDeviceSiteObj.SiteObjects.Count > 0)
                        {
                            await this.ShowMessageAsync("Remove Folder Limitation", "There are items in this folder that need to be moved or removed before continuing.", MessageDialogStyle.Affirmative);
                            return;
                        }
                        else
                        {
                            if (await this.ShowMessageAsync("Remove Folder Confirmation", "Are you sure you want to remove the folder '" + ViewModel.SelectedDeviceSiteObj.Name + "'?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings { AffirmativeButtonText = "Yes", NegativeButtonText = "No", }) == MessageDialogResult.Affirmative)
                            {                                                       //  Refresh the SiteLayout list.
                                // The tree is detached while RemoveSiteObject edits SiteLayout and
                                // is reattached afterwards, so it rebuilds from the edited
                                // collection.
                                SiteLayoutTreeView.ItemsSource = null;
                                await ViewModel.RemoveSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout);
                                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                            }
                        }
                    }
                    else
                    {
                        if (SelectedSiteObjectList.SelectedItems.Count > 1)
                        {
                            // Starting a multi-device removal replaces CutSiteObjects with a new
                            // empty collection, which discards any pending multi-object cut. A
                            // single cut object in CutSiteObject is left in place.
                            CutSiteObjects = null;
                            CutSiteObjects = new ObservableCollection<ViewModels.SiteObject>();
                            if (await this.ShowMessageAsync("Remove Devices Confirmation", "Are you sure you want to remove the " + SelectedSiteObjectList.SelectedItems.Count.ToString() + " selected devices?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings { AffirmativeButtonText = "Yes", NegativeButtonText = "No", }) == MessageDialogResult.Affirmative)
                            {                                                       //  Refresh the SiteLayout list.
                                SiteLayoutTreeView.ItemsSource = null;
                                // Each selected device is removed by its SiteObjectID with one
                                // awaited call at a time, all against the same SiteLayout.
                                foreach (ViewModels.SiteObject siteObject in SelectedSiteObjectList.SelectedItems)
                                {
                                    await ViewModel.RemoveSiteObject(siteObject.SiteObjectID, ViewModel.SiteLayout);
                                }
                                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                            }
                        }
                        else
                        {
                            if (await this.ShowMessageAsync("Remove Device Confirmation", "Are you sure you want to remove the device '" + ViewModel.SelectedDeviceSiteObj.Name + "'?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings { AffirmativeButtonText = "Yes", NegativeButtonText = "No", }) == MessageDialogResult.Affirmative)
                            {                                                       //  Refresh the SiteLayout list.
                                SiteLayoutTreeView.ItemsSource = null;
                                await ViewModel.RemoveSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout);
                                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                            }
                        }
                    }
                    // Moves focus back to the top level folder, the tree's first container, once the
                    // rebound tree has generated it.
                    SiteLayoutTreeView.UpdateLayout();
                    TreeViewItem siteLayoutItem = SiteLayoutTreeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                    siteLayoutItem?.Focus();

                    // This runs whether or not anything was removed, so a declined confirmation
                    // still triggers a full save and device query.
                    await RefreshSiteLayout();
                }
            }
            catch (Exception ex)
            {
                // Exceptions go to the session error log instead of being rethrown. An exception
                // escaping an async void handler would be raised on the dispatcher.
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Marks objects for a later paste; nothing is moved at cut time. With more than one list
        /// selection, every selected device is added to CutSiteObjects, unless Transparent Folders
        /// are on, in which case the cut is refused. Otherwise SelectedDeviceSiteObj becomes
        /// CutSiteObject, unless it is the top-level folder. For each cut object, FindSiteObject
        /// looks it up by ID in SiteLayout. If a match is found, the object's IsCopying is set and
        /// UpdateDiscoveredSiteObject writes it back at the found ID.
        /// </summary>
        private async void BtnCutObject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedSiteObjectList.SelectedItems.Count > 1)
                {
                    if (ViewModel.IsTransparentFoldersEnabled)
                    {
                        await this.ShowMessageAsync("Cut Device Limitation", "Only a single device can be cut and pasted when Transparent Folders are enabled.\nEither disable Transparent Folders and reselect the desired devices or cut and paste one at a time.", MessageDialogStyle.Affirmative);
                        return;
                    }
                    ViewModel.IsCuttingAndPasting = true;
                    // CutSiteObject is cleared so that the paste handler only acts on the
                    // multi-object list from this cut.
                    CutSiteObjects = null;
                    CutSiteObjects = new ObservableCollection<ViewModels.SiteObject>();
                    CutSiteObject = null;
                    foreach (ViewModels.SiteObject siteObject in SelectedSiteObjectList.SelectedItems)
                    {
                        CutSiteObjects.Add(siteObject);

                        // SiteObjectsFound is emptied, or created, before each lookup, so index 0
                        // below can only be a result for the current object.
                        if (ViewModel.SiteObjectsFound != null)
                        {
                            ViewModel.SiteObjectsFound.Clear();
                        }
                        else
                        {
                            ViewModel.SiteObjectsFound = new ObservableCollection<ViewModels.SiteObject>();
                        }
                        await ViewModel.FindSiteObject(siteObject.SiteObjectID, ViewModel.SiteLayout, "", "", "", false);

                        if (ViewModel.SiteObjectsFound != null && ViewModel.SiteObjectsFound.Count() > 0)
                        {
                            siteObject.IsCopying = true;
                            await ViewModel.UpdateDiscoveredSiteObject(ViewModel.SiteObjectsFound[0].SiteObjectID, ViewModel.SiteLayout, null, siteObject);
                        }
                    }
                }
                else if (ViewModel.SelectedDeviceSiteObj != null)
                {
                    // Only the single-object path checks for the top-level folder; the
                    // multi-selection path above does not look at folders.
                    if (ViewModel.SelectedDeviceSiteObj.SiteObjectID == ViewModel.SiteLayout[0].SiteObjectID)
                    {
                        await this.ShowMessageAsync("Cut Folder Limitation", "The top level folder cannot be cut and pasted into another folder.", MessageDialogStyle.Affirmative);
                        return;
                    }
                    ViewModel.IsCuttingAndPasting = true;
                    // The new SiteObject is replaced straight away. CutSiteObject ends up
                    // referring to the same instance as SelectedDeviceSiteObj, so later changes to
                    // that object show through it.
                    CutSiteObject = null;
                    CutSiteObject = new ViewModels.SiteObject();
                    CutSiteObject = ViewModel.SelectedDeviceSiteObj;
                    // Clearing CutSiteObjects leaves only the single object for the paste handler
                    // to move.
                    CutSiteObjects = null;

                    if (ViewModel.SiteObjectsFound != null)
                    {
                        ViewModel.SiteObjectsFound.Clear();
                    }
                    else
                    {
                        ViewModel.SiteObjectsFound = new ObservableCollection<ViewModels.SiteObject>();
                    }
                    await ViewModel.FindSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, "", "", "", false);

                    if (ViewModel.SiteObjectsFound != null && ViewModel.SiteObjectsFound.Count() > 0)
                    {
                        ViewModel.SelectedDeviceSiteObj.IsCopying = true;
                        await ViewModel.UpdateDiscoveredSiteObject(ViewModel.SiteObjectsFound[0].SiteObjectID, ViewModel.SiteLayout, null, ViewModel.SelectedDeviceSiteObj);
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Moves the cut objects into the selected folder. If the selection is not a folder,
        /// nothing happens apart from the final GC.Collect. Each object in CutSiteObjects is
        /// removed from the layout and added under the selected folder. The single CutSiteObject is
        /// moved the same way, but only if it is still somewhere in the layout. Afterwards all cut
        /// state is cleared, so a second paste only re-sorts and refreshes the layout.
        /// </summary>
        private async void BtnPasteObject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ViewModel.SelectedDeviceSiteObj.IsFolder)
                {
                    // A folder cannot go into itself or into one of its own subfolders.
                    if (CutSiteObject != null && IsSiteObjectWithin(CutSiteObject, ViewModel.SelectedDeviceSiteObj.SiteObjectID))
                    {
                        await this.ShowMessageAsync("Paste Folder Limitation", "A folder cannot be pasted into itself or into one of its subfolders.", MessageDialogStyle.Affirmative);
                        return;
                    }
                    // The tree stays detached through all the removals, additions, sorting and
                    // width updates, and is rebound only once they are done.
                    SiteLayoutTreeView.ItemsSource = null;
                    if (CutSiteObjects != null)
                    {
                        foreach (ViewModels.SiteObject siteObject in CutSiteObjects)
                        {
                            await ViewModel.RemoveSiteObject(siteObject.SiteObjectID, ViewModel.SiteLayout);
                            // Each object is removed before it is added, so it ends up only under
                            // the target folder, not in two places.
                            await ViewModel.AddSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, siteObject);
                        }
                    }
                    // A cut object that was removed from the layout since is not put back.
                    if (CutSiteObject != null && ViewModel.SiteLayout.Any(so => IsSiteObjectWithin(so, CutSiteObject.SiteObjectID)))
                    {
                        await ViewModel.RemoveSiteObject(CutSiteObject.SiteObjectID, ViewModel.SiteLayout);
                        await ViewModel.AddSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, CutSiteObject);
                    }
                    // Cut state is reset even when nothing was moved, which ends the cut-and-paste
                    // mode that the cut handler set.
                    CutSiteObject = null;
                    if (CutSiteObjects != null)
                    {
                        CutSiteObjects.Clear();
                    }
                    CutSiteObjects = null;
                    ViewModel.IsCuttingAndPasting = false;

                    // The layout is sorted from the top-level folder here, and RefreshSiteLayout
                    // at the end sorts it again before saving.
                    await ViewModel.SortSiteObjects(ViewModel.SiteLayout[0], ViewModel.IsTransparentFoldersEnabled);

                    //  If Transparents are currently enabled, refresh columns...
                    if (ViewModel.IsTransparentFoldersEnabled)
                    {
                        // The six CDV_maxcolwidth values are zeroed before OverrideColumnWidths
                        // recomputes them from FilteredDeviceList.
                        ViewModel.CDV_maxcolwidth1 = 0;
                        ViewModel.CDV_maxcolwidth2 = 0;
                        ViewModel.CDV_maxcolwidth3 = 0;
                        ViewModel.CDV_maxcolwidth4 = 0;
                        ViewModel.CDV_maxcolwidth5 = 0;
                        ViewModel.CDV_maxcolwidth6 = 0;
                        //  Now refresh Column Widths...
                        await ViewModel.OverrideColumnWidths(FilteredDeviceList);
                    }

                    SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;

                    await RefreshSiteLayout();
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
            // A full garbage collection runs after every paste attempt, including ones that failed
            // or did nothing.
            GC.Collect();
        }
        //  This function is capable of determining whether the user may be active or inactive 
        //  so that the InactiveUserLogoutDialog may be used.
        private async void OuterMostGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Stamps the window's LastUserActivity field. The cancel button below writes to the
            // first configuration entry instead.
            LastUserActivity = DateTime.Now;
        }
        private async void OuterMostGrid_KeyUp(object sender, KeyEventArgs e)
        {
            LastUserActivity = DateTime.Now;
        }
        //  End InactiveUserLogoutDialog methods...
        private void CancelInactiveLogoutButton_Click(object sender, RoutedEventArgs e)
        {
            InactiveUserLogoutDialog.IsOpen = false;
            ViewModel.currentConfigData[0].LastUserActivity = DateTime.Now;
        }

        /// <summary>
        /// The shared save-and-query pipeline used after layout edits and by the refresh button. It
        /// runs these steps in order: sort the tree from SiteLayout[0]; reset and recompute column
        /// widths if Transparent Folders are on; rebind the tree; collect duplicate-device results;
        /// unwarn, warn, then remove devices; save the layout; then run FindDevices. The status
        /// message is cleared only when every step succeeds. After an exception it keeps showing
        /// the wait text.
        /// </summary>
        private async Task RefreshSiteLayout()
        {
            try
            {
                ViewModel.StatusBarMessage = "Please wait while the Site Layout is being saved and devices are being queried...";

                await ViewModel.SortSiteObjects(ViewModel.SiteLayout[0], ViewModel.IsTransparentFoldersEnabled);

                //  If Transparents are currently enabled, refresh columns...
                if (ViewModel.IsTransparentFoldersEnabled)
                {
                    ViewModel.CDV_maxcolwidth1 = 0;
                    ViewModel.CDV_maxcolwidth2 = 0;
                    ViewModel.CDV_maxcolwidth3 = 0;
                    ViewModel.CDV_maxcolwidth4 = 0;
                    ViewModel.CDV_maxcolwidth5 = 0;
                    ViewModel.CDV_maxcolwidth6 = 0;
                    //  Now refresh Column Widths...
                    await ViewModel.OverrideColumnWidths(FilteredDeviceList);
                }

                // Setting ItemsSource to null first forces the tree to regenerate its items even
                // though the same collection is assigned again.
                SiteLayoutTreeView.ItemsSource = null;
                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;

                // The three result lists are emptied so that ProcessDuplicateDevices fills them
                // with results from this pass only.
                ViewModel.DevicesWithWarning.Clear();
                ViewModel.DevicesToRemove.Clear();
                ViewModel.DevicesToUnwarn.Clear();
                await ViewModel.ProcessDuplicateDevices(ViewModel.SiteLayout);
                // Each follow-up step runs only when its list has entries, and unwarning happens
                // before warning and removing.
                if (ViewModel.DevicesToUnwarn.Count > 0)
                {
                    await ViewModel.UnwarnDevicesWithDuplicateIPAddresses();
                }
                if (ViewModel.DevicesWithWarning.Count > 0)
                {
                    await ViewModel.WarnDevicesWithDuplicateIPAddresses();
                }
                if (ViewModel.DevicesToRemove.Count > 0)
                {
                    await ViewModel.RemoveDesignatedDevices();
                }

                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;

                ViewModel.StatusBarMessage = "Please wait while the Site Layout is being saved and devices are being queried...";

                // Saving happens after the duplicate handling, so the stored layout already
                // reflects any devices that were removed.
                await ViewModel.SaveSiteLayout();

                await FindDevices();
                ViewModel.StatusBarMessage = "";
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// The toolbar refresh runs the full pipeline, so it also saves the layout.
        /// </summary>
        private async void BtnRefreshDevices_Click(object sender, RoutedEventArgs e)
        {
            await RefreshSiteLayout();
        }
        /// <summary>
        /// Sets the wait cursor for the whole application before opening the local configuration.
        /// This handler does not reset it.
        /// </summary>
        private async void OpenViewOnlyConfigButton_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await OpenLocalConfiguration();
        }
        /// <summary>
        /// Prepares for an application update. Both timers are stopped and restarted with a
        /// two-minute interval (TimeSpan(0, 2, 0)), which restarts their countdowns.
        /// AutoDiscoveryInterval is set to 2 to match. The layout is then saved, and after a
        /// two-second pause AutoUpdater.Start checks the release feed.
        /// </summary>
        private async void UpdateAvailable_Click(object sender, RoutedEventArgs e)
        {
            if (AutoDiscoveryTimer != null)
            {
                AutoDiscoveryTimer.Stop();
                ViewModel.AutoDiscoveryInterval = 2;
                AutoDiscoveryTimer.Interval = new TimeSpan(0, 2, 0);
                AutoDiscoveryTimer.Start();
            }

            if (VersionCheckTimer != null)
            {
                VersionCheckTimer.Stop();
                VersionCheckTimer.Interval = new TimeSpan(0, 2, 0);
                VersionCheckTimer.Start();
            }

            ViewModel.StatusBarMessage = "Please wait while the Site Layout is being saved before upgrading...";

            //  Save Device List...
            await ViewModel.SaveSiteLayout();

            // Waits 2000 ms after the save has finished before handing control to the updater.
            await Task.Delay(2000);

            //  Update the application with the latest version..
            AutoUpdater.Start("https://updates.example/releases/PUBLIC_RELEASE_AutoUpdater.xml");
        }
        private void CloseAppErrorDialogButton_Click(object sender, RoutedEventArgs e)
        {
            ViewAppErrorsDialog.IsOpen = false;
        }
        //  When this is called the user wants to see the error messages of the session.
        private void ViewAppErrors_Click(object sender, RoutedEventArgs e)
        {
            // The grid is rebound to the session's error messages on every click. Opening toggles
            // IsOpen, so the same button also closes the dialog.
            AppErrorDataGrid.ItemsSource = ViewModel.ErrorFile.CurrentErrorMessages;
            ViewAppErrorsDialog.IsOpen = !ViewAppErrorsDialog.IsOpen;
        }
        /// <summary>
        /// Resyncs the selected device's local configuration. IsResyncLocalConfigActive is set and
        /// DeviceConnect is started. The handler then polls ViewModel.IsKeyReceived once per
        /// second: while SecondsWaiting is 0 through 10 it waits, so up to 11 one-second waits
        /// pass. When it reaches 11 the flag is cleared and an abort message is shown. If the key
        /// arrives, DeviceLogin runs and the flag is left set for the login.
        /// </summary>
        private async void BtnUpdateLocalConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int SecondsWaiting = 0;

                IsResyncLocalConfigActive = true;

                await DeviceConnect(true, ViewModel.SelectedDeviceSiteObj);

                while (ViewModel.IsKeyReceived == false)
                {
                    // The status text is written again on every pass, so the device name shown is
                    // read from the current selection each second.
                    if (SecondsWaiting <= 10)
                    {
                        ViewModel.StatusBarMessage = "Validating connection to " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                        await Task.Delay(1000);
                    }
                    else
                    {
                        IsResyncLocalConfigActive = false;
                        ViewModel.StatusBarMessage = "Unable to validate a connection to " + ViewModel.SelectedDeviceSiteObj.Name + "...ABORTING!";
                        break;
                    }
                    SecondsWaiting++;
                }
                // Checked again after the loop because the loop ends either when the key has
                // arrived or when it breaks on timeout.
                if (ViewModel.IsKeyReceived == true)
                {
                    ViewModel.StatusBarMessage = "Logging into " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                    await DeviceLogin(true, ViewModel.SelectedDeviceSiteObj);
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Opens the firmware dialog for every device in a folder. The file path, the third dialog
        /// line and the target-type selection are reset first. If the device-list selection is not
        /// a folder but the tree selection is, the tree's folder becomes SelectedDeviceSiteObj. A
        /// folder whose SiteObjects is null or empty gets a "no devices" message. Otherwise the
        /// main grid is disabled, the dialog opens in multi-device mode, and
        /// BeginUpdateFirmwareButton starts disabled.
        /// </summary>
        private async void BtnMultiDeviceFirwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewModel.FirmwareFilePath = "";
                UpdateFirmwareDialogLine3.Visibility = Visibility.Collapsed;
                FirmwareTargetDevice.SelectedIndex = -1;

                if (ViewModel.SelectedDeviceSiteObj.IsFolder == false && ((ViewModels.SiteObject)SiteLayoutTreeView.SelectedItem).IsFolder)
                {
                    ViewModel.SelectedDeviceSiteObj = SiteLayoutTreeView.SelectedItem as ViewModels.SiteObject;
                }

                if (ViewModel.SelectedDeviceSiteObj.SiteObjects != null)
                {
                    if (ViewModel.SelectedDeviceSiteObj.SiteObjects.Count > 0)
                    {
                        // The whole main grid is disabled while the dialog is open. This handler
                        // does not enable it again.
                        OuterMostGrid.IsEnabled = false;

                        UpdateFirmwareDialogTitle.Text = "Multi-Device Firmware Update";
                        UpdateFirmwareDialogLine1.Text = "Select the target device type, then locate the firmware update file/folder to use";
                        UpdateFirmwareDialogLine2.Text = "for each target device listed. Select BEGIN UPDATE to start the designated file transfer.";
                        SelectTargetDeviceArea.Visibility = Visibility.Visible;

                        // Shows the file area only when a path is set. The area and its name text
                        // are hidden and emptied when the path is empty.
                        if (ViewModel.FirmwareFilePath != "")
                        {
                            UpdateFirmwareFileArea.Visibility = Visibility.Visible;
                            UpdateFirmwareFileName.Text = ViewModel.FirmwareFilePath;
                        }
                        else
                        {
                            UpdateFirmwareFileArea.Visibility = Visibility.Collapsed;
                            UpdateFirmwareFileName.Text = "";
                        }

                        BeginUpdateFirmwareButton.IsEnabled = false;
                        // IsMultiDeviceFirmwareUpdateActive marks the shared UpdateFirmwareDialog
                        // as being in multi-device mode.
                        IsMultiDeviceFirmwareUpdateActive = true;

                        UpdateFirmwareDialog.IsOpen = true;
                    }
                    else
                    {
                        await this.ShowMessageAsync("Multi-Device Firmware Update Error", "There are no devices found.", MessageDialogStyle.Affirmative);
                    }
                }
                else
                {
                    await this.ShowMessageAsync("Multi-Device Firmware Update Error", "There are no devices found.", MessageDialogStyle.Affirmative);
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Loads a named site layout. A network interface must be selected in NetDeviceList2 first;
        /// if none is, the manage dialog is closed, a warning is shown, and the dialog is reopened.
        /// The manage dialog is also closed while the confirmation shows the chosen interface and
        /// layout. Cancel reopens it. OK makes the layout active, stamps its access date, saves the
        /// layout list and runs InitialStartupSequence.
        /// </summary>
        private async void OpenSiteLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (NetDeviceList2.SelectedIndex >= 0)
                {
                    if (MultiSiteLayoutsList.SelectedItem != null)
                    {
                        ViewModels.MultiSiteLayout SelectedSiteLayout = (ViewModels.MultiSiteLayout)MultiSiteLayoutsList.SelectedItem;
                        if (SelectedSiteLayout != null)
                        {
                            ManageMultiSiteLayoutsDialog.IsOpen = false;
                            if (await this.ShowMessageAsync("Confirm Matching Network Interface with Site Layout", "There could be undesired devices discovered for the site layout selected if the wrong network interface is chosen.\n" +
                                                 "Please confirm the following is correct and click OK to continue or Cancel to make a change.\n\n" +
                                                 "Network Interface: " + ((ViewModels.NetworkDevice)NetDeviceList2.SelectedItem).Description + " (" + ((ViewModels.NetworkDevice)NetDeviceList2.SelectedItem).Name +
                                                    "/" + ((ViewModels.NetworkDevice)NetDeviceList2.SelectedItem).IPAddress + ")" + "\n" +
                                                 "Site Layout: " + ((ViewModels.MultiSiteLayout)MultiSiteLayoutsList.SelectedItem).Name, MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                            {
                                ViewModel.ActiveSiteLayout = SelectedSiteLayout.Name;
                                // Matching is by Name, so every entry with the chosen name gets
                                // the current time as LastAccessedDate.
                                foreach (ViewModels.MultiSiteLayout siteLayout in ViewModel.multiSiteLayouts)
                                {
                                    if (siteLayout.Name == SelectedSiteLayout.Name)
                                    {
                                        siteLayout.LastAccessedDate = DateTime.Now;
                                    }
                                }
                                await ViewModel.SaveMultiSiteLayout();

                                ManageMultiSiteLayoutsDialog.IsOpen = false;

                                // The startup sequence runs after the layout list has been saved
                                // with the new active layout.
                                await InitialStartupSequence();
                            }
                            else
                            {
                                ManageMultiSiteLayoutsDialog.IsOpen = true;
                            }
                        }
                    }
                }
                else
                {
                    ManageMultiSiteLayoutsDialog.IsOpen = false;
                    await this.ShowMessageAsync("NETWORK INTERFACE WARNING", "A network interface must be selected before loading a site layout.\n" +
                                                "Please select the appropriate network interface to use with the selected site layout.", MessageDialogStyle.Affirmative);
                    ManageMultiSiteLayoutsDialog.IsOpen = true;
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        /// <summary>
        /// Reuses ManageFolderDialog with site-layout texts and an empty entry for the new name.
        /// </summary>
        private void NewSiteLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            ManageFolderDialogTitle.Text = "Create New Site Layout";
            ManageFolderDialogLabel.Text = "New Site Layout Name: ";
            ManageFolderDialogEntry.Text = "";
            ManageFolderDialog.IsOpen = true;
        }
        /// <summary>
        /// Prefills the entry with the selected layout's Name. The selection handler at the end
        /// keeps this button disabled while no layout is selected.
        /// </summary>
        private void RenameSiteLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            ManageFolderDialogTitle.Text = "Rename Site Layout";
            ManageFolderDialogLabel.Text = "Site Layout Name: ";
            ManageFolderDialogEntry.Text = ((ViewModels.MultiSiteLayout)MultiSiteLayoutsList.SelectedItem).Name;
            ManageFolderDialog.IsOpen = true;
        }
        /// <summary>
        /// The manage dialog is closed while the delete confirmation is shown. On OK, the selected
        /// layout is deleted by name and the list is rebound to multiSiteLayouts. The manage dialog
        /// reopens whether or not the deletion went ahead.
        /// </summary>
        private async void DeleteSiteLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ManageMultiSiteLayoutsDialog.IsOpen = false;
                if(await this.ShowMessageAsync("DELETE SITE LAYOUT CONFIRMATION", "Please confirm by clicking OK to permanently remove the " + ((ViewModels.MultiSiteLayout)MultiSiteLayoutsList.SelectedItem).Name + " site layout from this PC.", MessageDialogStyle.AffirmativeAndNegative)== MessageDialogResult.Affirmative)
                {
                    await ViewModel.DeleteMultiSiteLayout(((ViewModels.MultiSiteLayout)MultiSiteLayoutsList.SelectedItem).Name);
                    MultiSiteLayoutsList.ItemsSource = ViewModel.multiSiteLayouts;
                }
                ManageMultiSiteLayoutsDialog.IsOpen = true;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Rename and delete cast MultiSiteLayoutsList.SelectedItem directly, and these three
        /// IsEnabled settings keep their buttons from being clicked with no selection.
        /// </summary>
        private void MultiSiteLayoutsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The three buttons are enabled only while a layout is selected.
            RenameSiteLayoutButton.IsEnabled = MultiSiteLayoutsList.SelectedItem != null;
            DeleteSiteLayoutButton.IsEnabled = MultiSiteLayoutsList.SelectedItem != null;
            OpenSiteLayoutButton.IsEnabled = MultiSiteLayoutsList.SelectedItem != null;
        }
    }
}
