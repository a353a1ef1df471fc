/*
 * Drives the admin sub-dialogs for importing an SSL/TLS certificate, creating or fetching a CSR,
 * locating an SP2 unit, and saving the debug level, with device work left to ViewModel. Each flow
 * closes the admin or sub-dialog, syncs controls with the path held in ViewModel (SslCertFilePath,
 * CsrDownloadPath), then calls one ViewModel method. Before a transfer starts,
 * IsSslCertFileUploadStarted or IsCsrFileDownloadStarted is set and the admin buttons are
 * disabled. While a flag is true, its start handler does nothing further.
 */
using LibVLCSharp.Shared;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UniversalDeviceApplication.ViewModels;

namespace UniversalDeviceApplication.Views
{
    public partial class MainWindow : MetroWindow
    {
        #region CsrAndCert

		/// <summary>
		/// Restores the import dialog from the path already held in ViewModel, so reopening it
		/// shows the last chosen file and enables upload only when a path exists.
		/// </summary>
		private void ImportCertAdminButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				AdminDialog.IsOpen = false;

				if (ViewModel.SslCertFilePath != "")
				{
					SslCertFileArea.Visibility = Visibility.Visible;
					SslCertFileName.Text = ViewModel.SslCertFilePath;

					BeginUploadCertFileButton.IsEnabled = true;
				}
				else
				{
					SslCertFileArea.Visibility = Visibility.Hidden;
					SslCertFileName.Text = "";

					BeginUploadCertFileButton.IsEnabled = false;
				}

				ImportSslCertificateDialog.IsOpen = true;
			}
			catch (Exception ex)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(ex);
			}
		}

		/// <summary>
		/// The picker result is read back from ViewModel.SslCertFilePath. An empty path means
		/// nothing was chosen, so the file area is hidden and upload is disabled.
		/// </summary>
		async private void SelectSslCertFile_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				await ViewModel.LocateSslCertFile();

				if (ViewModel.SslCertFilePath != "")
				{
					SslCertFileArea.Visibility = Visibility.Visible;

					// Remote paths are copied to a local file first. The picker and cancel buttons
					// stay disabled during the copy so the path cannot change underneath it.
					if (IsFileRemote(ViewModel.SslCertFilePath) == true)
					{
						SelectSslCertFile.IsEnabled = false;
						CancelUploadCertFileButton.IsEnabled = false;
						SslCertFileName.Text = "PLEASE WAIT...Copying the file locally...";

						ViewModel.SslCertFilePath = await CopyFileLocally(ViewModel.SslCertFilePath);							
						
						SelectSslCertFile.IsEnabled = true;
						CancelUploadCertFileButton.IsEnabled = true;
					}

					// The path is checked again because the copy may have replaced it. If the copy
					// returned "", the name text and upload button keep their earlier state.
					if(ViewModel.SslCertFilePath != "")
                    {
						SslCertFileName.Text = ViewModel.SslCertFilePath;
						BeginUploadCertFileButton.IsEnabled = true;
					}
				}
				else
				{
					SslCertFileArea.Visibility = Visibility.Hidden;
					SslCertFileName.Text = "";

					BeginUploadCertFileButton.IsEnabled = false;
				}
			}
			catch (Exception ex)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(ex);
			}
		}

		private void CancelUploadCertFileButton_Click(object sender, RoutedEventArgs e)
		{
			//clean up
			OuterMostGrid.IsEnabled = true;

			// then close the dialog
			ImportSslCertificateDialog.IsOpen = false;
		}

        #region UploadSSLCert

        /// <summary>
        /// An async void wrapper over UploadSslCertFileStart, shaped for the
        /// BeginSslCertFileUploadDelegate dispatched below.
        /// </summary>
        async private void BeginSslCertFileUpload()
		{
			await ViewModel.UploadSslCertFileStart();
		}

		async private void BeginUploadCertFileButton_Click(object sender, RoutedEventArgs e)
		{
			// The flag lets only the first click start an upload; later clicks fall through while
			// it stays true.
			if(IsSslCertFileUploadStarted == false)
			{
				IsSslCertFileUploadStarted = true;

				// close the existing dialog
				BeginUploadCertFileButton.IsEnabled = false;
				ImportSslCertificateDialog.IsOpen = false;				
				OuterMostGrid.IsEnabled = true;

				// Logout and the other admin actions are disabled so nothing else can be started
				// against the device while the upload runs.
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

				ShowDeviceMessage("Initializing SSL/TLS Certificate File Upload", "Setting up file transfer protocol.", "Please wait while the device is preparing to receive the certificate file.", 0);

				// basic setup work that doesn't depend on page
				ViewModel.StatusBarMessage = "Preparing " + ViewModel.SelectedDeviceSiteObj.Name + " to receive " + ViewModel.SslCertFilePath + "...";

				// The upload start is queued on the dispatcher rather than called directly.
				// Because the delegate is async void, this await finishes once the delegate
				// reaches its first await, not when the upload completes.
				await Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (BeginSslCertFileUploadDelegate)BeginSslCertFileUpload);
			}
		}

		#endregion // UploadSSLCert

		#region DownloadCSR

		private void CancelCreateCsrButton_Click(object sender, RoutedEventArgs e)
		{
			//clean up
			OuterMostGrid.IsEnabled = true;

			// then close the dialog
			CreateCsrDialog.IsOpen = false;
		}

		/// <summary>
		/// When a CSR already exists on the device, the CSR dialog is hidden behind an overwrite
		/// prompt. OK proceeds to generation; any other answer reopens the CSR dialog.
		/// </summary>
		async private void GenerateCsrButton_Click(object sender, RoutedEventArgs e)
		{
			bool isDownloadConfirmed = false;

			if(ViewModel.IsCsrFileOnDevice == true)
            {
				CreateCsrDialog.IsOpen = false;

				MessageDialogResult overwritePrompt = await DialogManager.ShowMessageAsync(this,
					"WARNING: Existing CSR File Detected",
					"Click OK to generate a new CSR file on the device now.",
					MessageDialogStyle.AffirmativeAndNegative);

				if (overwritePrompt == MessageDialogResult.Affirmative)
				{
					// continue with the file download
					isDownloadConfirmed = true;
				}
				else
				{
					isDownloadConfirmed = false;
					CreateCsrDialog.IsOpen = true;
				}
            }
            else
            {
				isDownloadConfirmed = true;
            }

			// If a CSR transfer has already started, a confirmed request does nothing, and the CSR
			// dialog stays closed.
			if (isDownloadConfirmed == true && IsCsrFileDownloadStarted == false)
			{
				// close the existing dialog
				CreateCsrDialog.IsOpen = false;
				IsCsrFileDownloadStarted = true;
				IsDownloadInProgress = true;
				OuterMostGrid.IsEnabled = true;
				ResetDeviceAdminButton.IsEnabled = false;
				FirmwareUpdateAdminButton.IsEnabled = false;
				SP2MutualConfigAdminButton.IsEnabled = false;
				EntryStationGraphicsAdminButton.IsEnabled = false;
				DownloadVideoSnapshotsAdminButton.IsEnabled = false;
				DownloadDiagnosticLogsAdminButton.IsEnabled = false;
				UploadWavAdminButton.IsEnabled = false;
				CreateCsrAdminButton.IsEnabled = false;
				ImportCertAdminButton.IsEnabled = false;
				ShowDeviceMessage("Initializing CSR File Creation and Download", "Sending CSR data and setting up file transfer protocol.", "Please wait while the device is generating the CSR file to download locally.", 0);

				// basic setup work that doesn't depend on page
				ViewModel.StatusBarMessage = ViewModel.SelectedDeviceSiteObj.Name + " is generating the CSR file to download locally...";
				// All ten form fields are passed as they are. The optional domains 2 to 4 and the
				// IP address may be empty, since validation does not count them.
				await ViewModel.InitiateCsrFileDownload(CsrOrganization.Text, CsrDepartment.Text, CsrCountry.Text, CsrState.Text, CsrLocality.Text,
											CsrDomainName1.Text, CsrDomainName2.Text, CsrDomainName3.Text, CsrDomainName4.Text, CsrCertIPAddress.Text);
			}
		}

		/// <summary>
		/// Refreshes IsCsrFileOnDevice through the ViewModel and returns it, so callers get the
		/// result of this check rather than an earlier value.
		/// </summary>
		async Task<bool> CheckForCsrFile()
		{
			await ViewModel.InitiateCheckForCsrFile();

			return ViewModel.IsCsrFileOnDevice;
		}

		/// <summary>
		/// Neither sender nor e is read, so the method can be called with nulls to refresh button
		/// state. Generate needs a folder plus all six required fields. Download needs only the
		/// folder. For example, with a folder set and Department left blank, the count is 5 of 6:
		/// Generate is disabled and Download is enabled.
		/// </summary>
		private void ValidateRequiredCsrCertData(object sender, System.Windows.Input.KeyEventArgs e)
		{
			int requiredFieldCount = 6;
			int totalPopulatedFields = 0;

			if (CsrOrganization.Text.Length > 0)
			{
				totalPopulatedFields++;
			}

			if (CsrDepartment.Text.Length > 0)
			{
				totalPopulatedFields++;
			}

			if (CsrLocality.Text.Length > 0)
			{
				totalPopulatedFields++;
			}

			if (CsrState.Text.Length > 0)
			{
				totalPopulatedFields++;
			}

			if (CsrCountry.Text.Length > 0)
			{
				totalPopulatedFields++;
			}

			if (CsrDomainName1.Text.Length > 0)
			{
				totalPopulatedFields++;
			}

			// Without a download folder, neither CSR action can run, whatever the field count.
			if (ViewModel.CsrDownloadPath != "")
			{
				CsrFolderArea.Visibility = Visibility.Visible;
				CsrFolder.Text = ViewModel.CsrDownloadPath;

				if (totalPopulatedFields == requiredFieldCount)
				{
					GenerateCsrButton.IsEnabled = true;
				}
				else
				{
					GenerateCsrButton.IsEnabled = false;
				}

				DownloadCsrButton.IsEnabled = true;
			}
			else
			{
				CsrFolderArea.Visibility = Visibility.Hidden;
				CsrFolder.Text = "EMPTY";

				GenerateCsrButton.IsEnabled = false;
				DownloadCsrButton.IsEnabled = false;
			}
		}

		/// <summary>
		/// The chosen folder is read back from ViewModel.CsrDownloadPath, and the buttons are then
		/// revalidated against it.
		/// </summary>
		async private void SelectCsrFolder_Click(object sender, RoutedEventArgs e)
		{
			await ViewModel.LocateCsrDownloadDirectory();

			ValidateRequiredCsrCertData(null, null);
		}

		#endregion // DownloadCSR

		#region DebugConfigSettings

		/// <summary>
		/// Stores the selected index, not the item text, in user settings. Save() makes it persist
		/// across runs.
		/// </summary>
		private void DebugLevelSetting_LostFocus(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.myDebugLevel = this.DebugLevelSetting.SelectedIndex;
			Properties.Settings.Default.Save();
		}

		#endregion // DebugConfigSettings

		#endregion // CsrAndCert

		#region AdminButtonFunctions

		#region DeviceDownloads

		/// <summary>
		/// Fetches the CSR already on the device without generating one. It shares the started flag
		/// with GenerateCsrButton_Click, so only one CSR transfer starts at a time.
		/// </summary>
		async private void DownloadCsrButton_Click(object sender, RoutedEventArgs e)
		{
			if (IsCsrFileDownloadStarted == false)
			{
				CreateCsrDialog.IsOpen = false;
				IsCsrFileDownloadStarted = true;
				IsDownloadInProgress = true;
				OuterMostGrid.IsEnabled = true;
				ResetDeviceAdminButton.IsEnabled = false;
				FirmwareUpdateAdminButton.IsEnabled = false;
				SP2MutualConfigAdminButton.IsEnabled = false;
				EntryStationGraphicsAdminButton.IsEnabled = false;
				DownloadVideoSnapshotsAdminButton.IsEnabled = false;
				DownloadDiagnosticLogsAdminButton.IsEnabled = false;
				UploadWavAdminButton.IsEnabled = false;
				CreateCsrAdminButton.IsEnabled = false;
				ImportCertAdminButton.IsEnabled = false;
				ShowDeviceMessage("Downloading the existing CSR file", "Sending request to download the existing CSR file on the device.", "Please wait while the device is sending the CSR file.", 0);

				// basic setup work that doesn't depend on page
				ViewModel.StatusBarMessage = ViewModel.SelectedDeviceSiteObj.Name + " is sending the existing CSR file...";
				// "-" goes in each of the ten CSR fields instead of the form values, because this
				// path sends no new CSR data.
				await ViewModel.InitiateCsrFileDownload("-", "-", "-", "-", "-", "-", "-", "-", "-", "-");
			}
		}

		#endregion // DeviceDownloads

		#region DebugEditor

		/// <summary>
		/// Copying needs a selection first, so the whole editor text is selected and then placed on
		/// the clipboard. The selection remains afterwards.
		/// </summary>
		private void CopyDebugDialogButton_Click(object sender, RoutedEventArgs e)
		{
			DebugEditor.SelectAll();
			DebugEditor.Copy();
		}

		#endregion // DebugEditor

		#region Sp2LocateAdminButton

		/// <summary>
		/// The device is contacted only after OK in the confirmation dialog. On any other answer,
		/// only the outer grid is re-enabled.
		/// </summary>
		async private void Sp2LocateAdminButton_Click(object sender, RoutedEventArgs e)
		{
			AdminDialog.IsOpen = false;

			// get confirmation from the user
			MessageDialogResult locateSp2Prompt = await DialogManager.ShowMessageAsync(this, "Locate SP2 Unit Confirmation", "This will cause the SP2 unit to emmit a loud sound for a short duration.  Please confirm by clicking OK.", MessageDialogStyle.AffirmativeAndNegative);
			if (locateSp2Prompt == MessageDialogResult.Affirmative)
			{
				await LocateSp2Device();
			}
			else
			{
				OuterMostGrid.IsEnabled = true;
			}
		}

		/// <summary>
		/// Errors from the locate command are routed to ErrorFile instead of escaping to the
		/// awaiting click handler.
		/// </summary>
		async private Task LocateSp2Device()
		{
			try
			{
				OuterMostGrid.IsEnabled = true;
				AdminDialog.IsOpen = false;
				ViewModel.StatusBarMessage = "Sending SP2 Locate command to " + ViewModel.SelectedDeviceSiteObj.Name + "...";

				await ViewModel.LocateSp2Unit();
			}
			catch (Exception e)
			{
				ViewModel.ErrorFile.CaughtErrorMsg(e);
			}
		}

		#endregion // Sp2LocateAdminButton

		#endregion // AdminButtonFunctions
	}
}
