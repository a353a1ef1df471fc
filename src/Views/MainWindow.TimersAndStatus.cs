/*
 * Drives the main window's periodic work and the display of device status. Several dispatcher
 * timers run on their own ticks. One hands pending IP connection requests to the dispatcher and
 * polls a remote updater manifest. One sorts, saves and de-duplicates the site layout before
 * querying devices, and one measures the device list and refreshes it. Another watches the
 * logged-in device for inactivity and lost status updates, logs out when either runs out and
 * returns to the Devices tab. Incoming status is rebuilt into a tree whose items are tagged with
 * their parent titles, so the previous selection can be found again by title.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Reflection;
using UniversalDeviceApplication.Models;
using UniversalDeviceApplication.ViewModels;
using MaterialDesignThemes.Wpf;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.IO.Compression;
using AutoUpdaterDotNET;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.ComponentModel.Design.Serialization;
using System.Security.Policy;
using System.Data.Common;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using Point = System.Windows.Point;
using System.Device.Location;
using Newtonsoft.Json.Linq;
using System.Windows.Media.Effects;

namespace UniversalDeviceApplication.Views
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MetroWindow
	{
		/// <summary>
		/// Counts non-folder site objects that are flagged for update and not marked SkipOver.
		/// Folders add their own counts only when transparent folders are enabled; otherwise their
		/// contents are ignored. On an exception the error is logged and the count gathered so far
		/// is returned.
		/// </summary>
		public async Task<int> AreThereDevices2UpdateNeverSkipped(SiteObject TopFolder)
		{
			int result = 0;
			try
			{
				foreach (SiteObject sObj in TopFolder.SiteObjects)
				{
					if (sObj.IsFolder == false)
					{
						if (sObj.FlagForUpdate == true && sObj.SkipOver == false)
						{
							result += 1;
						}
					}
					else
					{
						if (ViewModel.IsTransparentFoldersEnabled == true)
						{
							result += await AreThereDevices2UpdateNeverSkipped(sObj);
						}
					}
				}
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}
			return result;
		}
		/// <summary>
		/// Mirror of AreThereDevices2UpdateNeverSkipped that counts flagged devices whose SkipOver
		/// is set, which the automated update sets when a wait times out. It uses the same folder
		/// recursion rule and returns the same partial count on error.
		/// </summary>
		public async Task<int> AreThereDevices2UpdateSkipped(SiteObject TopFolder)
		{
			int result = 0;
			try
			{
				foreach (SiteObject sObj in TopFolder.SiteObjects)
				{
					if (sObj.IsFolder == false)
					{
						if (sObj.FlagForUpdate == true && sObj.SkipOver == true)
						{
							result += 1;
						}
					}
					else
					{
						if (ViewModel.IsTransparentFoldersEnabled == true)
						{
							result += await AreThereDevices2UpdateSkipped(sObj);
						}
					}
				}
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}
			return result;
		}

		/// <summary>
		/// Connects to the device, waits for the authentication key, logs in, then waits for the
		/// firmware update to begin.
		/// </summary>
		private async Task AutomatedDeviceUpdate(SiteObject siteObject)
		{
			try
			{
				int SecondsWaiting = 0;
				await DeviceConnect(true, siteObject);
				// The wait checks once per second while SecondsWaiting is 0 through 10. The
				// timeout branch therefore runs on the twelfth check, after eleven one-second
				// delays. The wait for the configuration below follows the same timing.
				while (ViewModel.IsKeyReceived == false)
				{
					if (SecondsWaiting <= 10)
					{
						ViewModel.StatusBarMessage = "Validating connection to " + siteObject.Name + "...";
						await Task.Delay(1000);
					}
					else
					{
						// A timeout clears IsUpdateStarted and sets SkipOver, so
						// AreThereDevices2UpdateSkipped counts this device. The session is then
						// logged out.
						siteObject.IsUpdateStarted = false;
						siteObject.SkipOver = true;
						ViewModel.StatusBarMessage = ">>> SKIPPING OVER " + siteObject.Name + " FOR NOW...";
						await SendDebugMessage(">>> SKIPPING OVER " + siteObject.Name + " FOR NOW...AUTHENTICATION KEY NOT RECEIVED WITHIN 10 SECONDS!");
						await DeviceLogout();
						return;
					}
					SecondsWaiting++;
				}
				// Reached only once the key has arrived, because the timeout branch above returns
				// from the method.
				if (ViewModel.IsKeyReceived == true)
				{
					ViewModel.StatusBarMessage = "Logging into " + siteObject.Name + "...";
					await DeviceLogin(true, siteObject);
				}
				SecondsWaiting = 0;
				// The loop ends as soon as either firmware flag is set. A timeout here breaks
				// rather than returns, and nothing follows the loop, so the method ends there as
				// well.
				while ((IsFirmwareUpdateStarted == false) && (IsBeginFirmwareUpdate == false))
				{
					if (SecondsWaiting <= 10)
					{
						ViewModel.StatusBarMessage = "Waiting for the configuration file from " + siteObject.Name + "...";
						await Task.Delay(1000);
					}
					else
					{
						siteObject.IsUpdateStarted = false;
						siteObject.SkipOver = true;
						ViewModel.StatusBarMessage = ">>> SKIPPING OVER " + siteObject.Name + " FOR NOW...";
						await SendDebugMessage(">>> SKIPPING OVER " + siteObject.Name + " FOR NOW...CONFIGURATION NOT RECEIVED WITHIN 10 SECONDS!");
						await DeviceLogout();
						break;
					}
					SecondsWaiting++;
				}
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}
		}
		/// <summary>
		/// Runs the same connect-and-wait sequence as AutomatedDeviceUpdate, without the firmware
		/// phase. On a timeout it only reports the failure on the status bar, makes no logout call
		/// and leaves SkipOver unchanged. The login is skipped because IsKeyReceived is still
		/// false.
		/// </summary>
		private async Task AutomatedDeviceLoginLogout(SiteObject siteObject)
		{
			try
			{
				int SecondsWaiting = 0;
				ViewModel.StatusBarMessage = "Connecting to " + siteObject.Name + "...";
				await DeviceConnect(true, siteObject);
				while (ViewModel.IsKeyReceived == false)
				{
					if (SecondsWaiting <= 10)
					{
						ViewModel.StatusBarMessage = "Validating connection to " + siteObject.Name + "...";
						await Task.Delay(1000);
					}
					else
					{
						ViewModel.StatusBarMessage = ">>> Currently unable to connect to " + siteObject.Name;
						break;
					}
					SecondsWaiting++;
				}
				if (ViewModel.IsKeyReceived == true)
				{
					ViewModel.StatusBarMessage = "Logging into " + siteObject.Name + "...";
					await DeviceLogin(true, siteObject);
				}
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}
		}

		private async void VersionCheckTimer_Tick(object? sender, EventArgs e)         // UDA auto update checking
		{
			try
			{
				if (IpAddressConnectionRequest != "0.0.0.0")
				{
					string requestedIpAddress = IpAddressConnectionRequest;
					IpAddressConnectionRequest = "0.0.0.0";
					await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new HandleConnect2IpAddressDelegate(HandleConnect2IpAddress), requestedIpAddress);
				}

				if (AllowAppUpdateChecking.IsChecked == true)
				{
					// The timer is restarted with a one-hour interval before the request is made.
					// If the request throws, the catch below leaves that hour in effect. On normal
					// completion the ten-second interval assigned at the end of this branch
					// replaces it.
					VersionCheckTimer.Stop();
					VersionCheckTimer.Interval = new TimeSpan(1, 0, 0);
					VersionCheckTimer.Start();
					Uri uriRemoteSource = new("https://updates.example/guda/PUBLIC_RELEASE_AutoUpdater.xml");
					HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uriRemoteSource);
					HttpWebResponse myHttpWebResponse;
					// A not-found or server error status comes back as an exception that carries the response.
					try { myHttpWebResponse = (HttpWebResponse)webRequest.GetResponse(); } catch (WebException ex) when (ex.Response is HttpWebResponse) { myHttpWebResponse = (HttpWebResponse)ex.Response; }
					int iResponseStatusCode = (int)myHttpWebResponse.StatusCode;
					if (iResponseStatusCode == 200)
					{
						IsPathFoundForAutoUpdate = true;
						// An update counts as available when the manifest's Last-Modified time is
						// later than the application's startup date. The timer is then stopped and
						// the update banner takes the place of StatusBarItem2.
						if ((DateTime.Compare(AppStartupDate, myHttpWebResponse.LastModified)) < 0)
						{
							VersionCheckTimer.Stop();
							UpdateAvailable.Visibility = Visibility.Visible;
							StatusBarItem2.Visibility = Visibility.Hidden;
						}
						else
						{
							UpdateAvailable.Visibility = Visibility.Hidden;
							StatusBarItem2.Visibility = Visibility.Visible;
						}
					}
					else
					{
						// IsPathFoundForAutoUpdate makes the warning one-shot. A non-200 response
						// while the flag is true logs the path, shows the dialog and clears the
						// flag. Later failures stay silent until a 200 response sets it again.
						if (IsPathFoundForAutoUpdate == true)
						{
							ViewModel.StatusBarMessage = "The path '" + uriRemoteSource + "' could not be found.";
							ViewModel.ErrorFile.ForcedErrorMsg("The path '" + uriRemoteSource + "' could not be found.");

							await DialogManager.ShowMessageAsync(this, "GUDA UPDATE PATH WARNING", "The path '" + uriRemoteSource + "' could not be found.\n\nThis path may not be accessible on your current network or the network resource is temporarily unavailable.\n\nGUDA will automatically check again in about an hour.");
							IsPathFoundForAutoUpdate = false;
						}
					}
					myHttpWebResponse.Close();
					// RECHECK FOR GUDA UPDATES
					VersionCheckTimer.Interval = new TimeSpan(0, 0, 10);      // Recheck every ten seconds for DirectConnect!
				}
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}
		}

		/// <summary>
		/// Does nothing while a device is connected or while the interval index is 0. Otherwise it
		/// sorts and saves the site layout and resolves duplicates. It then queries devices unless
		/// multicast is stopped, and finally sets the next interval from the selected index.
		/// </summary>
		private async void AutoDiscoveryTimer_Tick(object? sender, EventArgs e)     // Search 4 devices!
		{
			if ((AppSettingsAutoDiscoverInterval.SelectedIndex > 0) && (IsConnected == false))
			{
				ViewModel.StatusBarMessage = "Please wait while the Site Layout is being saved and devices are being queried...";
				await ViewModel.SortSiteObjects(ViewModel.SiteLayout[0], ViewModel.IsTransparentFoldersEnabled);
				if (ViewModel.IsTransparentFoldersEnabled == true)
				{
					// The column width maxima are zeroed so that OverrideColumnWidths starts from
					// zero for the current filtered list.
					ViewModel.CDV_maxcolwidth1 = 0;
					ViewModel.CDV_maxcolwidth2 = 0;
					ViewModel.CDV_maxcolwidth3 = 0;
					ViewModel.CDV_maxcolwidth4 = 0;
					ViewModel.CDV_maxcolwidth5 = 0;
					ViewModel.CDV_maxcolwidth6 = 0;
					await ViewModel.OverrideColumnWidths(FilteredDeviceList);
				}
				await ViewModel.SaveSiteLayout();
				// These lists are emptied before ProcessDuplicateDevices runs. Otherwise entries
				// left from an earlier tick would be unwarned, warned or removed again by the
				// steps below.
				ViewModel.DevicesToRemove.Clear();
				ViewModel.DevicesWithWarning.Clear();
				ViewModel.DevicesToUnwarn.Clear();
				ViewModel.StatusBarMessage = "Looking for duplicate devices and duplicate IP Addresses...";
				await ViewModel.ProcessDuplicateDevices(ViewModel.SiteLayout);
				ViewModel.StatusBarMessage = "Processing any duplicate devices...";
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
				if (IsMulticastStopped == false)
				{
					ViewModel.StatusBarMessage = "Querying devices...";
					await FindDevices();
				}
				ViewModel.StatusBarMessage = "";
				SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
				ViewModel.AutoDiscoveryInterval = AppSettingsAutoDiscoverInterval.SelectedIndex;
				// Index to interval: 1 gives 30 s, 2 gives 1 min, 3 gives 5 min, 4 gives 10 min
				// and 5 gives 15 min. Any other index except DEVICE_DISCOVERY.DISABLED falls back
				// to 30 s. The new interval applies to the ticks after this one.
				switch (AppSettingsAutoDiscoverInterval.SelectedIndex)
				{
					case (int)DEVICE_DISCOVERY.DISABLED:
						break;
					case 1:
						AutoDiscoveryTimer.Interval = new TimeSpan(0, 0, 30);
						break;
					case 2:
						AutoDiscoveryTimer.Interval = new TimeSpan(0, 1, 0);
						break;
					case 3:
						AutoDiscoveryTimer.Interval = new TimeSpan(0, 5, 0);
						break;
					case 4:
						AutoDiscoveryTimer.Interval = new TimeSpan(0, 10, 0);
						break;
					case 5:
						AutoDiscoveryTimer.Interval = new TimeSpan(0, 15, 0);
						break;
					default:
						AutoDiscoveryTimer.Interval = new TimeSpan(0, 0, 30);
						break;
				}
			}
		}
		/// <summary>
		/// Acts as a one-shot timeout. Disabling itself on the first tick ends the discovery window
		/// and clears the status text. Both logout paths in ConnectionTimer_Tick enable it again.
		/// </summary>
		private async void DeviceDiscoveryTimeout_Tick(object? sender, EventArgs e)      // device query completion
		{
			DeviceDiscoveryTimeout.IsEnabled = false;
			IsDiscoveringDevices = false;
			ViewModel.StatusBarMessage = "";
		}
		/// <summary>
		/// Passes the width of the first device-list row to RefreshDeviceList. If that row's
		/// container has not been generated, the refresh is skipped for this pass. The timer stops
		/// itself only at the end, so an exception earlier leaves it running and the whole tick
		/// runs again.
		/// </summary>
		private async void RefreshDeviceListTimer_Tick(object? sender, EventArgs e)       //   **MAIN UPDATE** load menu and structure components        
		{
			try
			{
				ListViewItem? item = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;

				if (item != null)
				{
					CurrentDeviceListItemWidth = item.ActualWidth;
					await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(RefreshDeviceList), CurrentDeviceListItemWidth);
				}

				Version currentVersion = this.GetType().Assembly.GetName().Version;
				// The error counter is shown only when errors were logged and the assembly
				// revision is 1 through 100. WriteDebugMessage labels that same range as BETA.
				if (ViewModel.ErrorFile.IsAppErrorLogged && (currentVersion.Revision != 0) && currentVersion.Revision < 101)
				{
					ViewAppErrors.Visibility = Visibility.Visible;
					AppErrorCounter.Visibility = Visibility.Visible;
					AppErrorCounter.Text = ViewModel.ErrorFile.CurrentErrorMessages.Count.ToString();
				}

				await ViewModel.SortSiteObjects(ViewModel.SiteLayout[0], ViewModel.IsTransparentFoldersEnabled);
				if (ViewModel.IsTransparentFoldersEnabled == true)
				{
					ViewModel.CDV_maxcolwidth1 = 0;
					ViewModel.CDV_maxcolwidth2 = 0;
					ViewModel.CDV_maxcolwidth3 = 0;
					ViewModel.CDV_maxcolwidth4 = 0;
					ViewModel.CDV_maxcolwidth5 = 0;
					ViewModel.CDV_maxcolwidth6 = 0;
					await ViewModel.OverrideColumnWidths(FilteredDeviceList);
				}
				RefreshDeviceListTimer.Stop();
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}

		}
		/// <summary>
		/// Runs while a device session is open. The first part handles inactivity, measured from
		/// LastUserActivity of the first config entry. The second part fades StatusBarItem2 on each
		/// tick and treats a false IsConnected as a lost connection.
		/// </summary>
		private async void ConnectionTimer_Tick(object? sender, EventArgs e)           // monitor connection with current device
		{
			try
			{
				if (ViewModel.currentConfigData.Count > 0)
				{
					TimeSpan CurrentUserAct = DateTime.Now.Subtract(ViewModel.currentConfigData[0].LastUserActivity);
					// While any of these dialogs or operations is active, the session is locked
					// against auto-logout. Activity is refreshed only if the user was active
					// within the last 120 seconds. A lock that starts after that threshold
					// therefore does not reset the idle time.
					if (AdminDialog.IsOpen || LoadSP2ConfigDialog.IsOpen || UpdateFirmwareDialog.IsOpen || TimezoneTimeDialog.IsOpen || ChangeUsernamePasswordDialog.IsOpen || IsFirmwareUpdateStarted || IsSP2ConfigUpdateStarted || IsDownloadInProgress)
					{
						// disable auto-logout due to active dialog or config file editing session
						IsDeviceConnectionLocked = true;
						ConnectionLock1.Visibility = Visibility.Visible;    // show the lock icon
						ConnectionLock2.Visibility = Visibility.Visible;    // show the lock icon
						if (CurrentUserAct.TotalSeconds < 120)
						{           // record activity
							ViewModel.currentConfigData[0].LastUserActivity = DateTime.Now;
						}
					}
					else
					{
						// With IsDeviceConnectionOverride set, the lock and its icons stay in
						// place even when no dialog is open.
						if (!IsDeviceConnectionOverride)
						{
							IsDeviceConnectionLocked = false;
							ConnectionLock1.Visibility = Visibility.Hidden; // remove the lock icon
							ConnectionLock2.Visibility = Visibility.Hidden; // remove the lock icon
						}
					}
					// Example: after 130 seconds idle the dialog shows "20 seconds" (150 − 130),
					// and the text is recomputed on each tick. Past 150 seconds the config is
					// saved locally, the session is logged out and the UI returns to the Devices
					// tab.
					if ((IsFirmwareUpdateStarted == false) && (IsSP2ConfigUpdateStarted == false) && (IsDownloadInProgress == false) && (IsDeviceConnectionLocked == false) && (CurrentUserAct.TotalSeconds > 120))
					{  // check for inactive config UI interface
						InactiveUserTextMessage.Text = "No user activity has been detected for over 2 minutes.\n\nYou will be logged out automatically in " + (Math.Round((150 - CurrentUserAct.TotalSeconds), 0)).ToString() + " seconds!\n\nClick the Cancel Logout button to remain connected to this device.";
						InactiveUserLogoutDialog.IsOpen = true;
						if (CurrentUserAct.TotalSeconds > 150)
						{
							await UpdateLocalConfigurationFile();       // save current FD config to local file 
							InactiveUserLogoutDialog.IsOpen = false;
							ConnectionTimer.IsEnabled = false;
							StatusBarItem2.ToolTip = "Device connection not established";
							StatusBarItem2.Opacity = 0.1;
							OuterMostGrid.IsEnabled = true;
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
				}
				// RefreshStatus sets the opacity back to 1 on each status update. Roughly thirty
				// ticks without an update take it down to 0.1, where the decrements stop.
				if ((StatusBarItem2.Opacity >= 0.1) && (IsConnected == true))
				{
					StatusBarItem2.Opacity -= 0.03;
				}
				else
				{
					// Only a false IsConnected triggers the disconnect handling; a faded indicator
					// on its own does not. The warning dialog is awaited before the logout and UI
					// reset continue.
					if (IsConnected == false)
					{
						await UpdateLocalConfigurationFile();       // save current config to local file
						ConnectionTimer.IsEnabled = false;
						await DialogManager.ShowMessageAsync(this, "WARNING", "A status update from " + ViewModel.SelectedDeviceSiteObj.Name + " was not received in over 30 seconds and may have disconnected.");
						StatusBarItem2.ToolTip = "Device connection not established";
						StatusBarItem2.Opacity = 0.1;
						OuterMostGrid.IsEnabled = true;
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
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}
		}

		/// <summary>
		/// Sends the write through the window's dispatcher. WriteDebugMessage is async void, so
		/// this await can finish while the remote broadcast is still pending.
		/// </summary>
		private async Task SendDebugMessage(string MsgTxt, int DebugLevel = 1)
		{
			try
			{
				await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new WriteDebugMessageDelegate(WriteDebugMessage), MsgTxt, DebugLevel);
			}
			catch (Exception x) { ViewModel.ErrorFile.CaughtErrorMsg(x); }
		}
		private async void WriteDebugMessage(string DebugMessage, int DebugLevel = 1)
		{
			// Only one block is removed per call, so once past 5000 blocks the count stays near
			// that limit rather than dropping.
			if (DebugEditor.Document.Blocks.Count() > 5000)
			{   // clear the debug screen periodically to reduce memory usage if user didn't
				DebugEditor.Document.Blocks.Remove(DebugEditor.Document.Blocks.FirstBlock);
			}
			// Index 0 suppresses local output and index 2 shows every level. Any other index shows
			// only messages whose DebugLevel equals that index.
			if (DebugLevelSetting.SelectedIndex != 0)
			{
				if ((DebugLevelSetting.SelectedIndex == DebugLevel) || (DebugLevelSetting.SelectedIndex == 2))
				{
					// The time parts are not zero-padded, so 9:05:03.007 is written as "9:5:3:7".
					DebugEditor.AppendText("[" + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "] " + DebugMessage + "\n");
					// The view auto-scrolls only when the debug area's height is exactly 90.
					if (DebugArea.ActualHeight == 90)
					{
						DebugEditor.ScrollToEnd();
					}
				}
			}

			string typeOfVersion = "";
			int rcModifier = 0;
			Version currentVersion = this.GetType().Assembly.GetName().Version;
			if ((currentVersion.Revision > 0) && (currentVersion.Revision < 101))
			{
				typeOfVersion = "." + currentVersion.Revision.ToString() + " BETA";
			}
			else
			{
				if (currentVersion.Revision > 100)
				{
					rcModifier = 1;
					typeOfVersion = " rc" + (currentVersion.Revision.ToString().Substring(1, 2)).TrimStart(new Char[] { '0' });
				}
			}
			string CurrentVersion = currentVersion.Major.ToString() + "." + currentVersion.Minor.ToString() + "." + (currentVersion.Build + rcModifier).ToString() + typeOfVersion;
			string DebugMessageWithHost = "from GUDA v" + CurrentVersion + " [" + Environment.UserName + "||" + Environment.MachineName + "] " + DebugMessage;
			await ViewModel.BroadcastRemoteDebugMessage(DebugMessageWithHost);

			await Task.Yield();
		}

		/// <summary>
		/// Saves the current configuration of the device being updated, or of the selected device
		/// when none is updating. It then records the file path and save time on that site object
		/// and pushes the object back into the site layout. Nothing is saved when the MAC is null
		/// or blank or when there is no config data.
		/// </summary>
		private async Task UpdateLocalConfigurationFile()
		{
			try
			{
				SiteObject activeDevice = new();
				if (ViewModel.ActiveDeviceUpdating == null)
				{
					activeDevice = ViewModel.SelectedDeviceSiteObj;
				}
				else
				{
					activeDevice = ViewModel.ActiveDeviceUpdating;
				}
				if ((activeDevice.MAC != null) && (ViewModel.currentConfigData != null) && (activeDevice.MAC.Trim() != "") && (ViewModel.currentConfigData.Count > 0))
				{
					string ActiveSiteLayout = "";
					if (ViewModel.ActiveSiteLayout != "")
					{
						ActiveSiteLayout = ViewModel.ActiveSiteLayout + @"\";
					}
					// Example: layout "North" with MAC "AA:BB:CC:DD:EE:FF" gives
					// GUDA\site-data\North\AA-BB-CC-DD-EE-FF.json under common application data.
					// With an empty layout name the file sits directly in site-data. Colons are
					// replaced because Windows file names cannot contain them.
					string ConfigFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"GUDA\site-data\" + ActiveSiteLayout);
					string LocalConfigFilePath = Path.Combine(ConfigFilePath, activeDevice.MAC.Replace(":", "-") + ".json");
					await ViewModel.SaveConfigLocally(LocalConfigFilePath, ViewModel.currentConfigData[0], false);
					ViewModel.StatusBarMessage = "Local configuration updated successfully!";
					activeDevice.LocalConfigDate = DateTime.Now;
					activeDevice.LocalConfigPath = LocalConfigFilePath;
					activeDevice.IsConfigFilePresent = true;
					await ViewModel.UpdateDiscoveredSiteObject(activeDevice.SiteObjectID, ViewModel.SiteLayout, null, activeDevice);
				}
				activeDevice = null;
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}

		}

		/// <summary>
		/// Handles each status update from the device. It sets the status bar text and colour and
		/// restarts the connection fade. It re-arms ConnectionTimer unless an automated operation
		/// is running and updates the reboot buttons. Finally it rebuilds the status tree, trying
		/// to keep the user's selected section.
		/// </summary>
		private async void RefreshStatus(StatusData statusData)          // MAIN UPDATE **
		{
			try
			{
				SiteObject activeDevice = new();
				if (ViewModel.ActiveDeviceUpdating == null)
				{
					activeDevice = ViewModel.SelectedDeviceSiteObj;
				}
				else
				{
					activeDevice = ViewModel.ActiveDeviceUpdating;
				}
				ObservableCollection<StatusData> UpdatedStatusData = new();
				// Text containing "Preparing " or " to receive " is kept, so a transfer notice is
				// not replaced. FinishedImportingFile lets exactly one update skip the "Connected
				// to" text and then clears itself.
				if (ViewModel.StatusBarMessage.Contains("Preparing ") == false && ViewModel.StatusBarMessage.Contains(" to receive ") == false)
				{
					if (FinishedImportingFile == false)
					{
						ViewModel.StatusBarMessage = "Connected to " + activeDevice.Name;
					}
					else
					{
						FinishedImportingFile = false;
					}
				}
				// Yellow marks valid JSON status and red marks partial data. The address in the
				// tooltip always comes from the selected device, even when a different device is
				// the one updating.
				if (statusData.IsValidJson)
				{
					StatusBarItem2.Foreground = new SolidColorBrush(Colors.Yellow);
					StatusBarItem2.ToolTip = "Connected to " + activeDevice.Name + " @ " + ViewModel.SelectedDeviceSiteObj.IPaddress + ":" + ViewModel.SelectedDeviceSiteObj.Port.ToString();
				}
				else
				{
					StatusBarItem2.Foreground = new SolidColorBrush(Colors.Red);
					StatusBarItem2.ToolTip = "Partial status data received from " + activeDevice.Name + " @ " + ViewModel.SelectedDeviceSiteObj.IPaddress + ":" + ViewModel.SelectedDeviceSiteObj.Port.ToString();
				}
				StatusBarItem2.Opacity = 1;
				if (IsResyncLocalConfigActive == false && IsMultiDeviceFirmwareUpdateActive == false && IsAttemptRebootDeviceActive == false && IsSimpleLoginLogoutActive == false)
				{
					ConnectionTimer.IsEnabled = true;   // this monitors the device status every 30 seconds
				}
				ViewModel.IsNeedingReboot = statusData.NeedsReboot;
				// The reboot buttons appear only in editable sessions. While a reboot is pending,
				// the inactivity dialog's logout button is disabled.
				if (statusData.NeedsReboot == true && IsViewOnlyConfig == false)
				{
					btnConfigNeedsReboot.Visibility = Visibility.Visible;
					btnStatusNeedsReboot.Visibility = Visibility.Visible;
					btnInactiveLogout.IsEnabled = false;
				}
				else
				{
					btnConfigNeedsReboot.Visibility = Visibility.Hidden;
					btnStatusNeedsReboot.Visibility = Visibility.Hidden;
					btnInactiveLogout.IsEnabled = true;
				}
				// The selected section's title and parent title are captured before the sources
				// are cleared. They are then used to find the matching section in the rebuilt
				// tree.
				if (StatusTreeViewSections.SelectedItem != null)
				{
					string SelItemTitle = (StatusTreeViewSections.SelectedItem as StatusData).Title;
					string SelItemParent = "";
					if ((StatusTreeViewSections.SelectedItem as StatusData).ParentTitle != null)
					{
						SelItemParent = (StatusTreeViewSections.SelectedItem as StatusData).ParentTitle;
					}
					StatusTreeViewSections.ItemsSource = null;
					StatusListView.ItemsSource = null;
					UpdatedStatusData.Add(statusData);
					await BuildStatusItemParent(UpdatedStatusData, "");
					ViewModel.currentStatusData.Clear();
					ViewModel.currentStatusData = new();
					ViewModel.currentStatusData.Add(UpdatedStatusData[0]);
					StatusTreeViewSections.ItemsSource = ViewModel.currentStatusData;
					bool result = await SelectStatusItem(ViewModel.currentStatusData, SelItemTitle, SelItemParent);
					// When no section matches, the first tree item is selected and, for valid
					// JSON, its Status rows are shown. If Status is null, the list view keeps the
					// null source set above.
					if (result == false)
					{
						if (StatusTreeViewSections.Items.Count > 0)
						{
							TreeViewItem? item = StatusTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
							if (item != null)
							{
								item.Focus();
								item.IsSelected = true;
							}
							if (ViewModel.currentStatusData != null)
							{
								if (statusData.IsValidJson)
								{
									StatusSectionName.Text = ViewModel.currentStatusData[0].Title;
									ViewModel.currentStatusStatus.Clear();
									if (ViewModel.currentStatusData[0].Status != null)
									{
										ViewModel.currentStatusStatus = new(ViewModel.currentStatusData[0].Status);
										StatusListView.ItemsSource = ViewModel.currentStatusStatus;
									}

								}
							}
						}
					}
				}
				else
				{
					UpdatedStatusData.Add(statusData);
					await BuildStatusItemParent(UpdatedStatusData, "");
					ViewModel.currentStatusData.Clear();
					ViewModel.currentStatusData = new();
					ViewModel.currentStatusData.Add(UpdatedStatusData[0]);
					StatusTreeViewSections.ItemsSource = ViewModel.currentStatusData;
					if (StatusTreeViewSections.Items.Count > 0)
					{
						TreeViewItem? item = StatusTreeViewSections.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
						if (item != null)
						{
							item.Focus();
							item.IsSelected = true;
						}
						if (ViewModel.currentStatusData != null)
						{
							if (statusData.IsValidJson)
							{
								StatusSectionName.Text = ViewModel.currentStatusData[0].Title;
								if (ViewModel.currentStatusData.Count > 0)
								{
									ViewModel.currentStatusStatus.Clear();
									// Here a null Status becomes an empty list, so the list view
									// gets an empty source rather than none.
									ViewModel.currentStatusStatus = new(ViewModel.currentStatusData[0].Status ?? new());
									StatusListView.ItemsSource = ViewModel.currentStatusStatus;
								}
								else
								{
									await SendDebugMessage("%%%%%% THAT COULD OF BEEN UGLY!! %%%%%%");
								}
							}
						}
					}
				}
				UpdatedStatusData.Clear();
				UpdatedStatusData = null;
				activeDevice = null;
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}

		}

		/// <summary>
		/// Walks the tree depth-first, setting each item's ParentTitle to its immediate parent's
		/// Title. Root items get the empty string passed in by RefreshStatus. SelectStatusItem
		/// compares these values, so this must run on the new tree first.
		/// </summary>
		private async Task BuildStatusItemParent(ObservableCollection<StatusData> CurrentStatusData, string PreviousParentTitle)
		{
			try
			{
				foreach (var StatusItem in CurrentStatusData)
				{
					StatusItem.ParentTitle = PreviousParentTitle;
					if (StatusItem.Sections != null && StatusItem.Sections.Count > 0)
					{
						await BuildStatusItemParent(StatusItem.Sections, StatusItem.Title);
					}
				}
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
			}

		}
		/// <summary>
		/// Depth-first search for the first item whose Title and ParentTitle both match; that item
		/// is marked selected and the search stops. Only the immediate parent is compared, so when
		/// two branches hold the same title under same-named parents, the earlier one in tree order
		/// wins. Returns false when nothing matches or an exception is logged.
		/// </summary>
		private async Task<bool> SelectStatusItem(ObservableCollection<StatusData> CurrentStatusData, string StatusTitle, string StatusParentTitle)
		{
			bool result = false;
			try
			{
				foreach (var StatusItem in CurrentStatusData)
				{
					if (StatusItem.Title == StatusTitle && StatusItem.ParentTitle == StatusParentTitle)
					{
						StatusItem.IsSelected = true;
						result = true;
						break;
					}
					if (StatusItem.Sections != null && StatusItem.Sections.Count > 0)
					{
						result = await SelectStatusItem(StatusItem.Sections, StatusTitle, StatusParentTitle);
						if (result == true)
						{
							break;
						}
					}
				}
			}
			catch (Exception x)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(x);
				result = false;
			}
			return result;
		}
	}
}
