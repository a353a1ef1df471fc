using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows.Media;
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using System.Linq;
using System.Net;
using System.IO.Compression;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// This partial class contains the contols and events.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        #region "*** INITIAL SETUP SEQUENCE CONTROLS ***"
        // When the user selects a multi-site layout from the list displayed, it double-clicks
        // to initiate an initial startup sequence that loads the selled site layout file.
        private async void MultiSiteLayoutsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Both a network interface and a layout must be selected. With no layout selected,
            // nothing happens. The selected item must be a MultiSiteLayout or the cast throws, and
            // that is logged below.
            try
            {
                // Check that a network interface has been selected first...
                if (NetDeviceList2.SelectedIndex >= 0)
                {
                    // Check for a selected multi-site layout...
                    if (MultiSiteLayoutsList.SelectedItem != null)
                    {
                        // Load the selected Multi-Site Layout object...
                        MultiSiteLayout SelectedSiteLayout = (MultiSiteLayout)MultiSiteLayoutsList.SelectedItem;
                        if (SelectedSiteLayout != null)
                        {
                            // The layout dialog is closed while the confirmation is shown. It is
                            // reopened if the user cancels, so the user returns to the picker.
                            ManageMultiSiteLayoutsDialog.IsOpen = false;
                            // Show a confirmation that a network interface is attached to the selected layout...
                            if (await this.ShowMessageAsync("Confirm Matching Network Interface with Site Layout", "There could be undesired devices discovered for the site layout selected if the wrong network interface is chosen.\n" +
                                "Please confirm the following is correct and click OK to continue or Cancel to make a change.\n\n" +
                                "Network Interface: " + ((NetworkDevice)NetDeviceList2.SelectedItem).Description + " (" + ((NetworkDevice)NetDeviceList2.SelectedItem).Name + "/" + ((NetworkDevice)NetDeviceList2.SelectedItem).IPAddress + ")\n" +
                                "Site Layout: " + ((MultiSiteLayout)MultiSiteLayoutsList.SelectedItem).Name, MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                            {
                                // Set the new Active Site Layout...
                                ViewModel.ActiveSiteLayout = SelectedSiteLayout.Name;

                                // Update the Date/Time the site layout was last loaded/accessed...
                                foreach (MultiSiteLayout SiteLayout in ViewModel.multiSiteLayouts)
                                {
                                    // Matching is by Name, so every layout sharing the selected
                                    // name gets the new access time.
                                    if (SiteLayout.Name == SelectedSiteLayout.Name)
                                    {
                                        SiteLayout.LastAccessedDate = DateTime.Now;
                                    }
                                }
                                // The access time is saved before startup begins, so it is stored
                                // even if the startup sequence fails.
                                await ViewModel.SaveMultiSiteLayout();

                                // Close the Manage Multi-Site Layout Dialog...
                                ManageMultiSiteLayoutsDialog.IsOpen = false;

                                // Start up this instance of the app...
                                await InitialStartupSequence();
                            }
                            else
                            {
                                ManageMultiSiteLayoutsDialog.IsOpen = true;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // The same close, message, reopen pattern applies when no network interface is
                    // selected. The picker comes back afterwards.
                    ManageMultiSiteLayoutsDialog.IsOpen = false;
                    await this.ShowMessageAsync("NETWORK INTERFACE WARNING", "A network interface must be selected before loading a site layout.\n" +
                        "Please select the appropriate network interface to use with the selected site layout.");
                    ManageMultiSiteLayoutsDialog.IsOpen = true;
                }
            }
            catch (Exception eMouseDoubleClick)
            {
                // This handler is async void, so every exception is logged here and none escapes
                // to the dispatcher.
                ViewModel.ErrorFile.CaughtErrorMsg(eMouseDoubleClick);
            }
        }
        #endregion

        // *** SITE CONTROLS SEQUENCE ***

        // This area of the app has all of the settings you need to control the device.
        // This button removes all of the devices from the site layout that are currently unavailable...
        private async void BtnSiteCleanUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The count is captured before the removal runs. The final message therefore
                // reports the number found, whatever the removal does to DevicesToRemove.
                int TempDeviceCount = 0;
                if (await this.ShowMessageAsync("DELETE UNAVAILABLE DEVICES CONFIRMATION", "Please confirm by clicking OK to permanently remove all of the devices 'Currently Unavailable'.", MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                {
                    ViewModel.StatusBarMessage = "Please wait while searching through the site...";

                    // Temporarily turn off the tree view, so it won't use too much resources while working...
                    SiteLayoutTreeView.ItemsSource = null;

                    // Find all devices in the layout that are currently unavailable and add them to a list...
                    await ViewModel.FindUnavailableDevices(ViewModel.SiteLayout);

                    // Nest update the status bar with the amount of devices that need to be removed...
                    ViewModel.StatusBarMessage = "Removing " + ViewModel.DevicesToRemove.Count.ToString() + " devices...";
                    TempDeviceCount = ViewModel.DevicesToRemove.Count;

                    // Reset to the default parent folder for the tree view if need be to prevent a crash...
                    foreach (int i in ViewModel.DevicesToRemove)
                    {
                        // When the currently selected object is among those being removed, focus
                        // moves to the first root container so the selection is no longer on a
                        // removed device. A null container is skipped.
                        if (i == ViewModel.SelectedDeviceSiteObj.SiteObjectID)
                        {
                            TreeViewItem siteTreeRootContainer = SiteLayoutTreeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                            if (siteTreeRootContainer != null)
                            {
                                siteTreeRootContainer.Focus();
                            }
                        }
                    }

                    // If at least one device needs to be deleted, then delete the devices...
                    if (ViewModel.DevicesToRemove.Count > 0)
                    {
                        // Remove the devices in the list...
                        await ViewModel.RemoveDesignatedDevices();
                    }

                    // Lastly, send a message to the status bar that the job is complete...
                    ViewModel.StatusBarMessage = "Removed " + TempDeviceCount.ToString() + " devices from the site that were 'Currently Unavailable'.";

                    // Turn back on the tree view now that the data is ready...
                    SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                    await RefreshSiteLayout();
                    GC.Collect();
                }
            }
            catch (Exception eBtnSiteCleanup)
            {
                // The tree view's ItemsSource was set to null at the start of the cleanup.
                // Rebinding here keeps the tree from staying empty after a failure.
                ViewModel.StatusBarMessage = "ERROR while cleaning up site!";
                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                ViewModel.ErrorFile.CaughtErrorMsg(eBtnSiteCleanup);
            }
        }

        // This button will attempt a remote reboot of the device...
        private async void AttemptRebootDevice(object sender, RoutedEventArgs e)
        {
            try
            {
                // First connect to the device...
                int SecondsWaiting = 0;
                if (await this.ShowMessageAsync("Reboot Device Confirmation", "You are about to reboot the device remotely.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
                {
                    // Both active flags are set once the user has confirmed. The timeout branch
                    // below clears them, or RefreshConfig once it has sent the reboot.
                    IsAttemptRebootDeviceActive = true;
                    IsResyncLocalConfigActive = true;
                    await DeviceConnect(true, ViewModel.SelectedDeviceSiteObj);

                    // Polling allows about eleven seconds. SecondsWaiting is checked at 0 through
                    // 10, which gives eleven 1-second waits, and the twelfth pass aborts. The loop
                    // also ends as soon as IsKeyReceived turns true.
                    while (!ViewModel.IsKeyReceived)
                    {
                        if (SecondsWaiting <= 10)
                        {
                            ViewModel.StatusBarMessage = "Validating connection to " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                            await Task.Delay(1000);
                        }
                        else
                        {
                            IsAttemptRebootDeviceActive = false;
                            IsResyncLocalConfigActive = false;
                            ViewModel.StatusBarMessage = "Unable to validate a connection to " + ViewModel.SelectedDeviceSiteObj.Name + "...ABORTING!";
                            break;
                        }
                        SecondsWaiting++;
                    }

                    // The loop above ends either because the key arrived or because of the timeout
                    // break, so login is attempted only on the first of those.
                    if (ViewModel.IsKeyReceived)
                    {
                        ViewModel.StatusBarMessage = "Logging into " + ViewModel.SelectedDeviceSiteObj.Name + "...";
                        await DeviceLogin(true, ViewModel.SelectedDeviceSiteObj);
                    }
                }
            }
            catch (Exception eResyncLocalConfig)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(eResyncLocalConfig);
            }
        }

        // This button controls the selected device transparency feature - which is automatically turned ON when selecting
        // a folder, so all of the devices nested in the folder are shown as transparent with the connect/disconnect/reboot
        // device buttons active for the purpose of mass connection/disconnection/reboot.  When transparent device mode is off,
        // then all of the controller buttons are turned off for the connect/disconnect/reboot function.
        private async void BtnToggleCascadingDevices_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips transparent-folder mode. Site cleanup stays disabled for as long as
            // the mode is on.
            ViewModel.IsTransparentFoldersEnabled = !ViewModel.IsTransparentFoldersEnabled;

            if (ViewModel.IsTransparentFoldersEnabled)
            {
                btnSiteCleanUp.IsEnabled = false;
                TransparentFolderMode.Visibility = Visibility.Visible;
                // Green marks transparent mode on, and gray marks it off.
                btnToggleCascadingDevices.Background = new SolidColorBrush(Color.FromRgb(0, 128, 0));
            }
            else
            {
                btnSiteCleanUp.IsEnabled = true;
                TransparentFolderMode.Visibility = Visibility.Collapsed;
                btnToggleCascadingDevices.Background = new SolidColorBrush(Color.FromRgb(105, 105, 105));
            }

            // If the selected object is a folder, then display the Device Management page...
            if (ViewModel.SelectedDeviceSiteObj.IsFolder)
            {
                SelectedFolderArea.Visibility = Visibility.Visible;
                SelectedDeviceArea.Visibility = Visibility.Collapsed;

                SiteLayoutTreeView.ContextMenu = SiteLayoutTreeView.Resources["FolderContext"] as ContextMenu;

                // Just as a precaution, make sure the selected object folder actually has devices in it...
                if (ViewModel.SelectedDeviceSiteObj.SiteObjects != null)
                {
                    // Clear the collection of devices first to prepare it for any selected device transparent mode actions...
                    if (FilteredDeviceList != null)
                    {
                        // The old collection is emptied and replaced with a new instance. Anything
                        // still bound to the old one sees it empty.
                        FilteredDeviceList.Clear();
                        FilteredDeviceList = null;
                    }
                    FilteredDeviceList = new ObservableCollection<SiteObject>();

                    // Populate the transparent device list here first...
                    if (ViewModel.IsTransparentFoldersEnabled)
                    {
                        await FindDevicesNested(ViewModel.SelectedDeviceSiteObj);
                    }

                    if (ViewModel.SelectedDeviceSiteObj.SiteObjects.Count > 0)
                    {
                        // Remove any folder objects from the device list first...
                        if (FilteredDeviceList != null)
                        {
                            // With transparent mode on, the nested search fills the list first. If
                            // it leaves the list empty, the folder's direct non-folder children
                            // are used instead.
                            if (FilteredDeviceList.Count == 0)
                            {
                                FilteredDeviceList = new ObservableCollection<SiteObject>(ViewModel.SelectedDeviceSiteObj.SiteObjects.Where(so => so.IsFolder == false));
                            }
                        }
                        else
                        {
                            // A null list is rebuilt from the direct non-folder children.
                            FilteredDeviceList = new ObservableCollection<SiteObject>(ViewModel.SelectedDeviceSiteObj.SiteObjects.Where(so => so.IsFolder == false));
                        }

                        // The ListView is detached before the new collection is assigned, so it
                        // regenerates its items from the new list.
                        SelectedSiteObjectList.ItemsSource = null;
                        ViewModel.SelectedSiteObjects = FilteredDeviceList;
                        SelectedSiteObjectList.ItemsSource = FilteredDeviceList;
                        int DeviceCount = FilteredDeviceList.Count;
                        // The header uses the singular form for exactly one device, so "Name [1
                        // device]" is shown, and otherwise "Name [3 devices]".
                        if (DeviceCount == 1)
                        {
                            SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name + " [" + DeviceCount.ToString() + " device]";
                        }
                        else
                        {
                            SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name + " [" + DeviceCount.ToString() + " devices]";
                        }

                        // To refresh the list width correctly, find the current list element width...
                        ListViewItem firstDeviceContainer = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
                        // The container is null when the first row has not been generated yet. In
                        // that case the width-based refresh is skipped.
                        if (firstDeviceContainer != null)
                        {
                            CurrentDeviceListItemWidth = firstDeviceContainer.ActualWidth;
                            // Execute the Refresh Device List method...
                            await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(this.RefreshDeviceList), CurrentDeviceListItemWidth);
                        }

                        // Also, if enabled, update the columns...
                        await UpdateWindowElements();

                        // Also, if enabled, update the columns in the device selection list...
                        if (AppSettingsDeviceGridColumns.SelectedIndex == 0)
                        {
                            DiscoveryGridColumns = 24;
                        }

                        // The timer is only re-enabled here, never created. If it is null, nothing
                        // happens.
                        if (RefreshDeviceListTimer != null)
                        {
                            RefreshDeviceListTimer.IsEnabled = true;
                        }
                    }
                    else
                    {
                        // A folder with no children shows its name without a device count. The
                        // same applies at 310 when SiteObjects is null.
                        SelectedSiteObjectList.ItemsSource = null;
                        SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name;
                    }
                }
                else
                {
                    SelectedSiteObjectList.ItemsSource = null;
                    SiteObjectsListFolderName.Text = ViewModel.SelectedDeviceSiteObj.Name;
                }
            }
        }
        #region "*** HIDDEN CONTROLS & DIALOGS ***"
        // Hidden functionality grids and controls...
        // These controls and events have been created in the UI, but are not visible to the end user.
        // They are meant to serve the purpose of added fuctionality for doing things like force-connecting to a device
        // that has been locked out from allowing connections, or to display an 'Attempt Reboot Device' functionality added
        // to the V2 devices to facilitate remote rebooting when necessary.

        // This event occurs when the user Right-clicks the 'Communications' tab group on the UI so that the user can
        // then ignore the setting to not allow connection for the specific device/
        private void StatusTabItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Check for the Left-Control key...
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Both flags are flipped together, so they keep whatever relation they had before.
                // The Ctrl + right-click on either tab toggles the same shared state, so a click
                // on one tab undoes a click on the other.
                IsDeviceConnectionOverride = !IsDeviceConnectionOverride;
                IsDeviceConnectionLocked = !IsDeviceConnectionLocked;

                // The two lock icons always follow IsDeviceConnectionLocked.
                if (IsDeviceConnectionLocked)
                {
                    ConnectionLock1.Visibility = Visibility.Visible;
                    ConnectionLock2.Visibility = Visibility.Visible;
                }
                else
                {
                    ConnectionLock1.Visibility = Visibility.Collapsed;
                    ConnectionLock2.Visibility = Visibility.Collapsed;
                }
            }
        }

        // This event occurs when the user Right-clicks the 'Device Configuration' tab group on the UI so that the user can
        // then ignore the setting to not allow connection for the specific device/
        private void ConfigurationTabItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Check for the Left-Control key...
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // This is the same shared toggle as the Communications tab, and it must stay in
                // step with that handler.
                IsDeviceConnectionOverride = !IsDeviceConnectionOverride;
                IsDeviceConnectionLocked = !IsDeviceConnectionLocked;

                if (IsDeviceConnectionLocked)
                {
                    ConnectionLock1.Visibility = Visibility.Visible;
                    ConnectionLock2.Visibility = Visibility.Visible;
                }
                else
                {
                    ConnectionLock1.Visibility = Visibility.Collapsed;
                    ConnectionLock2.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Ctrl + right-click flips the multicast button and the debug area independently, each
        /// according to its own current visibility. The window elements are then updated because
        /// the layout has changed.
        /// </summary>
        private async void AppSettings_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Check for the Left-Control key...
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Toggle the Multi-cast Client pause button from the display...
                if (btnToggleMulticast.Visibility == Visibility.Collapsed)
                {
                    btnToggleMulticast.Visibility = Visibility.Visible;
                }
                else
                {
                    btnToggleMulticast.Visibility = Visibility.Collapsed;
                }

                // Toggle the debug module on/off...
                if (DebugArea.Visibility == Visibility.Visible)
                {
                    DebugArea.Visibility = Visibility.Collapsed;
                }
                else
                {
                    DebugArea.Visibility = Visibility.Visible;
                }

                // Update any of the elements on the window display that need to be updated...
                await UpdateWindowElements();
            }
        }

        // This closes the debug dialog and collapses the Y-space...
        private void CloseDebugDialogButton_Click(object sender, RoutedEventArgs e)
        {
            // Only an actual height of exactly 90 counts as collapsed. Any other height collapses
            // the area back to 90. Expanding uses GridAreaHeight + 90, so a GridAreaHeight of 400
            // gives 490.
            if (DebugArea.ActualHeight == 90)
            {
                // Height, MinHeight and MaxHeight are set to the same value so the editor keeps
                // exactly that height, whatever the surrounding layout does.
                DebugArea.Height = ViewModel.GridAreaHeight + 90;
                DebugEditor.MinHeight = ViewModel.GridAreaHeight + 90;
                DebugEditor.MaxHeight = ViewModel.GridAreaHeight + 90;
                DebugEditor.Height = ViewModel.GridAreaHeight + 90;
                CloseDebugDialogButton.Content = "\ue70d"; // Arrow Up
            }
            else
            {
                DebugArea.Height = 90;
                DebugEditor.MinHeight = 90;
                DebugEditor.MaxHeight = 90;
                DebugEditor.Height = 90;
                CloseDebugDialogButton.Content = "\ue70e"; // Arrow Down
            }
        }
        #endregion
        #region "*** NFC CARD READER/WRITER TOOL CONTROLS ***"

        #region "*** NFC CARD READER ***"
        // This event attempts to format the connected card...
        private async void btnNFC_ToolFormatCard_Click(object sender, RoutedEventArgs e)
        {
            // The shield is shown before the confirmation and is hidden on both the Yes and No
            // paths at 439.
            ProcessingMessage.Text = "FORMATTING CARD...";
            ProcessingShield.Visibility = Visibility.Visible;

            if (await this.ShowMessageAsync("Format Connected Card Confirmation", "Would you like to completely erase any data on the connected card and reformat it?\n\nThis operation cannot be undone.", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings()
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No"
            }) == MessageDialogResult.Affirmative)
            {
                
                // Format the card...
                await ViewModel.FormatCard();
                await this.ShowMessageAsync("Format/Erase Complete", "The card was formatted successfully!", MessageDialogStyle.Affirmative);
            }
            ProcessingShield.Visibility = Visibility.Collapsed;
        }

        // This event attempts to write the desired Acesss Control data to the card...
        private async void btnNFC_ToolWriteCard_Click(object sender, RoutedEventArgs e)
        {
            // The shield is shown before the confirmation and is hidden on both paths at 461.
            ProcessingMessage.Text = "WRITING CARD...";
            ProcessingShield.Visibility = Visibility.Visible;

            if (await this.ShowMessageAsync("Write Settings to Connected Card Confirmation", "Would you like to completely erase any data on the connected card and write the new Access Control settings to it?\n\nThis operation cannot be undone.", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings()
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No"
            }) == MessageDialogResult.Affirmative)
            {
                // OK, write the desired config to the card...
                ConfigData SendingConfig = JsonConvert.DeserializeObject<ConfigData>(JsonConvert.SerializeObject(ViewModel.NfcConfigData[0]));
                await ViewModel.WriteNfcConfig(SendingConfig);
                SendingConfig = null;

                await this.ShowMessageAsync("Write/Save Complete", "The Access Control setting were successfully written to the card!", MessageDialogStyle.Affirmative);
            }
            ProcessingShield.Visibility = Visibility.Collapsed;
        }

        // This event refreshes the list of devices...
        private async void btnRefreshNFC_ReaderList_Click(object sender, RoutedEventArgs e)
        {
            // A false result from RefreshNfcReaders means no supported reader was found, and the
            // user is told so.
            if (!RefreshNfcReaders())
            {
                // No compatible NFC Readers were found to connect to...
                await this.ShowMessageAsync("No NFC Readers Found", "Unable to find an NFC Reader to use.\n" +
                    "Ensure that one of the supported readers are connected to the PC.\n" +
                    "A list of supported NFC readers can be found bu clicking the View Supported Readers button.");
            }
        }

        // This event connects to the selected supported device...
        private void btnConnectNfcReader_Click(object sender, RoutedEventArgs e)
        {
            // First check that a device is selected...
            if (NFC_ReaderList.SelectedIndex >= 0)
            {
                // Attempt to connect the the selected NFC Reader device...
                ViewModel.ConnectToNfcReader(NFC_ReaderList.Text);

                // Check to see if the NFC Reader is connected...
                if (ViewModel.IsNfcCardReaderConnected())
                {
                    // The status only changes on a successful connection. A failed connection
                    // leaves the previous text in place.
                    CardReaderStatusText.Text = "CONNECTED";
                    CardReaderStatusIcon.Text = "\ue73a"; // Green check-mark
                    CardReaderStatusIcon.Foreground = new SolidColorBrush(Colors.Green);
                    NFC_ConnectionStatus.Text = "Touch an NFC card to the reader...";
                    NFC_ToolInstructions.Text = "INSTRUCTIONS:\n" +
                        "The attached NFC reader, " + NFC_ReaderList.Text + ", is now connected.\n" +
                        "Touch a MIFARE Classic tag to the card reader to attempt connecting and reading.\n" +
                        "Please be patient as the tag is being scanned by allowing it to remain in contact with the card reader.";
                }
            }
        }

        // This event is triggered to list a status message after analyzing the NFC card and reading it
        // to let the user know if the card was detected, what kind of card it is and/or if the card has the
        // necessary information stored on it to read and determine if the card is an Access Control card or not...
        private async void ViewModel_OnNfcCardStatusChange(bool IsProcessingCard, bool IsFinishedProcessing, string StatusMessage)
        {
            // There are three handled states: processing, not detected, and finished. The
            // combination of IsProcessingCard true with IsFinishedProcessing true matches none of
            // them and changes nothing.
            if (IsProcessingCard == true && IsFinishedProcessing == false)
            {
                NfcCardStatusIcon.Text = "\ue783"; // Circle with exclamation mark
                NfcCardStatusIcon.Foreground = new SolidColorBrush(Colors.Yellow);
                NfcCardStatusText.Text = "Processing card...";
                NFC_ConnectionStatus.Text = StatusMessage;
                btnNFC_ToolFormatCard.IsEnabled = false;
                btnNFC_ToolWriteCard.IsEnabled = false;
                NFC_StopReadingCard.Visibility = Visibility.Visible;
            }
            // The not-detected state resets IsNfcTemplateLoaded, so the next successful read binds
            // and selects the template again.
            if (IsProcessingCard == false && IsFinishedProcessing == false)
            {
                NfcCardStatusIcon.Text = "\ue783"; // Red circle with exclamation mark
                NfcCardStatusIcon.Foreground = new SolidColorBrush(Colors.Red);
                NfcCardStatusText.Text = "Not Detected!";
                NFC_ConnectionStatus.Text = StatusMessage;
                NFC_ConnectionGrid.Visibility = Visibility.Visible;
                NfcConfigInnerGrid.Visibility = Visibility.Collapsed;
                btnNFC_ToolFormatCard.IsEnabled = false;
                btnNFC_ToolWriteCard.IsEnabled = false;
                NFC_ConnectionStatus.Text = "Touch an NFC card to the reader...";
                NFC_ToolInstructions.Text = "INSTRUCTIONS:\n" +
                    "The attached NFC reader, " + NFC_ReaderList.Text + ", is now connected.\n" +
                    "Touch a MIFARE Classic tag to the card reader to attempt connecting and reading.\n" +
                    "Please be patient as the tag is being scanned by allowing it to remain in contact with the card reader.";
                NFC_StopReadingCard.Visibility = Visibility.Collapsed;
                IsNfcTemplateLoaded = false;
            }
            if (IsProcessingCard == false && IsFinishedProcessing == true)
            {
                // The tree is bound only on the first finished read after a reset. Later finished
                // events keep the current binding and selection.
                if (IsNfcTemplateLoaded == false)
                {
                    NfcConfigTreeViewSections.ItemsSource = ViewModel.NfcConfigData;
                }
                // No template, or one without sections, leaves nothing to select.
                if (ViewModel.NfcConfigData?.Count > 0 && ViewModel.NfcConfigData[0].Sections?.Count > 0)
                {
                    await SelectConfigItem(ViewModel.NfcConfigData,
                       ViewModel.NfcConfigData[0].Sections[0].Title, null);
                }

                // The first tree item is selected and its section shown only once per loaded
                // template. The title is trimmed by three characters here in the same way as in
                // the selection handler.
                if (NfcConfigTreeViewSections.Items.Count > 0 && IsNfcTemplateLoaded == false)
                {
                    TreeViewItem firstSectionContainer = NfcConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                    if (firstSectionContainer != null)
                    {
                        firstSectionContainer.Focus();
                        firstSectionContainer.IsSelected = true;
                    }

                    // Before activating and Native-States, make sure that the current NFC config packet is valid...
                    if (ViewModel.NfcConfigData != null)
                    {
                        // Text to display in the window...
                        NfcConfigSectionName.Text = ViewModel.NfcConfigData[0].Title.Substring(0, ViewModel.NfcConfigData[0].Title.Length - 3);
                        // When the first section has settings, they are shown directly. Otherwise
                        // the tree gets focus, and the keystroke timer starts only if that focus
                        // succeeds.
                        if (ViewModel.NfcConfigData[0].Settings != null)
                        {
                            // Reset the local Active Config Settings Data collection...
                            ViewModel.NfcSettingsData.Clear();

                            // Now build the global Active Config Settings Data collection...
                            ViewModel.NfcSettingsData = new ObservableCollection<ConfigSettings>(ViewModel.NfcConfigData[0].Settings);
                            NfcConfigSettingsListView.ItemsSource = ViewModel.NfcSettingsData;
                            NfcConfigSectionScroll.ScrollToHome();
                        }
                        else
                        {
                            NfcConfigTreeViewSections.Focusable = true;
                            if (NfcConfigTreeViewSections.Focus())
                            {
                                SendKeyStrokeTimer.Start();
                            }
                        }

                    }
                    // Set after the first load, so later finished events skip rebinding. It is
                    // cleared again only when a card is reported as not detected.
                    IsNfcTemplateLoaded = true;
                }

                // Make the reader/writer tools control visible...
                NfcCardStatusText.Text = "CONNECTED";
                NfcCardStatusIcon.Text = "\ue73a"; // Green check-mark
                NfcCardStatusIcon.Foreground = new SolidColorBrush(Colors.Green);
                NFC_ConnectionStatus.Text = StatusMessage;
                NFC_ConnectionGrid.Visibility = Visibility.Collapsed;
                NfcConfigInnerGrid.Visibility = Visibility.Visible;
                btnNFC_ToolFormatCard.IsEnabled = true;
                btnNFC_ToolWriteCard.IsEnabled = true;
                NFC_ToolInstructions.Text = "INSTRUCTIONS:\n" +
                    StatusMessage + "\n" +
                    "Configure the Access Control settings below and Write/Save them to the connected card when ready.";
                NFC_StopReadingCard.Visibility = Visibility.Collapsed;
                // The version shown comes from the first config entry, even when another section
                // is selected.
                ViewModel.StatusBarMessage = "Loaded Feature Access configuration (ver. " + ViewModel.NfcConfigData?.FirstOrDefault()?.Version + ")";
            }
        }

        private void NfcConfigTreeViewSections_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Titles are shown with their last three characters dropped, so a 10-character title
            // shows 7. A title shorter than three characters throws, and that is caught below. A
            // NewValue that is not a ConfigData also throws here and is logged.
            try
            {
                // Just to precaution the explorer view...
                if (e.NewValue != null)
                {
                    // Clear the Section list form out to prepare for new section data...
                    NfcConfigSettingsListView.ItemsSource = null;

                    // Text to display in the window...
                    NfcConfigSectionName.Text = ((ConfigData)e.NewValue).Title.Substring(0, ((ConfigData)e.NewValue).Title.Length - 3);
                    if (((ConfigData)e.NewValue).Settings != null)
                    {
                        // A section whose Settings is empty leaves the list cleared. A null
                        // Settings starts the keystroke timer instead.
                        if (((ConfigData)e.NewValue).Settings.Count() > 0)
                        {
                            ViewModel.NfcSettingsData = new ObservableCollection<ConfigSettings>(((ConfigData)e.NewValue).Settings);
                            NfcConfigSettingsListView.ItemsSource = ViewModel.NfcSettingsData;
                            NfcConfigSectionScroll.ScrollToHome();
                        }
                    }
                    else
                    {
                        SendKeyStrokeTimer.Start();
                    }
                    ViewModel.StatusBarMessage = "Loaded Feature Access configuration (ver. " + ViewModel.NfcConfigData[0].Version + ")";
                }
            }
            catch (Exception eNfcConfigTreeSelectChange)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(eNfcConfigTreeSelectChange);
            }
        }

        // Hides the processing shield and returns the device to multi-cast mode if it was stopped...
        private async void DismissProcessingShield_Click(object sender, RoutedEventArgs e)
        {
            // Discovery restarts only when it was paused. The flag and the pause-button look are
            // reset only after FindDevices returns. They must match the resume branch of
            // btnToggleMulticast_Click.
            if (IsMulticastStopped == true)
            {
                await FindDevices();
                IsMulticastStopped = false;
                btnToggleMulticast.Background = new SolidColorBrush(Color.FromRgb(178, 34, 34));
                btnToggleMulticast.Content = "\ue769"; //Pause Icon
                btnToggleMulticast.ToolTip = "Pause the Multicast Client";
            }
            // Both shields are hidden whether or not multicast was paused, so this button also
            // serves as a plain dismiss.
            MoreInfoProcessingShield.Visibility = Visibility.Collapsed;
            ProcessingShield.Visibility = Visibility.Collapsed;
        }

        // Aborts trying to read a card...
        private async void NFC_StopReadingCard_Click(object sender, RoutedEventArgs e)
        {
            // Cancel any attempts to read a card...
            ViewModel.CancelReadingNfcCard();

            // Report to the end user that the card is no longer being read...
            await this.ShowMessageAsync("NFC Card Reading Canceled", "The connected card is no longer trying to be read and all of the sectors were not successfully read.\n" +
                "Please remove the card from the reader and click OK.", MessageDialogStyle.Affirmative);
            // The stop button is hidden only after the user acknowledges the message.
            NFC_StopReadingCard.Visibility = Visibility.Collapsed;
        }
        #endregion

        private void AppSettingsDialog_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        // Enables the toggle to turn on/off the app update fuctionality in Metro UI Settings...
        private void AppSettingsDialog_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Check for the Left-Control key...
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Display the App Settings Allow App Update Toggle on the screen...
                AllowAppUpdateCheckingLabel.Visibility = Visibility.Visible;
                // This only shows the update toggle. Nothing here hides it again.
                AllowAppUpdateChecking.Visibility = Visibility.Visible;
            }
        }

        // Gives a message dialog window of supported NFC USB readers...
        private async void btnSupportedNfcReader_Click(object sender, RoutedEventArgs e)
        {
            await this.ShowMessageAsync("Supported NFC Card Readers", "The following USB NFC readers can be used to create Access Control Cards:\n\n" +
                "    1.) Advanced Card Systems Ltd. Model #ACR122\n" +
                "    2.) Advanced Card Systems Ltd. Model #ACR1252\n" +
                "    3.) Advanced Card Systems Ltd. Model #ACR1222L\n\n" +
                "NOTE: Verified to work with any MIFARE Classic® 1K NFC card.");
        }
        #endregion

        // This button stops or restarts the multi-cast listener...
        private async void btnToggleMulticast_Click(object sender, RoutedEventArgs e)
        {
            // IsMulticastStopped decides between pausing and resuming. It is set only after the
            // await completes, so a second click during that await still sees the old value.
            if (IsMulticastStopped == false)
            {
                // First, cancel the Multi-cast Listener...
                await ViewModel.CancelNetworkComm();
                IsMulticastStopped = true;

                // Force the button visual to change...
                btnToggleMulticast.Background = new SolidColorBrush(Color.FromRgb(34, 139, 34));
                btnToggleMulticast.Content = "\ue768"; //Play Icon
                btnToggleMulticast.ToolTip = "Start the Multicast Client";

                // Re-purpose the Processing Shield to tell the user that the device discovery is now stopped...
                ProcessingMessage.Text = "THE MULTICAST CLIENT IS PAUSED";
                // The shared processing shield is repurposed here. Its button now resumes
                // discovery through DismissProcessingShield_Click.
                DismissProcessingShield.Content = "RESUME";
                ProcessingShield.Visibility = Visibility.Visible;
            }
            else
            {
                // Resuming clears the flag only after FindDevices returns. The button look must
                // match the one set in DismissProcessingShield_Click.
                await FindDevices();
                IsMulticastStopped = false;
                btnToggleMulticast.Background = new SolidColorBrush(Color.FromRgb(178, 34, 34));
                btnToggleMulticast.Content = "\ue769"; //Pause Icon
                btnToggleMulticast.ToolTip = "Pause the Multicast Client";
            }
        }
    }
}
