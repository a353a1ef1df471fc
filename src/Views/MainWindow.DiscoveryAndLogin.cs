/*
 * Code-behind for the main window's device workflow. Network-interface selection feeds discovery,
 * and discovery feeds the site layout list. Connecting pings the chosen device and opens a TCP
 * link, logging in binds its config and status trees, and logging out, cancelling or failing puts
 * the window back on the Devices tab and runs discovery again. Many handlers share window flags
 * (IsConnected, IsLoggingIn, IsViewOnlyConfig, IsDiscoveringDevices, IsChangePasswordRequired) and
 * ViewModel collections, and each path sets the enabled state of the tabs and grids itself. All
 * async work catches exceptions and hands them to the view model's error file.
 */
using LibVLCSharp.Shared;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Contexts;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using Forms = System.Windows.Forms;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        #region Configuration and Status Data controls

        private void ConfigTreeViewSections_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Runs when a config section is picked in the tree; NewValue is cast straight to
            // ConfigData, so the tree must only hold ConfigData items.
            try
            {
                if (e.NewValue is object)
                {
                    // Clearing the source first means a section whose Settings list exists but is
                    // empty shows an empty list instead of the previous section's settings.
                    ConfigSettingsListView.ItemsSource = null;

                    ConfigSectionName.Text = ((ConfigData)e.NewValue).Title;

                    if (((ConfigData)e.NewValue).Settings is object)
                    {
                        if (((ConfigData)e.NewValue).Settings.Count() > 0)
                        {
                            // The section's settings are copied into a new collection held by the
                            // view model, so the list view binds to that copy and not to the
                            // section's own enumerable.
                            ViewModel.currentSettingsData = new ObservableCollection<ConfigSettings>(((ConfigData)e.NewValue).Settings);
                            ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
                        }
                    }
                    else
                        SendKeyStrokeTimer.Start();
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private void StatusTreeViewSections_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Mirrors the config handler for the status tree; NewValue is cast to StatusData.
            try
            {
                if (e.NewValue is object)
                {
                    StatusSectionName.Text = ((StatusData)e.NewValue).Title;
                    // Clearing the old collection empties whatever list is bound to it, so a
                    // section whose Status is null leaves the list view showing nothing rather
                    // than stale rows.
                    ViewModel.currentStatusStatus.Clear();
                    if (((StatusData)e.NewValue).Status is object)
                    {
                        ViewModel.currentStatusStatus = new ObservableCollection<StatusStatus>(((StatusData)e.NewValue).Status);

                        StatusListView.ItemsSource = ViewModel.currentStatusStatus;
                    }
                    // Scrolls back to the top so the newly chosen section is read from its first
                    // entry.
                    StatusSectionScroll.ScrollToHome();
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private void SendKeyStrokeTimer_Tick(object sender, EventArgs e)
        {
            // The timer is single-shot: it stops before sending the key so only one Down press
            // follows each empty section.
            SendKeyStrokeTimer.Stop();
            SendKeyStroke(Key.Down);
        }

        /// <summary>
        /// Builds a KeyDown event as if it came from the primary keyboard (timestamp 0) and pushes
        /// it through the WPF input manager, so it reaches the focused element like a real key
        /// press. It does nothing when there is no keyboard device or no active presentation
        /// source.
        /// </summary>
        public static void SendKeyStroke(Key key)
        {
            if (Keyboard.PrimaryDevice != null)
            {
                if (Keyboard.PrimaryDevice.ActiveSource != null)
                {
                    KeyEventArgs e = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, key)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent
                    };
                    InputManager.Current.ProcessInput(e);
                }
            }
        }

        /// <summary>
        /// Shared by discovery, connect failure, login failure and logout to rebuild the device
        /// list.
        /// </summary>
        private async Task UpdateDeviceList()
        {
            try
            {
                // Resets the list item width to its default of 244 before discovery; FindDevices
                // may later replace it with the measured width of the first item.
                CurrentDeviceListItemWidth = 244;
                await ViewModel.DiscoverDevices();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private async void FindDevicesButton_Click(object sender, RoutedEventArgs e) => await FindDevices();

        /// <summary>
        /// Runs a user or timer-driven discovery after checking inactivity and the chosen network
        /// interface; the list width refresh and window update after the checks run on every path
        /// except the inactivity return.
        /// </summary>
        private async Task FindDevices()
        {
            try
            {
                //Disable automatic Find Devices after 15 minutes of inactivity
                TimeSpan ts = DateTime.Now.Subtract(LastUserActivity);
                // Example: a last activity 16 minutes ago gives TotalMinutes of 16, so the method
                // only posts a paused message and returns without contacting devices or refreshing
                // the layout.
                if (ts.TotalMinutes > 15)
                {
                    ViewModel.StatusBarMessage = $"Automatic Find Devices is PAUSED while you are not using GUDA.";
                    return;
                }
                // A negative index means the interface name saved in settings no longer matches
                // any known network device, so the user is sent to App Settings to pick one.
                if (ViewModel.FindNetworkDeviceIndex(Properties.Settings.Default.myLocalNetworkDevice) < 0)
                {
                    // Checking IsOpen keeps repeated calls, such as a timer, from stacking
                    // warnings while the settings dialog is already showing.
                    if (AppSettingsDialog.IsOpen == false)
                    {
                        await this.ShowMessageAsync("NETWORK INTERFACE WARNING", "A network interface must be selected " +
                            "from the App Settings dialog box to enable device communication.\n\n" +
                            "Please select the appropriate network interface to use on the following screen and click the Save button.");
                        AppSettingsDialog.IsOpen = true;
                    }
                }
                else if (NetDeviceList.SelectedIndex >= 0)
                {
                    // IsDiscoveringDevices stops overlapping discoveries; it is set true here, and
                    // in this method it is cleared only when an exception is caught.
                    if (!IsDiscoveringDevices)
                    {
                        IsDiscoveringDevices = true;
                        DeviceDiscoveryTimeout.IsEnabled = true;

                        ViewModel.StatusBarMessage = "Contacting devices and refreshing the site layout...";
                        await UpdateDeviceList();
                    }
                }
                else
                {
                    if (AppSettingsDialog.IsOpen == false)
                    {
                        await this.ShowMessageAsync("DEVICE DISCOVERY ERROR", "You must first select a network interface before attempting to find devices.");
                        AppSettingsDialog.IsOpen = true;
                    }
                }

                // The first list item's actual width is measured, and the list refresh is queued
                // on the dispatcher with that width (for example 300 instead of the default 244),
                // but only once a container exists for index 0.
                ListViewItem lvi = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
                if (lvi != null)
                {
                    CurrentDeviceListItemWidth = lvi.ActualWidth;
                    await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(RefreshDeviceList), CurrentDeviceListItemWidth);
                }

                await UpdateWindowElements();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
                IsDiscoveringDevices = false;
            }
        }

        /// <summary>
        /// Persists the chosen network interface and points the view model at it.
        /// </summary>
        private void NetDeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox cb)
                {
                    if (cb.SelectedItem is NetworkDevice)
                    {
                        // ChangeNetworkInterface is called only when an address was already
                        // selected, so the first pick after start-up only stores values, and later
                        // picks run it before the new IP replaces the old one.
                        if (!(ViewModel.SelectedNetworkIPAddress is null) && !(ViewModel.SelectedNetworkIPAddress == ""))
                        {
                            ViewModel.ChangeNetworkInterface();
                        }
                        ViewModel.SelectedNetworkIPAddress = ((NetworkDevice)cb.SelectedItem).IPAddress;
                        // The interface is saved by name, not IP, which is what FindDevices later
                        // looks up with FindNetworkDeviceIndex.
                        Properties.Settings.Default.myLocalNetworkDevice = ((NetworkDevice)cb.SelectedItem).Name;
                        Properties.Settings.Default.Save();
                        // The current NIC is resolved from the saved name so it always matches the
                        // persisted setting.
                        ViewModel.currentNIC = ViewModel.GetCurrentNIC(Properties.Settings.Default.myLocalNetworkDevice);
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        #endregion

        #region Connection windows controls

        /// <summary>
        /// Connecting is blocked while a multi-device firmware update runs, because that update
        /// drives connections itself.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsMultiDeviceFirmwareUpdateActive)
            {
                ShowMessageBox("Unable to connect to other devices while a Multi-Device Firmware Update is in progress.", "Device Connection Refused");
                return;
            }
            await DeviceConnect();
        }

        /// <summary>
        /// Connects to a device in stages: clear duplicate-IP state in the site layout, refuse
        /// devices flagged as duplicates, ping, then open TCP. With IsAutomatedAdmin set it skips
        /// the duplicate-IP warning box and the login dialog so a caller can log in without the
        /// user; siteObject overrides the selected device.
        /// </summary>
        private async Task DeviceConnect(bool IsAutomatedAdmin = false, SiteObject siteObject = null)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                SiteObject activeDevice = new SiteObject();

                if (siteObject is null)
                {
                    activeDevice = ViewModel.SelectedDeviceSiteObj;
                }
                else
                {
                    activeDevice = siteObject;
                }

                // The Devices tab stays disabled for the whole attempt; each early exit below
                // turns it back on itself.
                DevicesTabItem.IsEnabled = false;

                // Check for devices with duplicate IP Addresses
                ViewModel.StatusBarMessage = "Looking for duplicate devices and duplicate IP Addresses...";
                // The three follow-up steps run in a fixed order: clear old warnings, flag current
                // duplicates, then drop duplicate entries. The active device's IPAddressWarning is
                // checked only after this, so it reflects the fresh state.
                await ViewModel.ProcessDuplicateDevices(ViewModel.SiteLayout);

                ViewModel.StatusBarMessage = "Processing any duplicate devices...";
                // clean-up module IP address warnings
                if (ViewModel.DevicesToUnwarn.Count > 0)
                {
                    await ViewModel.UnwarnDevicesWithDuplicateIPAddresses();
                }

                // select any module addresses that have duplicates and give a warning
                if (ViewModel.DevicesWithWarning.Count > 0)
                {
                    await ViewModel.WarnDevicesWithDuplicateIPAddresses();
                }

                // remove any duplicate device entries in the site layout
                if (ViewModel.DevicesToRemove.Count > 0)
                {
                    await ViewModel.RemoveDesignatedDevices();
                }

                // A device that shares its IP with another is refused, since the TCP link might
                // reach the wrong unit.
                if (activeDevice.IPAddressWarning)
                {
                    if (!IsAutomatedAdmin)
                    {
                        ShowMessageBox("There is another device in this system with IP Address: " +
                                activeDevice.IPaddress + "\n" +
                                "\nThis issue must be corrected before trying to configure this device due " +
                                "to an unreliable connection with the intended device.\n", "WARNING: Duplicate IP Address Found!");
                    }
                    Mouse.OverrideCursor = Cursors.Arrow;
                    DevicesTabItem.IsEnabled = true;
                    return;
                }

                ViewModel.StatusBarMessage = "Pinging " + activeDevice.Name + "...";
               
                // Ping failure ends the attempt before any TCP connect; the window goes back to
                // the Devices tab and discovery is rerun.
                if (!ViewModel.PingHost(activeDevice.IPaddress))
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    // The local address is parsed only to format the messages, so it must be a
                    // valid IP string.
                    System.Net.IPAddress myIP = IPAddress.Parse(ViewModel.NetworkCommObj.LocalNetworkIPAddress);
                    ViewModel.StatusBarMessage = "Unable to connect to the device at IP Address: " + activeDevice.IPaddress +
                            " on port " + activeDevice.Port.ToString() + "! " + activeDevice.Name +
                            " is not reachable from the local IP address " + myIP.ToString();

                    ShowMessageBox(activeDevice.Name + " is not reachable from the local IP address " + myIP.ToString(),
                        "Unable to connect to the device at IP Address: " + activeDevice.IPaddress +
                        " on port " + activeDevice.Port.ToString() + "!");
                    DevicesTabItem.IsEnabled = true;
                    ConfigurationTabItem.IsEnabled = false;
                    StatusTabItem.IsEnabled = false;
                    ToolsTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;
                    DeviceDiscoveryTimeout.IsEnabled = true;
                    await UpdateDeviceList();
                    return;
                }

                // The key flag is cleared before opening the socket, so DeviceLogin can tell
                // whether the device sent its key on this connection.
                ViewModel.IsKeyReceived = false;
                ViewModel.StatusBarMessage = activeDevice.Name + " is waiting for login credentials...";
                IsConnected = await ViewModel.OpenTCPConnection(activeDevice);

                if (IsConnected)
                {
                    // While the login dialog is open the rest of the window is disabled, except
                    // during a multi-device firmware update; the cancel and login handlers enable
                    // it again.
                    OuterMostGrid.IsEnabled = IsMultiDeviceFirmwareUpdateActive;
                    LoginDeviceName.Text = activeDevice.Name;
                    if (!IsAutomatedAdmin)
                    {
                        // The dialog binds to the device being connected so it shows that device's
                        // details.
                        LoginDialogDataGrid.DataContext = activeDevice;
                        LoginDialog.IsOpen = true;
                    }
                }
                else
                {
                    // The timeout is switched off and on again further down, on the same path as
                    // the ping failure.
                    DeviceDiscoveryTimeout.IsEnabled = false;
                    ViewModel.StatusBarMessage = "Unable to connect to the device at IP Address: " + activeDevice.IPaddress +
                            " on port " + activeDevice.Port.ToString() + "!  Device Connection Refused";

                    DevicesTabItem.IsEnabled = true;
                    ConfigurationTabItem.IsEnabled = false;
                    StatusTabItem.IsEnabled = false;
                    ToolsTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;
                    SiteLayoutGrid.IsEnabled = true;
                    DeviceDiscoveryTimeout.IsEnabled = true;
                    await UpdateDeviceList();
                }

                activeDevice = null;
                Mouse.OverrideCursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Device configuration view when the device is disconnected
        /// </summary>
        /// <returns></returns>
        private async Task OpenLocalConfiguration()
        {
            try
            {
                if (ViewModel.SelectedDeviceSiteObj.LocalConfigPath != null)
                {
                    // There are two distinct failure messages: a path that was never set versus a
                    // path whose file no longer exists.
                    if (File.Exists(ViewModel.SelectedDeviceSiteObj.LocalConfigPath))
                    {
                        ViewModel.StatusBarMessage = "Opening " + ViewModel.SelectedDeviceSiteObj.LocalConfigPath + "...";
                        // The tree is unbound before the import so it never shows a partly loaded
                        // configuration.
                        ConfigTreeViewSections.ItemsSource = null;
                        await ViewModel.ImportLocalConfig(true, ViewModel.SelectedDeviceSiteObj.LocalConfigPath);

                        // The tab caption follows the display-name setting; if none of the four
                        // cases matches, the captions are set to an empty string.
                        string IsItemShown = "";
                        switch (ViewModel.DeviceDisplayName)
                        {
                            case DEVICE_NAME_DISPLAY.SHOW_NAME:
                                IsItemShown = ViewModel.SelectedDeviceSiteObj.Name;
                                break;
                            case DEVICE_NAME_DISPLAY.SHOW_HOSTNAME:
                                IsItemShown = ViewModel.SelectedDeviceSiteObj.Hostname;
                                break;
                            case DEVICE_NAME_DISPLAY.SHOW_NAME_AND_HOSTNAME:
                                IsItemShown = ViewModel.SelectedDeviceSiteObj.Name + " - " + ViewModel.SelectedDeviceSiteObj.Hostname;
                                break;
                            case DEVICE_NAME_DISPLAY.SHOW_HOSTNAME_AND_NAME:
                                IsItemShown = ViewModel.SelectedDeviceSiteObj.Hostname + " - " + ViewModel.SelectedDeviceSiteObj.Name;
                                break;
                        }
                        UnitDescriptionTabText1.Text = IsItemShown;
                        UnitDescriptionTabText2.Text = IsItemShown;
                        // View-only mode hides admin, update and reboot buttons and relabels
                        // logout as CLOSE; DeviceLogout checks this flag to undo these changes
                        // without talking to a device.
                        IsViewOnlyConfig = true;

                        btnConfigAdmin.Visibility = Visibility.Hidden;
                        btnConfigUpdate.Visibility = Visibility.Hidden;
                        btnConfigLogout.Content = "CLOSE";
                        btnConfigNeedsReboot.Visibility = Visibility.Hidden;
                        btnStatusNeedsReboot.Visibility = Visibility.Hidden;
                        btnInactiveLogout.IsEnabled = true;
                        DevicesTabItem.IsEnabled = false;
                        // Only the Configuration tab is usable in this mode, so the Status logout
                        // button cannot be reached while viewing a local file.
                        ConfigurationTabItem.IsEnabled = true;
                        StatusTabItem.IsEnabled = false;
                        ToolsTabItem.IsEnabled = false;
                        ConfigTreeViewSections.ItemsSource = ViewModel.currentConfigData;
                        tabControl.SelectedIndex = 1;
                        DeviceDiscoveryTimeout.IsEnabled = false;
                        ViewModel.StatusBarMessage = $"The local configuration file for {ViewModel.SelectedDeviceSiteObj.Name} has loaded successfully.";
                        if (ConfigTreeViewSections.Items.Count > 0)
                        {
                            // The first section is focused and selected in the tree, and its
                            // settings are also loaded directly below, in case the container for
                            // index 0 has not been generated yet.
                            TreeViewItem tvi = ConfigTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                            if (tvi != null)
                            {
                                tvi.Focus();
                                tvi.IsSelected = true;
                            }

                            if (ViewModel.currentConfigData != null)
                            {
                                // Item 0 is only read when the tree has items, which it takes from
                                // currentConfigData.
                                ConfigSectionName.Text = ViewModel.currentConfigData[0].Title;
                                ViewModel.currentSettingsData.Clear();
                                ViewModel.currentSettingsData = new ObservableCollection<ConfigSettings>(ViewModel.currentConfigData[0].Settings);
                                ConfigSettingsListView.ItemsSource = ViewModel.currentSettingsData;
                            }
                        }
                    }
                    else
                    {
                        ShowMessageBox("The local configuration file was not found.  Please try connecting to the device and logging out to refresh the local configuration file.", "View Local Configuration File Failed");
                    }
                }
                else
                {
                    ShowMessageBox("The local configuration file was never created.  Please try connecting to the device and logging out to create a local copy of the most recent configuration.", "View Local Configuration File Failed");
                }
                // The cursor is reset here on all three outcomes, but not when an exception is
                // caught.
                Mouse.OverrideCursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Cancel device login
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelLoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing the dialog without logging in re-enables the window and resets the login
            // attempt counter; the TCP connection opened by DeviceConnect is left as it is here.
            LoginDialog.IsOpen = false;
            OuterMostGrid.IsEnabled = true;
            ViewModel.LoginAttempts = 0;
            DeviceDiscoveryTimeout.IsEnabled = false;
            // The timeout is switched off and then on, as on the other paths that go back to the
            // device list.
            SiteLayoutGrid.IsEnabled = true;
            DeviceDiscoveryTimeout.IsEnabled = true;
        }

        /// <summary>
        /// Device Login Authorization
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void LoginButton_Click(object sender, RoutedEventArgs e) => await DeviceLogin();

        /// <summary>
        /// Finishes a login over the connection DeviceConnect opened. It needs non-empty
        /// credentials (or automated mode), a received key, and a connected address that matches
        /// the target device; any failed check reports the reason and reruns discovery.
        /// </summary>
        private async Task DeviceLogin(bool IsAutomatedAdmin = false, SiteObject siteObject = null)
        {
            try
            {
                SiteObject activeDevice = new SiteObject();

                if (siteObject is null)
                {
                    activeDevice = ViewModel.SelectedDeviceSiteObj;
                }
                else
                {
                    activeDevice = siteObject;
                }

                // IsLoggingIn is set before any check and cleared on each failure path here; on
                // success it stays set.
                IsLoggingIn = true;

                // Both trees are unbound up front, so a failed login leaves no previous device's
                // data on screen.
                ConfigTreeViewSections.ItemsSource = null;
                StatusTreeViewSections.ItemsSource = null;

                if ((UserNameLogin.Text.Length > 0 && PasswordLogin.Password.Length > 0) || IsAutomatedAdmin)
                {
                    LoginDialog.IsOpen = false;
                    OuterMostGrid.IsEnabled = true;

                    if (ViewModel.IsKeyReceived == true)
                    {
                        // Comparing the socket's IP with the target device catches a connection
                        // left open to a different unit than the one selected.
                        if (ViewModel.NetworkCommObj.TCP_IPaddress == activeDevice.IPaddress)
                        {
                            // Automated mode logs in with built-in service credentials and pauses
                            // two seconds. It does not bind the trees or switch tabs, so the
                            // caller handles what follows.
                            if (IsAutomatedAdmin)
                            {
                                await ViewModel.DeviceLogin("gtctech", "DEFAULT_SERVICE_PASSWORD");
                                await Task.Delay(2000);
                            }
                            else
                            {
                                await ViewModel.DeviceLogin(UserNameLogin.Text, PasswordLogin.Password);

                                // The trees are bound only after the view model's login completes,
                                // so they show the collections it filled.
                                ConfigTreeViewSections.ItemsSource = ViewModel.currentConfigData;
                                StatusTreeViewSections.ItemsSource = ViewModel.currentStatusData;
                                tabControl.SelectedIndex = 1;
                                DeviceDiscoveryTimeout.IsEnabled = false;

                                ConfigurationTabItem.IsEnabled = true;
                                StatusTabItem.IsEnabled = true;
                                ToolsTabItem.IsEnabled = false;
                            }
                        }
                        else
                        {
                            IsLoggingIn = false;
                            // During a multi-device firmware update, failures are not shown as
                            // message boxes, so the batch is not stopped by a dialog.
                            if (!IsMultiDeviceFirmwareUpdateActive)
                            {
                                ShowMessageBox("There was a discrepancy with the device selected and the connected device!  To avoid confusion, you have been disconnected.  Please try again.", "Login Failed");
                            }
                            DeviceDiscoveryTimeout.IsEnabled = false;
                            DeviceDiscoveryTimeout.IsEnabled = true;
                            SiteLayoutGrid.IsEnabled = true;
                            await UpdateDeviceList();
                        }
                    }
                    else
                    {
                        IsLoggingIn = false;
                        if (!IsMultiDeviceFirmwareUpdateActive)
                        {
                            ShowMessageBox("The authentication key was never received from the device!  The device " +
                                activeDevice.Name + " could be in use by another user on the network.", "Login Failed");
                        }
                        DeviceDiscoveryTimeout.IsEnabled = false;
                        DeviceDiscoveryTimeout.IsEnabled = true;
                        SiteLayoutGrid.IsEnabled = true;
                        await UpdateDeviceList();
                    }
                }
                else
                {
                    // Empty credentials close the dialog and abandon the attempt, so the user has
                    // to connect again rather than retry in place.
                    LoginDialog.IsOpen = false;
                    IsLoggingIn = false;
                    OuterMostGrid.IsEnabled = true;
                    ShowMessageBox("The User Name or Password cannot be empty!", "Login Information Error");
                    DeviceDiscoveryTimeout.IsEnabled = false;
                    DeviceDiscoveryTimeout.IsEnabled = true;
                    SiteLayoutGrid.IsEnabled = true;
                    await UpdateDeviceList();
                }
                activeDevice = null;
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        #endregion

        #region Config and Status controls

        /// <summary>
        /// Offers a reboot first when changes need one, except in view-only mode, where no device
        /// is connected. Choosing the reboot skips the logout here.
        /// </summary>
        private async void btnConfigLogout_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsNeedingReboot && !IsViewOnlyConfig)
            {
                var answer = await this.ShowMessageAsync("Device Needs Rebooted",
                        "The device needs to be rebooted for all of the applied changes to take effect.  " +
                        "Click OK to reboot the device now.",
                        MessageDialogStyle.AffirmativeAndNegative);
                // The dialog result is matched by its enum name, so only the affirmative choice
                // leads to a reboot.
                if (answer.ToString().Contains("Affirmative"))
                {
                    await RebootDevice(false);
                    return;
                }
            }

            await DeviceLogout();
        }

        /// <summary>
        /// Change Admin UserName and Password controls
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void CancelChangeUserPassButton_Click(object sender, RoutedEventArgs e)
        {
            // When a password change was required, cancelling it also logs out and returns to the
            // device list, so the device cannot be used with its default credentials.
            if (IsChangePasswordRequired)
            {
                IsChangePasswordRequired = false;
                ConnectionTimer.IsEnabled = false;
                DeviceMessageArea.Visibility = Visibility.Hidden;
                await ViewModel.DeviceLogout();
                DevicesTabItem.IsEnabled = true;
                ConfigurationTabItem.IsEnabled = false;
                StatusTabItem.IsEnabled = false;
                ToolsTabItem.IsEnabled = true;
                tabControl.SelectedIndex = 0;
                SiteLayoutGrid.IsEnabled = true;
                DeviceDiscoveryTimeout.IsEnabled = true;
                await UpdateDeviceList();
            }
            OuterMostGrid.IsEnabled = true;
            ChangeUsernamePasswordDialog.IsOpen = false;
        }

        /// <summary>
        /// Checks the new credentials before sending them: all three fields must be filled, both
        /// passwords must match, and the built-in usernames and default passwords are refused.
        /// </summary>
        private async void ChangeUserPassButton_Click(object sender, RoutedEventArgs e)
        {
            bool ProceedWithChange = false;
            if (ChangeUserName.Text.Length > 0 && ChangePassword1.Password.Length > 0 && ChangePassword2.Password.Length > 0)
            {
                if (ChangePassword1.Password == ChangePassword2.Password)
                {
                    if (ChangeUserName.Text != "mirinia-lantelix" && ChangeUserName.Text != "gtctech" && 
                        ChangePassword1.Password != "DEFAULT_ADMIN_PASSWORD" && ChangePassword1.Password != "DEFAULT_SERVICE_PASSWORD")
                    {
                        ProceedWithChange = true;
                    }
                    else
                    {
                        ShowMessageBox("The default User Name and Password cannot be used again!", "Change Username/Password Error");
                    }
                }
                else
                {
                    ShowMessageBox("The passwords must be identical before updating!", "Change Username/Password Error");
                }
            }
            else
            {
                ShowMessageBox("The User Name and Passwords cannot be empty!", "Login Information Error");
            }

            // On any failed check the dialog still closes; if the change was required, the user is
            // logged out just as in the cancel handler.
            if (ProceedWithChange)
            {
                OuterMostGrid.IsEnabled = true;
                ChangeUsernamePasswordDialog.IsOpen = false;
                // ChangePassword2 is sent, which equals ChangePassword1 whenever this branch runs.
                await ViewModel.ChangeUsernamePassword(ChangeUserName.Text, ChangePassword2.Password);
            }
            else
            {
                OuterMostGrid.IsEnabled = true;
                ChangeUsernamePasswordDialog.IsOpen = false;
                if (IsChangePasswordRequired)
                {
                    IsChangePasswordRequired = false;
                    ConnectionTimer.IsEnabled = false;
                    DeviceMessageArea.Visibility = Visibility.Hidden;
                    await ViewModel.DeviceLogout();
                    DevicesTabItem.IsEnabled = true;
                    ConfigurationTabItem.IsEnabled = false;
                    StatusTabItem.IsEnabled = false;
                    ToolsTabItem.IsEnabled = true;
                    tabControl.SelectedIndex = 0;
                    SiteLayoutGrid.IsEnabled = true;
                    DeviceDiscoveryTimeout.IsEnabled = true;
                    await UpdateDeviceList();
                }
            }
            // The fields are cleared on every path so the entered passwords do not stay in the
            // dialog.
            ChangeUserName.Text = "";
            ChangePassword1.Password = "";
            ChangePassword2.Password = "";
        }

        /// <summary>
        /// Device logout configuration change save request
        /// </summary>
        /// <returns></returns>
        private async Task DeviceLogout()
        {
            try
            {
                // View-only mode only restores the buttons and UI that OpenLocalConfiguration
                // changed, because there is no device connection to close.
                if (IsViewOnlyConfig)
                {
                    btnConfigAdmin.Visibility = Visibility.Visible;
                    btnConfigUpdate.Visibility = Visibility.Visible;
                    btnConfigLogout.Content = "LOGOUT";
                    ConfigSettingsListView.IsEnabled = true;
                    ViewModel.CleanupUI();
                    ViewModel.StatusBarMessage = "";
                }
                else
                {
                    InactiveUserLogoutDialog.IsOpen = false;
                    ConnectionTimer.IsEnabled = false;
                    // The local configuration file is updated before the device logout, while the
                    // session is still open; OpenLocalConfiguration later reads this file.
                    await UpdateLocalConfigurationFile();
                    await ViewModel.DeviceLogout();
                }
                IsConnected = false;
                ConfigurationTabItem.IsEnabled = false;
                StatusTabItem.IsEnabled = false;
                ToolsTabItem.IsEnabled = true;
                // Auto discovery restarts only when an interval other than the first option is
                // selected in App Settings.
                if (AppSettingsAutoDiscoverInterval.SelectedIndex > 0) AutoDiscoveryTimer.Start();
                VersionCheckTimer.Start();
                IsViewOnlyConfig = false;

                StatusBarItem2.ToolTip = "Device connection not established";
                // The faded status icon signals that no device is connected.
                StatusBarItem2.Opacity = 0.1;

                OuterMostGrid.IsEnabled = true;
                DeviceMessageArea.Visibility = Visibility.Hidden;
                DevicesTabItem.IsEnabled = true;
                ConfigurationTabItem.IsEnabled = false;
                StatusTabItem.IsEnabled = false;
                ToolsTabItem.IsEnabled = true;
                tabControl.SelectedIndex = 0;
                SiteLayoutGrid.IsEnabled = true;
                DeviceDiscoveryTimeout.IsEnabled = true;
                UnitDescriptionTabText1.Text = "Gathering device data...";
                UnitDescriptionTabText2.Text = "Gathering device data...";
                await UpdateDeviceList();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        /// <summary>
        /// Same reboot prompt as the config logout, with no view-only check, since the Status tab
        /// is disabled in view-only mode.
        /// </summary>
        private async void btnStatusLogout_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsNeedingReboot)
            {
                var answer = await this.ShowMessageAsync("Device Needs Rebooted",
                        "The device needs to be rebooted for all of the applied changes to take effect.  " +
                        "Click OK to reboot the device now.",
                        MessageDialogStyle.AffirmativeAndNegative);
                if (answer.ToString().Contains("Affirmative"))
                {
                    await RebootDevice(false);
                    return;
                }
            }

            await DeviceLogout();
        }

        /// <summary>
        /// Sends edited settings to the device only after validation finds no invalid fields and
        /// the user confirms.
        /// </summary>
        private async void btnConfigUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The counter is reset before validation, so the value checked below is the count
                // from this run only.
                ViewModel.InvalidConfigurationFields = 0;
                // An empty config collection means the local copy of the configuration is gone, so
                // nothing can be sent.
                if (ViewModel.currentConfigData.Count > 0)
                {
                    await ViewModel.ValidateConfigurationData(ViewModel.currentConfigData);
                    if (ViewModel.InvalidConfigurationFields > 0)
                    {
                        await this.ShowMessageAsync("Apply Changes Restriction",
                            "Unable to apply changes to the device " +
                             "configuration due to " + ViewModel.InvalidConfigurationFields.ToString() + " " +
                             "fields that have invalid values.");
                        return;
                    }

                    var answer = await this.ShowMessageAsync("Apply Changes Confirmation",
                        "You are about to apply changes made to the device's configuration.  " +
                        "Please confirm by clicking OK.",
                        MessageDialogStyle.AffirmativeAndNegative);
                    if (answer.ToString().Contains("Affirmative"))
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        // The waiting flag is set before UpdateDevice, so the view model expects a
                        // config packet in reply; the wait cursor is not reset in this handler.
                        ViewModel.IsWaitingForConfigPacket = true;
                        ViewModel.UpdateDevice();
                    }
                }
                else
                {
                    await this.ShowMessageAsync("Configuration Data Was Lost",
                        "Unable to apply changes to the device configuration " +
                        "due to the local copy of the configuration being lost.\n" +
                        "This abnormal behavior could be the result of a bad connection with the device.\n" +
                        "Either wait and ensure the device is connected and try again " +
                        "or log out and try to re-connect to the device.");
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        #endregion
    }
}
