/*
 * Turns a login result or a plain notice into a dialog and sets the window to match, then builds
 * the admin options panel from the permission codes the device reports. ShowMessageBox is the
 * entry point. A rejected login reopens the login prompt. A successful one polls for the first
 * configuration packet for about 30 seconds, then either logs out and returns to the device list
 * or unlocks the configuration and status tabs. The admin panel is rebuilt by calling
 * DisableAllAdminButtons, which hides every option and shrinks its grid row to zero, and then
 * reopening only the rows whose codes appear in the first configuration entry's Commands list.
 * Four window flags (resync, multi-device firmware update, reboot attempt, simple login/logout)
 * end the wait early when set and skip the timeout logout, connection timer, timezone and
 * admin-row steps.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Linq;

using System.IO.Ports;

using LibVLCSharp;
using LibVLCSharp.Shared;

using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;



using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using UniversalDeviceApplication.Properties;



namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// LoginStatus selects the behaviour. The default -1 only shows the dialog and logs it, 0
        /// means a rejected login, and 1 means a successful login. Because the method is async
        /// void, callers cannot await it, and control returns to them at its first await. Every
        /// exception is caught below so none escapes. When called from the UI thread, code after
        /// each await resumes there, which the direct control updates throughout depend on.
        /// </summary>
        async void ShowMessageBox(string MsgContent, string MsgTitle, int LoginStatus = -1)
        {
            try
            {
                // On success no dialog is shown, so the configuration wait begins at once. For 0
                // and -1 the user must dismiss the dialog before anything else in this method
                // runs.
                if (LoginStatus != 1)
                    await DialogManager.ShowMessageAsync(this, MsgTitle, MsgContent);
                
                // A device that is mid-update takes priority over the one picked in the list. The
                // chosen object supplies the name for status text, the address and port for the
                // tooltip, and the data context of the login prompt.
                SiteObject activeDevice = new SiteObject();

                if (ViewModel.ActiveDeviceUpdating == null)
                    activeDevice = ViewModel.SelectedDeviceSiteObj;
                else
                    activeDevice = ViewModel.ActiveDeviceUpdating;

                // Every call, whatever its status, also records "Title: Content" through
                // SendDebugMessage.
                await SendDebugMessage(MsgTitle + ": " + MsgContent);

                // Rejected login: the window returns to its disconnected layout, with only the
                // Devices and Tools tabs usable and the Devices tab (index 0) selected. The login
                // prompt is then reopened for another try.
                if (LoginStatus == 0)
                {
                    StatusBarItem2.ToolTip = "Device connection not established";
                    StatusBarItem2.Opacity = 0.1;

                    DeviceMessageArea.Visibility = Visibility.Hidden;
                    DevicesTabItem.IsEnabled = true;
                    ConfigurationTabItem.IsEnabled = false;
                    StatusTabItem.IsEnabled = false;
                    ToolsTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;

                    //Increment login attempts
                    ViewModel.LoginAttempts++;

                    // The status bar names the device chosen by the update-or-selection rule
                    // above.
                    ViewModel.StatusBarMessage = activeDevice.Name + " is waiting for login credentials...";


                    // For example, the first failure after a successful login takes the count from
                    // 0 to 1, so the label appears reading "Attempts: 1". The count is cleared
                    // again only on the connected path below.
                    if (ViewModel.LoginAttempts > 0)
                    {
                        LoginAttemptsText.Visibility = Visibility.Visible;
                        LoginAttemptsText.Text = "Attempts: " + ViewModel.LoginAttempts;
                    }


                    // The active device is bound before the prompt opens on the next line, so the
                    // prompt shows which device the credentials are for.
                    LoginDialogDataGrid.DataContext = activeDevice;

                    LoginDialog.IsOpen = true;

                }

                if (LoginStatus == 1)
                {
                    // Clearing the override and lock flags and hiding both lock icons marks the
                    // connection as unlocked before the configuration wait starts.
                    IsDeviceConnectionOverride = false;
                    IsDeviceConnectionLocked = false;
                    ConnectionLock1.Visibility = Visibility.Hidden;
                    ConnectionLock2.Visibility = Visibility.Hidden;

                    ViewModel.StatusBarMessage = "Login was successful!";

                    // The wait cursor stays for the whole configuration wait. It is restored to
                    // the arrow at the end of the method, or in the catch block if anything
                    // throws.
                    Mouse.OverrideCursor = Cursors.Wait;

                    // cnt counts 100 ms polls, so cnt / 10 is whole elapsed seconds by integer
                    // division (cnt 45 gives 4). spinner picks the rotating character shown in the
                    // status bar.
                    int cnt = 0;

                    int spinner = 1;
                    string spin_char = "";

                    // Set only when the 30-second limit ends the loop. Any other exit, including
                    // one caused by a background-operation flag, is reported below as received.
                    bool configDataTimeOut = false;
                    ViewModel.StatusBarMessage = spin_char + " Waiting for configuration data...";

                    // The loop runs while the view model still waits for the configuration packet
                    // and none of the four background-operation flags is set. If any flag is
                    // already true, the body never runs, cnt stays 0 and the report says 0
                    // seconds.
                    while (ViewModel.IsWaitingForConfigPacket == true && IsResyncLocalConfigActive == false && IsMultiDeviceFirmwareUpdateActive == false && IsAttemptRebootDeviceActive == false && IsSimpleLoginLogoutActive == false)
                    {
                        // Case 5 shows the same character as case 1 and resets spinner to 1, which
                        // the increment at the bottom turns into 2. The shown sequence is
                        // therefore \ | / - \ | / - and so on, repeating every four polls.
                        switch (spinner)
                        {
                            case 1:
                                spin_char = "\\"; break;
                            case 2:
                                spin_char = "|"; break;
                            case 3:
                                spin_char = "/"; break;
                            case 4:
                                spin_char = "-"; break;
                            case 5:
                                spin_char = "\\"; spinner = 1; break;

                            default:
                                break;
                        }

                        // The limit is checked before each delay, so the loop ends when cnt
                        // reaches 300 (300 / 10 = 30) after 300 delays of 100 ms, plus whatever
                        // time the loop itself takes. At cnt 299 the check gives 29 and one more
                        // poll runs.
                        if (cnt / 10 >= 30)
                        {
                            configDataTimeOut = true;
                            break;
                        }

                        ViewModel.StatusBarMessage = spin_char + "  Waiting for configuration data...(" + (cnt / 10) + " sec.)";
                        // Awaiting the delay yields the UI thread between polls, so the window
                        // stays responsive and IsWaitingForConfigPacket and the flags can change
                        // before the next check.
                        await Task.Delay(100);

                        cnt++;
                        spinner++;
                    }

                    // The reported time is in whole seconds. For example, a packet that ends the
                    // loop after 27 polls is reported as 2 seconds.
                    if (configDataTimeOut == false)
                    {
                        await SendDebugMessage("Configuration received after " + cnt / 10 + " seconds.");
                        ViewModel.StatusBarMessage = "Configuration received after " + cnt / 10 + " seconds.";
                    }
                    else
                    {
                        await SendDebugMessage("Configuration NOT received within 30 seconds!!");
                        ViewModel.StatusBarMessage = "Configuration NOT received within 30 seconds!!";
                    }

                    // Only a timeout outside the background operations tears the session down. If
                    // a flag is set by this point, the else branch runs instead, even after a
                    // timeout.
                    if (configDataTimeOut == true && IsResyncLocalConfigActive == false && IsMultiDeviceFirmwareUpdateActive == false && IsAttemptRebootDeviceActive == false && IsSimpleLoginLogoutActive == false)
                    {
                        StatusBarItem2.ToolTip = "Device connection was not established";
                        StatusBarItem2.Opacity = 0.1;

                        // The main grid is re-enabled, and the connection timer and login prompt
                        // are shut, before the error dialog is shown.
                        OuterMostGrid.IsEnabled = true;
                        ConnectionTimer.IsEnabled = false;
                        LoginDialog.IsOpen = false;

                        await DialogManager.ShowMessageAsync(this, "Device Connection Error", "A reliable device connection could not be established after waiting 30 seconds for a status update from the device which could be due to network latency.");

                        DeviceMessageArea.Visibility = Visibility.Hidden;

                        // Logout runs only after the user dismisses the error dialog, because that
                        // call is awaited. The tabs are then reset to the same disconnected layout
                        // used for a rejected login.
                        await ViewModel.DeviceLogout();

                        DevicesTabItem.IsEnabled = true;
                        ConfigurationTabItem.IsEnabled = false;
                        StatusTabItem.IsEnabled = false;
                        ToolsTabItem.IsEnabled = true;
                        tabControl.SelectedIndex = 0;

                        // Re-enabling the site layout and the discovery timeout and then
                        // refreshing the list returns the user to device selection.
                        SiteLayoutGrid.IsEnabled = true;
                        DeviceDiscoveryTimeout.IsEnabled = true;
                        await UpdateDeviceList();
                    }

                    else
                    {
                        // The tooltip takes the form "Connected to <Name> @ <IPaddress>:<Port>",
                        // built from the active device chosen at the top.
                        StatusBarItem2.ToolTip = "Connected to " + activeDevice.Name + " @ " + activeDevice.IPaddress + ":" + activeDevice.Port;

                        // The periodic connection timer is started only for an interactive login.
                        // During a background operation it is left as it was.
                        if (IsResyncLocalConfigActive == false && IsMultiDeviceFirmwareUpdateActive == false && IsAttemptRebootDeviceActive == false && IsSimpleLoginLogoutActive == false)
                            ConnectionTimer.IsEnabled = true;

                        ConfigurationTabItem.IsEnabled = true;
                        StatusTabItem.IsEnabled = true;
                        ToolsTabItem.IsEnabled = false;
                        // Tools is disabled while connected, the reverse of the disconnected
                        // layout. The failed-attempt counter and its label are cleared, so the
                        // next failure counts from 1 again.
                        ViewModel.LoginAttempts = 0;
                        LoginAttemptsText.Visibility = Visibility.Hidden;

                        if (ConfigTreeViewSections.Items.Count > 0)
                        {
                            // ContainerFromIndex returns null when the tree item's container has
                            // not been generated yet. Focus and selection are therefore applied
                            // only when a container exists.
                            TreeViewItem configSection = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;

                            if (configSection != null)
                            {
                                configSection.Focus();
                                configSection.IsSelected = true;
                            }
                        }


                        if (StatusTreeViewSections.Items.Count > 0)
                        {
                            // Marking the first status data item as selected works through the
                            // data, so it takes effect even if the container lookup below returns
                            // null.
                            ViewModel.currentStatusData[0].IsSelected = true;

                            TreeViewItem statusSection = StatusTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;

                            if (statusSection != null)
                            {
                                statusSection.Focus();
                                statusSection.IsSelected = true;
                            }
                        }

                        //set up timezone combo boxes once, if this is not a Resync Data Update
                        if (ViewModel.currentConfigData.Count > 0 && IsResyncLocalConfigActive == false && IsMultiDeviceFirmwareUpdateActive == false && IsAttemptRebootDeviceActive == false && IsSimpleLoginLogoutActive == false)
                        {
                            // The region must be selected first. The zone list for
                            // LocalTimezoneCombo comes from the selected Regions item, and the
                            // zone index is looked up within that same list. A null or empty
                            // region or zone leaves the matching combo untouched.
                            if (ViewModel.currentConfigData[0].Region != null && ViewModel.currentConfigData[0].Region != "")
                            {
                                TimezoneRegionCombo.SelectedIndex = ViewModel.FindRegionIndex(ViewModel.currentConfigData[0].Region);
                                LocalTimezoneCombo.ItemsSource = ((Regions)TimezoneRegionCombo.SelectedItem).Zone;

                                if (ViewModel.currentConfigData[0].Zone != null && ViewModel.currentConfigData[0].Zone != "")
                                {
                                    // FindZoneIndex searches only the zones of the region selected
                                    // just above, so the index matches the items now in
                                    // LocalTimezoneCombo.
                                    LocalTimezoneCombo.SelectedIndex = ViewModel.FindZoneIndex(ViewModel.currentConfigData[0].Zone, ((Regions)TimezoneRegionCombo.SelectedItem).Zone);
                                }
                            }
                        }

                        //Enable all logout buttons
                        btnConfigLogout.IsEnabled = true;
                        // These IsEnabled settings survive DisableAllAdminButtons, which changes
                        // only Visibility. Each admin button therefore becomes usable as soon as
                        // its permission block makes it visible.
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

                        // All admin options are hidden and all rows set to height 0 first, so
                        // options from an earlier session do not remain. The blocks below then
                        // reopen only the permitted ones. During a background operation none are
                        // reopened, which leaves the panel empty.
                        DisableAllAdminButtons();

                        //Enable/disable admin options depending on permissions
                        if (IsResyncLocalConfigActive == false && IsMultiDeviceFirmwareUpdateActive == false && IsAttemptRebootDeviceActive == false && IsSimpleLoginLogoutActive == false)
                        {
                            // If the device reports no Commands list, all admin rows stay hidden.
                            if (ViewModel.currentConfigData[0].Commands != null)
                            {
                                // Each permission block makes its Rect, Icon, Text and Button
                                // visible and opens its grid row to height 60. Code 2 maps to row
                                // 0.
                                if (ViewModel.currentConfigData[0].Commands.Contains(2))
                                {
                                    ChangeUserPassAdminRect.Visibility = Visibility.Visible;
                                    ChangeUserPassAdminIcon.Visibility = Visibility.Visible;
                                    ChangeUserPassAdminText.Visibility = Visibility.Visible;
                                    ChangeUserPassAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(0).Height = new GridLength(60);
                                }

                                // Codes 7 and 8 must both be present to show this row. Either one
                                // alone leaves it hidden.
                                if (ViewModel.currentConfigData[0].Commands.Contains(7) && ViewModel.currentConfigData[0].Commands.Contains(8))
                                {
                                    SetTimezoneTimeAdminRect.Visibility = Visibility.Visible;
                                    SetTimezoneTimeAdminIcon.Visibility = Visibility.Visible;
                                    SetTimezoneTimeAdminText.Visibility = Visibility.Visible;
                                    SetTimezoneTimeAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(1).Height = new GridLength(60);
                                }

                                // Codes 1, 6, 3, 9 and 10, in that order, open rows 2 to 6. Codes
                                // 13 to 17 later open rows 8 to 12.
                                if (ViewModel.currentConfigData[0].Commands.Contains(1))
                                {
                                    ResetDeviceAdminRect.Visibility = Visibility.Visible;
                                    ResetDeviceAdminIcon.Visibility = Visibility.Visible;
                                    ResetDeviceAdminText.Visibility = Visibility.Visible;
                                    ResetDeviceAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(2).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(6))
                                {
                                    FirmwareUpdateAdminRect.Visibility = Visibility.Visible;
                                    FirmwareUpdateAdminIcon.Visibility = Visibility.Visible;
                                    FirmwareUpdateAdminText.Visibility = Visibility.Visible;
                                    FirmwareUpdateAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(3).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(3))
                                {
                                    EnableDisableAdminRect.Visibility = Visibility.Visible;
                                    EnableDisableAdminIcon.Visibility = Visibility.Visible;
                                    EnableDisableAdminText.Visibility = Visibility.Visible;
                                    EnableDisableAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(4).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(9))
                                {
                                    SP2MutualConfigAdminRect.Visibility = Visibility.Visible;
                                    SP2MutualConfigAdminIcon.Visibility = Visibility.Visible;
                                    SP2MutualConfigAdminText.Visibility = Visibility.Visible;
                                    SP2MutualConfigAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(5).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(10))
                                {
                                    ClearUserPinsAdminRect.Visibility = Visibility.Visible;
                                    ClearUserPinsAdminIcon.Visibility = Visibility.Visible;
                                    ClearUserPinsAdminText.Visibility = Visibility.Visible;

                                    ClearUserPinsAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(6).Height = new GridLength(60);
                                }

                                // As with 7 and 8, row 7 opens only when both 11 and 12 are
                                // reported.
                                if (ViewModel.currentConfigData[0].Commands.Contains(11) && ViewModel.currentConfigData[0].Commands.Contains(12))
                                {
                                    EntryStationGraphicsAdminRect.Visibility = Visibility.Visible;
                                    EntryStationGraphicsAdminIcon.Visibility = Visibility.Visible;
                                    EntryStationGraphicsAdminText.Visibility = Visibility.Visible;

                                    EntryStationGraphicsAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(7).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(13))
                                {
                                    DownloadVideoSnapshotsAdminRect.Visibility = Visibility.Visible;
                                    DownloadVideoSnapshotsAdminIcon.Visibility = Visibility.Visible;
                                    DownloadVideoSnapshotsAdminText.Visibility = Visibility.Visible;
                                    DownloadVideoSnapshotsAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(8).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(14))
                                {
                                    SpkrCalibAdminRect.Visibility = Visibility.Visible;
                                    SpkrCalibAdminIcon.Visibility = Visibility.Visible;
                                    SpkrCalibAdminText.Visibility = Visibility.Visible;
                                    SpkrCalibAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(9).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(15))
                                {
                                    SpkrCalibAAdminRect.Visibility = Visibility.Visible;
                                    SpkrCalibAAdminIcon.Visibility = Visibility.Visible;
                                    SpkrCalibAAdminText.Visibility = Visibility.Visible;
                                    SpkrCalibAAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(10).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(16))
                                {
                                    SpkrCalibBAdminRect.Visibility = Visibility.Visible;
                                    SpkrCalibBAdminIcon.Visibility = Visibility.Visible;
                                    SpkrCalibBAdminText.Visibility = Visibility.Visible;
                                    SpkrCalibBAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(11).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(17))
                                {
                                    FactoryResetAdminRect.Visibility = Visibility.Visible;
                                    FactoryResetAdminIcon.Visibility = Visibility.Visible;
                                    FactoryResetAdminText.Visibility = Visibility.Visible;
                                    FactoryResetAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(12).Height = new GridLength(60);
                                }

                                // Row numbers here do not follow code order. Code 18 opens row 15
                                // and 19 opens row 16, while 20 and 21 further down open rows 13
                                // and 14.
                                if (ViewModel.currentConfigData[0].Commands.Contains(18))
                                {
                                    CreateCsrAdminRect.Visibility = Visibility.Visible;
                                    CreateCsrAdminIcon.Visibility = Visibility.Visible;
                                    CreateCsrAdminText.Visibility = Visibility.Visible;
                                    CreateCsrAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(15).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(19))
                                {
                                    ImportCertAdminRect.Visibility = Visibility.Visible;
                                    ImportCertAdminIcon.Visibility = Visibility.Visible;
                                    ImportCertAdminText.Visibility = Visibility.Visible;
                                    ImportCertAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(16).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(20))
                                {
                                    DownloadDiagnosticLogsAdminRect.Visibility = Visibility.Visible;
                                    DownloadDiagnosticLogsAdminIcon.Visibility = Visibility.Visible;
                                    DownloadDiagnosticLogsAdminText.Visibility = Visibility.Visible;
                                    DownloadDiagnosticLogsAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(13).Height = new GridLength(60);
                                }

                                if (ViewModel.currentConfigData[0].Commands.Contains(21))
                                {
                                    UploadWavAdminRect.Visibility = Visibility.Visible;
                                    UploadWavAdminIcon.Visibility = Visibility.Visible;
                                    UploadWavAdminText.Visibility = Visibility.Visible;
                                    UploadWavAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(14).Height = new GridLength(60);
                                }

                                // Code 23 opens row 17, the last of the eighteen rows that
                                // DisableAllAdminButtons collapses.
                                if (ViewModel.currentConfigData[0].Commands.Contains(23))
                                {
                                    Sp2LocateAdminRect.Visibility = Visibility.Visible;
                                    Sp2LocateAdminIcon.Visibility = Visibility.Visible;
                                    Sp2LocateAdminText.Visibility = Visibility.Visible;
                                    Sp2LocateAdminButton.Visibility = Visibility.Visible;

                                    AdminOptionsGrid.RowDefinitions.ElementAt(17).Height = new GridLength(60);
                                }
                            }
                        }

                        // The view model's local time is refreshed once login completes. Within
                        // this method, IsLoggingIn is cleared only on this connected path, not
                        // after a timeout or for status 0 or -1.
                        ViewModel.UpdateLocalTime();

                        IsLoggingIn = false;
                    }
                }

                // Reached for every status. For 0 and -1 the cursor was never changed, so this
                // only confirms the arrow.
                Mouse.OverrideCursor = Cursors.Arrow;
                activeDevice = null;

            }
            catch (Exception ex)
            {
                // Restoring the arrow here matters because an exception during the configuration
                // wait would otherwise leave the wait cursor from the success branch in place.
                Mouse.OverrideCursor = Cursors.Arrow;
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Hides the four-part controls for all eighteen admin options that ShowMessageBox can
        /// reveal, then collapses their rows, giving the empty starting point the permission checks
        /// build on. Visibility.Hidden alone keeps each element's layout space, which is why the
        /// row heights are zeroed as well.
        /// </summary>
        void DisableAllAdminButtons()
        {
            ChangeUserPassAdminRect.Visibility = Visibility.Hidden;
            ChangeUserPassAdminIcon.Visibility = Visibility.Hidden;
            ChangeUserPassAdminText.Visibility = Visibility.Hidden;
            ChangeUserPassAdminButton.Visibility = Visibility.Hidden;

            SetTimezoneTimeAdminRect.Visibility = Visibility.Hidden;
            SetTimezoneTimeAdminIcon.Visibility = Visibility.Hidden;
            SetTimezoneTimeAdminText.Visibility = Visibility.Hidden;
            SetTimezoneTimeAdminButton.Visibility = Visibility.Hidden;

            ResetDeviceAdminRect.Visibility = Visibility.Hidden;
            ResetDeviceAdminIcon.Visibility = Visibility.Hidden;
            ResetDeviceAdminText.Visibility = Visibility.Hidden;
            ResetDeviceAdminButton.Visibility = Visibility.Hidden;

            FirmwareUpdateAdminRect.Visibility = Visibility.Hidden;
            FirmwareUpdateAdminIcon.Visibility = Visibility.Hidden;
            FirmwareUpdateAdminText.Visibility = Visibility.Hidden;
            FirmwareUpdateAdminButton.Visibility = Visibility.Hidden;

            EnableDisableAdminRect.Visibility = Visibility.Hidden;
            EnableDisableAdminIcon.Visibility = Visibility.Hidden;
            EnableDisableAdminText.Visibility = Visibility.Hidden;
            EnableDisableAdminButton.Visibility = Visibility.Hidden;

            SP2MutualConfigAdminRect.Visibility = Visibility.Hidden;
            SP2MutualConfigAdminIcon.Visibility = Visibility.Hidden;
            SP2MutualConfigAdminText.Visibility = Visibility.Hidden;
            SP2MutualConfigAdminButton.Visibility = Visibility.Hidden;

            ClearUserPinsAdminRect.Visibility = Visibility.Hidden;
            ClearUserPinsAdminIcon.Visibility = Visibility.Hidden;
            ClearUserPinsAdminText.Visibility = Visibility.Hidden;
            ClearUserPinsAdminButton.Visibility = Visibility.Hidden;

            EntryStationGraphicsAdminRect.Visibility = Visibility.Hidden;
            EntryStationGraphicsAdminIcon.Visibility = Visibility.Hidden;
            EntryStationGraphicsAdminText.Visibility = Visibility.Hidden;
            EntryStationGraphicsAdminButton.Visibility = Visibility.Hidden;

            DownloadVideoSnapshotsAdminRect.Visibility = Visibility.Hidden;
            DownloadVideoSnapshotsAdminIcon.Visibility = Visibility.Hidden;
            DownloadVideoSnapshotsAdminText.Visibility = Visibility.Hidden;
            DownloadVideoSnapshotsAdminButton.Visibility = Visibility.Hidden;

            SpkrCalibAdminRect.Visibility = Visibility.Hidden;
            SpkrCalibAdminIcon.Visibility = Visibility.Hidden;
            SpkrCalibAdminText.Visibility = Visibility.Hidden;
            SpkrCalibAdminButton.Visibility = Visibility.Hidden;

            SpkrCalibAAdminRect.Visibility = Visibility.Hidden;
            SpkrCalibAAdminIcon.Visibility = Visibility.Hidden;
            SpkrCalibAAdminText.Visibility = Visibility.Hidden;
            SpkrCalibAAdminButton.Visibility = Visibility.Hidden;

            SpkrCalibBAdminRect.Visibility = Visibility.Hidden;
            SpkrCalibBAdminIcon.Visibility = Visibility.Hidden;
            SpkrCalibBAdminText.Visibility = Visibility.Hidden;
            SpkrCalibBAdminButton.Visibility = Visibility.Hidden;

            FactoryResetAdminRect.Visibility = Visibility.Hidden;
            FactoryResetAdminIcon.Visibility = Visibility.Hidden;
            FactoryResetAdminText.Visibility = Visibility.Hidden;
            FactoryResetAdminButton.Visibility = Visibility.Hidden;

            DownloadDiagnosticLogsAdminRect.Visibility = Visibility.Hidden;
            DownloadDiagnosticLogsAdminIcon.Visibility = Visibility.Hidden;
            DownloadDiagnosticLogsAdminText.Visibility = Visibility.Hidden;
            DownloadDiagnosticLogsAdminButton.Visibility = Visibility.Hidden;

            UploadWavAdminRect.Visibility = Visibility.Hidden;
            UploadWavAdminIcon.Visibility = Visibility.Hidden;
            UploadWavAdminText.Visibility = Visibility.Hidden;
            UploadWavAdminButton.Visibility = Visibility.Hidden;

            CreateCsrAdminRect.Visibility = Visibility.Hidden;
            CreateCsrAdminIcon.Visibility = Visibility.Hidden;
            CreateCsrAdminText.Visibility = Visibility.Hidden;
            CreateCsrAdminButton.Visibility = Visibility.Hidden;

            ImportCertAdminRect.Visibility = Visibility.Hidden;
            ImportCertAdminIcon.Visibility = Visibility.Hidden;
            ImportCertAdminText.Visibility = Visibility.Hidden;
            ImportCertAdminButton.Visibility = Visibility.Hidden;

            Sp2LocateAdminRect.Visibility = Visibility.Hidden;
            Sp2LocateAdminIcon.Visibility = Visibility.Hidden;
            Sp2LocateAdminText.Visibility = Visibility.Hidden;
            Sp2LocateAdminButton.Visibility = Visibility.Hidden;

            // Resets rows 0 to 17 to zero height. Each permission block in ShowMessageBox reopens
            // its own row at 60.
            for (int i = 0; i < 18; i++)
            {
                // ElementAt throws ArgumentOutOfRangeException if AdminOptionsGrid defines fewer
                // than 18 rows.
                AdminOptionsGrid.RowDefinitions.ElementAt(i).Height = new GridLength(0);
            }
        }

        /// <summary>
        /// Disabling the outer grid stops the main window from taking input while the
        /// change-username/password dialog is open. This method does not re-enable it.
        /// </summary>
        void ShowChangeUsernamePasswordWindow()
        {
            OuterMostGrid.IsEnabled = false;
            ChangeUsernamePasswordDialog.IsOpen = true;
        }

        /// <summary>
        /// Opens the admin dialog using the same pattern, disabling the outer grid first. Any
        /// exception is passed to the error file logger instead of leaving the click handler.
        /// </summary>
        void btnConfigAdmin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OuterMostGrid.IsEnabled = false;
                AdminDialog.IsOpen = true;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
    }   // End of Public Partial Class MainWindow
}
