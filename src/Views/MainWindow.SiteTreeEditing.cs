/*
 * Handles mouse, drag-and-drop, context-menu and dialog events for the site layout tree and the
 * device list beside it, and turns them into edits of ViewModel.SiteLayout. Selecting a folder
 * fills the list with that folder's non-folder children and picks the folder or device context
 * menu. Right-clicking a device copies its host name, and with Ctrl held also opens an RTSP camera
 * test window. Cut handlers store objects in CutSiteObject or CutSiteObjects and set
 * IsCuttingAndPasting; the paste handler later moves them under the selected folder and clears
 * that state. Most edits unbind the tree's ItemsSource, change the layout through ViewModel calls,
 * rebind it and then call RefreshSiteLayout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Windows.Resources;
using System.Windows.Input;
using UniversalDeviceApplication.ViewModels;
using UniversalDeviceApplication.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MahApps.Metro.Controls.Dialogs;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Windows.Media.Animation;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Shell;
using System.Xml.Serialization;
using LibVLCSharp.Shared;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private void SelectedSiteObjectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection is ignored while a multi-device firmware update runs, so the list
            // contents, the context menu and SelectedDeviceSiteObj all keep their current values
            // until it ends.
            if (!IsMultiDeviceFirmwareUpdateActive)
            {
                ListView listView = sender as ListView;

                if (listView.SelectedItem != null)
                {
                    SiteObject item = (SiteObject)listView.SelectedItem;

                    // The context menu is swapped per item so a right-click on a folder offers
                    // folder actions and a right-click on a device offers device actions.
                    if (item.IsFolder)
                    {
                        SelectedSiteObjectList.ContextMenu = SelectedSiteObjectList.Resources["FolderContext"] as ContextMenu;
                        if (item.SiteObjects != null)
                        {
                            // we only redraw the list if there is some sort of selection change
                            SelectedSiteObjectList.ItemsSource = null;
                            // The view model gets its own collection of the folder's direct
                            // non-folder children. For example, a folder holding three devices and
                            // two subfolders yields three entries here, and nested devices inside
                            // the subfolders are not included.
                            ViewModel.SelectedSiteObjects = new ObservableCollection<SiteObject>(item.SiteObjects.Where(so => so.IsFolder == false));
                            // The list is bound to a live filter over the folder's children rather
                            // than to the collection built above, so the two hold the same items
                            // but are separate sequences.
                            SelectedSiteObjectList.ItemsSource = item.SiteObjects.Where(so => so.IsFolder == false);
                        }
                    }
                    else
                    {
                        SelectedSiteObjectList.ContextMenu = SelectedSiteObjectList.Resources["DeviceContext"] as ContextMenu;
                    }

                    // Recorded for folders and devices alike; the cut, paste, remove and rename
                    // handlers all act on this object.
                    ViewModel.SelectedDeviceSiteObj = item as SiteObject;
                }
            }
        }

        private async void SelectedSiteObjectList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The double-clicked item is not passed on; DeviceConnect is called with false and
            // null, so it must take its target from state set by the earlier selection.
            if (((System.Windows.Controls.ListView)sender).SelectedItem != null)
            {
                var selectedItem = (SiteObject)((System.Windows.Controls.ListView)sender).SelectedItem;

                if (IsMultiDeviceFirmwareUpdateActive)
                {
                    // Connecting is refused rather than queued, because a connection during a
                    // multi-device firmware update is not allowed.
                    ShowMessageBox("Unable to connect to other devices while a Multi-Device Firmware Update is in progress.", "Device Connection Refused", -1);
                }
                else
                {
                    await DeviceConnect(false, null);
                }
            }
            else
            {
                await SendDebugMessage("There was a problem with the selected item in the site layout.", 1);
            }
        }

        private void SelectedSiteObjectList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only devices are handled; folders and an empty selection fall through with
                // nothing done.
                if (!IsMultiDeviceFirmwareUpdateActive && ViewModel.SelectedDeviceSiteObj != null && ViewModel.SelectedDeviceSiteObj.IsFolder == false)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        Uri myuri = null;
                        myuri = new Uri("rtsp://" + ViewModel.SelectedDeviceSiteObj.IPaddress.ToString() + ":554/video");

                        // ShowDialog blocks until the camera window closes and the field is
                        // cleared straight after, so the field is non-null only while a window is
                        // open and this check stops a second one from opening.
                        if (cameraTestWindow == null)
                        {
                            cameraTestWindow = new CameraTestWindow()
                            {
                                Topmost = true,
                            };

                            cameraTestWindow.rtspURL = myuri;
                            cameraTestWindow.ShowDialog();
                            cameraTestWindow = null;
                        }
                    }

                    //Copy the host name to the clipboard for easier SSH/Telnet/File Transfer by User
                    if (ViewModel.SelectedDeviceSiteObj.Hostname != null)
                    { Clipboard.SetText(ViewModel.SelectedDeviceSiteObj.Hostname); }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }
        //==============================================================================

        private void SiteLayoutTreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click may land on a text block or border inside the item, so the visual tree is
            // walked up to the enclosing TreeViewItem.
            TreeViewItem treeViewItem = TVVisualUpwardSearch(e.OriginalSource as DependencyObject);

            if (treeViewItem != null)
            {
                // Focusing the item selects it, so the right-clicked node becomes the tree's
                // selection before its context menu or the button-up handler reads
                // SelectedDeviceSiteObj.
                treeViewItem.Focus();
                // Marking the event handled stops the TreeView's own right-button handling after
                // the focus change.
                e.Handled = true;
            }
        }

        static TreeViewItem TVVisualUpwardSearch(DependencyObject source)
        {
            // The walk stops at the first TreeViewItem found, including the starting element
            // itself, and yields null once it passes the root without one.
            while (source != null && !(source is TreeViewItem))
            {
                source = VisualTreeHelper.GetParent(source);
            }

            return source as TreeViewItem;
        }

        static ListViewItem LVVisualUpwardSearch(DependencyObject source)
        {
            // Works like TVVisualUpwardSearch but stops at the nearest ListViewItem.
            while (source != null && !(source is ListViewItem))
            {
                source = VisualTreeHelper.GetParent(source);
            }

            return source as ListViewItem;
        }

        private void SelectedSiteObjectList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void SiteLayoutTreeView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Same Ctrl camera window and host name copy as the list handler, but it runs even
                // while a multi-device firmware update is active.
                if (ViewModel.SelectedDeviceSiteObj != null && ViewModel.SelectedDeviceSiteObj.IsFolder == false)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        Uri myuri = null;
                        myuri = new Uri("rtsp://" + ViewModel.SelectedDeviceSiteObj.IPaddress.ToString() + ":554/video");

                        if (cameraTestWindow == null)
                        {
                            cameraTestWindow = new CameraTestWindow()
                            {
                                Topmost = true,
                            };

                            cameraTestWindow.rtspURL = myuri;
                            cameraTestWindow.ShowDialog();
                            cameraTestWindow = null;
                        }
                    }

                    //Copy the host name to the clipboard for easier SSH/Telnet/File Transfer by User
                    if (ViewModel.SelectedDeviceSiteObj.Hostname != null)
                    { Clipboard.SetText(ViewModel.SelectedDeviceSiteObj.Hostname); }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private void SelectedSiteObjectList_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Repeats the selection logic of SelectionChanged on right-button down, so the
                // context menu matches the item that is under the pointer when the menu opens.
                if (!IsMultiDeviceFirmwareUpdateActive && ((ListView)sender).SelectedItem != null)
                {
                    SiteObject item = (SiteObject)((ListView)sender).SelectedItem;

                    if (item.IsFolder)
                    {
                        SelectedSiteObjectList.ContextMenu = SelectedSiteObjectList.Resources["FolderContext"] as ContextMenu;
                        if (item.SiteObjects != null)
                        {
                            // we only redraw the list if there is some sort of selection change
                            SelectedSiteObjectList.ItemsSource = null;
                            ViewModel.SelectedSiteObjects = new ObservableCollection<SiteObject>(item.SiteObjects.Where(so => so.IsFolder == false));
                            SelectedSiteObjectList.ItemsSource = item.SiteObjects.Where(so => so.IsFolder == false);
                        }
                    }
                    else
                    {
                        SelectedSiteObjectList.ContextMenu = SelectedSiteObjectList.Resources["DeviceContext"] as ContextMenu;
                    }

                    ViewModel.SelectedDeviceSiteObj = item as SiteObject;
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private void CancelManageFolderDialogButton_Click(object sender, RoutedEventArgs e)
        {
            ManageFolderDialog.IsOpen = false;
        }

        private async void ApplyManageFolderDialogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty entry leaves the dialog open with nothing changed; the user must type a
                // name or cancel.
                if (ManageFolderDialogEntry.Text != "")
                {
                    // The dialog is shared by four actions, and the title text set when it was
                    // opened decides which one runs, so these strings must match the titles
                    // exactly.
                    if (ManageFolderDialogTitle.Text == "Create New Folder")
                    {
                        SiteObject newSiteObject = new SiteObject
                        {
                            SiteObjectID = await ViewModel.NewObjectID().ConfigureAwait(true),
                            Name = ManageFolderDialogEntry.Text,
                            IsFolder = true,
                            SiteObjects = new ObservableCollection<SiteObject>()
                        };
                        // The new folder is added under the currently selected object, whose ID
                        // must exist in the layout for AddSiteObject to place it.
                        await ViewModel.AddSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, newSiteObject);

                        // Clearing ItemsSource first forces the tree to rebuild from the updated
                        // layout; assigning the same collection again would not.
                        SiteLayoutTreeView.ItemsSource = null;
                        SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                        await RefreshSiteLayout();
                    }
                    if (ManageFolderDialogTitle.Text == "Rename Folder")
                    {
                        await ViewModel.RenameFolder(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, ManageFolderDialogEntry.Text);
                        await RefreshSiteLayout();
                    }

                    if (ManageFolderDialogTitle.Text == "Create New Site Layout")
                    {
                        await ViewModel.CreateMultiSiteLayout(ManageFolderDialogEntry.Text);
                        // The list is rebound to the layout collection after the view model call.
                        MultiSiteLayoutsList.ItemsSource = ViewModel.multiSiteLayouts;
                    }
                    if (ManageFolderDialogTitle.Text == "Rename Site Layout")
                    {
                        // The existing layout is identified by its name, taken from the selected
                        // list entry; with no entry selected the cast result is null and the
                        // exception is logged below.
                        await ViewModel.RenameMultiSiteLayout(((MultiSiteLayout)MultiSiteLayoutsList.SelectedItem).Name, ManageFolderDialogEntry.Text);
                        MultiSiteLayoutsList.ItemsSource = ViewModel.multiSiteLayouts;
                    }

                    // The dialog closes only after the chosen action completes; an exception skips
                    // this line and leaves it open.
                    ManageFolderDialog.IsOpen = false;
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private async void RemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only objects with a child collection, which means folders, go through these
                // checks; a device has a null collection and goes straight to the confirmation.
                if (ViewModel.SelectedDeviceSiteObj.SiteObjects != null)
                {
                    // The first entry of SiteLayout is treated as the top-level folder, so it is
                    // compared by ID and refused.
                    if (ViewModel.SelectedDeviceSiteObj.SiteObjectID == ViewModel.SiteLayout[0].SiteObjectID)
                    {
                        await DialogManager.ShowMessageAsync(this, "Remove Folder Limitation", "The top level folder cannot be removed.");
                        return;
                    }
                    else if (ViewModel.SelectedDeviceSiteObj.SiteObjects.Count > 0)
                    {
                        // Only empty folders can be removed, so no devices or subfolders are lost
                        // with their parent.
                        await DialogManager.ShowMessageAsync(this, "Remove Folder Limitation", "There are items in this folder that need to be moved or removed before continuing.");
                        return;
                    }
                }

                if (await DialogManager.ShowMessageAsync(this, "Remove Folder Confirmation", "Are you sure you want to remove the folder '" + ViewModel.SelectedDeviceSiteObj.Name + "'?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings { AffirmativeButtonText = "Yes", NegativeButtonText = "No" }) == MessageDialogResult.Affirmative)
                {
                    // The tree is unbound during the removal and rebound after, so it rebuilds
                    // from the changed layout.
                    SiteLayoutTreeView.ItemsSource = null;
                    await ViewModel.RemoveSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout);
                    SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                }
                // After a removal, focus returns to the first top-level item because the removed
                // item can no longer hold the selection.
                // The tree was just rebound, so its containers are generated first.
                SiteLayoutTreeView.UpdateLayout();
                // This focus step also runs when the user answers No, so focus moves to the first
                // top-level item either way.
                TreeViewItem item = SiteLayoutTreeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                item?.Focus();
                await RefreshSiteLayout();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private async void CutFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ViewModel.SelectedDeviceSiteObj != null)
                {
                    // The top-level folder cannot be cut because it has no parent to be moved out
                    // of.
                    if (ViewModel.SelectedDeviceSiteObj.SiteObjectID == ViewModel.SiteLayout[0].SiteObjectID)
                    {
                        await DialogManager.ShowMessageAsync(this, "Cut Folder Limitation", "The top level folder cannot be cut and pasted into another folder.");
                        return;
                    }

                    // This flag marks that a paste is pending; PasteSiteObject_Click sets it back
                    // to false.
                    ViewModel.IsCuttingAndPasting = true;

                    CutSiteObject = null;
                    CutSiteObject = new SiteObject();
                    // After these assignments CutSiteObject is the selected object itself, not a
                    // copy, so the new ID below is written onto the object that still sits in the
                    // layout.
                    CutSiteObject = ViewModel.SelectedDeviceSiteObj;
                    CutSiteObject.SiteObjectID = await ViewModel.NewObjectID();
                    // A single cut drops any earlier multi-device cut, so paste moves only this
                    // object.
                    CutSiteObjects = null;

                    // The search results collection is emptied or created first, so results from
                    // an earlier search are not read as matches for this one.
                    if (ViewModel.SiteObjectsFound != null) { ViewModel.SiteObjectsFound.Clear(); } else { ViewModel.SiteObjectsFound = new ObservableCollection<SiteObject>(); }
                    // The search uses the ID just assigned; because the object in the layout now
                    // carries it, the search finds that object.
                    await ViewModel.FindSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, "", "", "", false);
                    if (ViewModel.SiteObjectsFound != null && ViewModel.SiteObjectsFound.Count() > 0)
                    {
                        // IsCopying marks the object as pending a move until paste sets it back to
                        // false.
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

        private async void PasteSiteObject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A folder cannot go into itself or into one of its own subfolders.
                if (CutSiteObject != null && IsSiteObjectWithin(CutSiteObject, ViewModel.SelectedDeviceSiteObj.SiteObjectID))
                {
                    await DialogManager.ShowMessageAsync(this, "Paste Folder Limitation", "A folder cannot be pasted into itself or into one of its subfolders.");
                    return;
                }

                // The tree stays unbound while objects are removed and re-added, and is rebound
                // only after sorting and width updates.
                SiteLayoutTreeView.ItemsSource = null;

                // A new cut drops the other kind, so either the multi-item cut or the single cut
                // is moved under the selected folder.
                if (CutSiteObjects != null)
                {
                    foreach (SiteObject objCut in CutSiteObjects)
                    {
                        objCut.IsCopying = false;
                        // Each object is removed from its old place before being added under the
                        // target, so it ends up in the layout once.
                        await ViewModel.RemoveSiteObject(objCut.SiteObjectID, ViewModel.SiteLayout);
                        await ViewModel.AddSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, objCut);
                    }
                }
                
                // A cut object that was removed from the layout since is not put back.
                if (CutSiteObject != null && ViewModel.SiteLayout.Any(so => IsSiteObjectWithin(so, CutSiteObject.SiteObjectID)))
                {
                    CutSiteObject.IsCopying = false;
                    await ViewModel.RemoveSiteObject(CutSiteObject.SiteObjectID, ViewModel.SiteLayout);
                    await ViewModel.AddSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, CutSiteObject);
                }

                // Sorting starts at the top-level folder so the whole tree is reordered after the
                // move.
                await ViewModel.SortSiteObjects(ViewModel.SiteLayout[0], ViewModel.IsTransparentFoldersEnabled);

                if (ViewModel.IsTransparentFoldersEnabled)
                {
                    // The six column width maxima are reset to zero before OverrideColumnWidths,
                    // which can then measure them again from FilteredDeviceList.
                    ViewModel.CDV_maxcolwidth1 = 0;
                    ViewModel.CDV_maxcolwidth2 = 0;
                    ViewModel.CDV_maxcolwidth3 = 0;
                    ViewModel.CDV_maxcolwidth4 = 0;
                    ViewModel.CDV_maxcolwidth5 = 0;
                    ViewModel.CDV_maxcolwidth6 = 0;
                    await ViewModel.OverrideColumnWidths(FilteredDeviceList);
                }

                SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                // Both cut holders are cleared and the flag reset, so a second paste without a new
                // cut moves nothing.
                CutSiteObject = null;
                if (CutSiteObjects != null) { CutSiteObjects.Clear(); }
                CutSiteObjects = null;
                ViewModel.IsCuttingAndPasting = false;

                await RefreshSiteLayout();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }

            GC.Collect();
        }

        /// <summary>
        /// Records the press point that PreviewMouseMove measures a drag from.
        /// </summary>
        private void SelectedSiteObjectList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Positions are taken relative to the window (null element), so this point and the one
            // read during mouse move use the same origin.
            dragStartPoint = e.GetPosition(null);
        }

        private void SelectedSiteObjectList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                Point mousePos = e.GetPosition(null);
                // The drag distance is start minus current, and only its absolute size per axis is
                // used below.
                Vector diff = dragStartPoint - mousePos;

                // Both axes must move past the system minimum, so a purely horizontal move of 20
                // pixels with no vertical change does not start a drag.
                if (e.LeftButton == MouseButtonState.Pressed &&
                    Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Get the dragged ListViewItem
                    ListView listView = sender as ListView;
                    // The pointer may be over a child element of the row, so the visual tree is
                    // walked up to the row container.
                    ListViewItem listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

                    if (listViewItem != null)
                    {
                        // Find the data behind the ListViewItem
                        SiteObject siteObj = (SiteObject)listView.ItemContainerGenerator.ItemFromContainer(listViewItem);

                        // Initialize the drag & drop operation
                        DataObject dragData = new DataObject(typeof(SiteObject), siteObj);
                        // The data is stored under the SiteObject type, the same key the tree's
                        // Drop handler reads it with; this call blocks until the drop ends or is
                        // cancelled.
                        DragDrop.DoDragDrop(listViewItem, dragData, DragDropEffects.All);
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                // The starting element is tested first, so it is returned when it is already of
                // type T.
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);

            // No element of type T lies on the path to the root.
            return null;
        }

        /// <summary>
        /// True when the object with this ID is siteObject itself or lies anywhere below it.
        /// </summary>
        private static bool IsSiteObjectWithin(SiteObject siteObject, int objectID)
        {
            // Depth-first recursion over child collections; null children lists end a branch. For
            // example, with root 1 holding A 2 holding B 3, IsSiteObjectWithin(A, 3) is true and
            // IsSiteObjectWithin(B, 2) is false.
            return siteObject.SiteObjectID == objectID || (siteObject.SiteObjects != null && siteObject.SiteObjects.Any(child => IsSiteObjectWithin(child, objectID)));
        }

        private async void SiteLayoutTreeView_Drop(object sender, DragEventArgs e)
        {
            if (e.Source != null)
            {
                // The data is read by the same SiteObject type key used when the drag started;
                // other dragged data gives null and nothing is moved.
                SiteObject droppedData = e.Data.GetData(typeof(SiteObject)) as SiteObject;
                TreeView target = sender as TreeView;

                // The cursor set in DragEnter is reset on every drop, whether or not a move
                // follows.
                this.Cursor = Cursors.Arrow;

                // The target folder is the tree's selected item, which PreviewDragOver keeps in
                // step with the node under the pointer by focusing it.
                if ((target.SelectedItem as SiteObject)?.IsFolder == true && droppedData != null)
                {
                    int ParentFolderID = ((SiteObject)(target.SelectedItem)).SiteObjectID;

                    CutSiteObject = null;
                    CutSiteObject = new SiteObject();
                    CutSiteObject = droppedData;

                    // The dropped object is removed from its current folder before being added
                    // under the target, so it appears once.
                    await ViewModel.RemoveSiteObject(droppedData.SiteObjectID, ViewModel.SiteLayout);
                    await ViewModel.AddSiteObject(ParentFolderID, ViewModel.SiteLayout, CutSiteObject);
                    await ViewModel.SortSiteObjects(ViewModel.SiteLayout[0], ViewModel.IsTransparentFoldersEnabled);

                    if (ViewModel.IsTransparentFoldersEnabled)
                    {
                        // The six column width maxima are reset to zero before
                        // OverrideColumnWidths, as in the paste handler.
                        ViewModel.CDV_maxcolwidth1 = 0;
                        ViewModel.CDV_maxcolwidth2 = 0;
                        ViewModel.CDV_maxcolwidth3 = 0;
                        ViewModel.CDV_maxcolwidth4 = 0;
                        ViewModel.CDV_maxcolwidth5 = 0;
                        ViewModel.CDV_maxcolwidth6 = 0;
                        await ViewModel.OverrideColumnWidths(FilteredDeviceList);
                    }

                    // Clearing ItemsSource first forces the tree to rebuild from the updated
                    // layout.
                    SiteLayoutTreeView.ItemsSource = null;
                    SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                }
            }
        }

        private void SiteLayoutTreeView_DragEnter(object sender, DragEventArgs e)
        {
            // A drop is refused when the event comes from the tree itself rather than an element
            // inside it, or when the element under the pointer is not bound to a folder.
            if (sender == e.Source || ((e.Source as FrameworkElement)?.DataContext as SiteObject)?.IsFolder != true)
            {
                e.Effects = DragDropEffects.None;
                this.Cursor = Cursors.No;
            }
            else
            {
                e.Effects = DragDropEffects.All;
                this.Cursor = Cursors.Hand;
            }
        }

        private void SiteLayoutTreeView_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Focusing the node under the pointer makes it the selected item, which the Drop
            // handler reads as the target folder.
            TreeViewItem treeViewItem = TVVisualUpwardSearch(e.OriginalSource as DependencyObject);

            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                e.Handled = true;
            }
        }

        private async void RemoveDevice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With more than one row selected, every selected device is removed after a single
                // confirmation; with one or none, only SelectedDeviceSiteObj is used.
                if (this.SelectedSiteObjectList.SelectedItems.Count > 1)
                {
                    // Any multi-device cut is discarded and replaced by an empty collection
                    // whatever the user answers below.
                    CutSiteObjects = null;
                    CutSiteObjects = new ObservableCollection<SiteObject>();
                    if (await DialogManager.ShowMessageAsync(this, "Remove Devices Confirmation", "Are you sure you want to remove the " + this.SelectedSiteObjectList.SelectedItems.Count.ToString() + " selected devices?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings { AffirmativeButtonText = "Yes", NegativeButtonText = "No" }) == MessageDialogResult.Affirmative)
                    {
                        SiteLayoutTreeView.ItemsSource = null;
                        foreach (SiteObject selected in this.SelectedSiteObjectList.SelectedItems)
                        {
                            // Devices are removed one by one by ID from anywhere in the layout.
                            await ViewModel.RemoveSiteObject(selected.SiteObjectID, ViewModel.SiteLayout);
                        }
                        SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                    }
                }
                else
                {
                    if (await DialogManager.ShowMessageAsync(this, "Remove Device Confirmation", "Are you sure you want to remove the device '" + ViewModel.SelectedDeviceSiteObj.Name + "'?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings { AffirmativeButtonText = "Yes", NegativeButtonText = "No" }) == MessageDialogResult.Affirmative)
                    {
                        SiteLayoutTreeView.ItemsSource = null;
                        await ViewModel.RemoveSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout);
                        SiteLayoutTreeView.ItemsSource = ViewModel.SiteLayout;
                    }
                }
                // The tree was just rebound, so its containers are generated first.
                SiteLayoutTreeView.UpdateLayout();
                TreeViewItem item = SiteLayoutTreeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                item?.Focus();
                await RefreshSiteLayout();
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private async void CutDevice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.SelectedSiteObjectList.SelectedItems.Count > 1)
                {
                    // A multi-device cut is refused while transparent folders are on, and nothing
                    // is cut.
                    if (ViewModel.IsTransparentFoldersEnabled)
                    {
                        await DialogManager.ShowMessageAsync(this, "Cut Device Limitation", "Only a single device can be cut and pasted when Transparent Folders are enabled.\nEither disable Transparent Folders and reselect the desired devices or cut and paste one at a time.");
                    }
                    else
                    {
                        ViewModel.IsCuttingAndPasting = true;

                        CutSiteObjects = null;
                        CutSiteObjects = new ObservableCollection<SiteObject>();
                        CutSiteObject = null;
                        // Each selected device gets a fresh ID, is added to the cut list, and is
                        // then found in the layout by that ID, as in the single-object cut.
                        foreach (SiteObject selected in this.SelectedSiteObjectList.SelectedItems)
                        {
                            SiteObject obj = (SiteObject)selected;
                            obj.SiteObjectID = await ViewModel.NewObjectID();
                            CutSiteObjects.Add(obj);

                            if (ViewModel.SiteObjectsFound != null) { ViewModel.SiteObjectsFound.Clear(); } else { ViewModel.SiteObjectsFound = new ObservableCollection<SiteObject>(); }
                            await ViewModel.FindSiteObject(obj.SiteObjectID, ViewModel.SiteLayout, "", "", "", false);
                            if (ViewModel.SiteObjectsFound != null && ViewModel.SiteObjectsFound.Count() > 0)
                            {
                                obj.IsCopying = true;
                                // Status is set to 0 together with IsCopying before the found
                                // object is updated in the layout.
                                obj.Status = 0;
                                await ViewModel.UpdateDiscoveredSiteObject(ViewModel.SiteObjectsFound[0].SiteObjectID, ViewModel.SiteLayout, null, obj);
                            }
                        }
                    }
                }
                else if (ViewModel.SelectedDeviceSiteObj != null)
                {
                    ViewModel.IsCuttingAndPasting = true;

                    // After these assignments CutSiteObject is the selected object itself, not a
                    // copy, as in CutFolder_Click.
                    CutSiteObject = null;
                    CutSiteObject = new SiteObject();
                    CutSiteObject = ViewModel.SelectedDeviceSiteObj;
                    CutSiteObject.SiteObjectID = await ViewModel.NewObjectID();
                    // A single cut drops any earlier multi-device cut, so paste moves only this
                    // object.
                    CutSiteObjects = null;

                    if (ViewModel.SiteObjectsFound != null) { ViewModel.SiteObjectsFound.Clear(); } else { ViewModel.SiteObjectsFound = new ObservableCollection<SiteObject>(); }
                    await ViewModel.FindSiteObject(ViewModel.SelectedDeviceSiteObj.SiteObjectID, ViewModel.SiteLayout, "", "", "", false);
                    if (ViewModel.SiteObjectsFound != null && ViewModel.SiteObjectsFound.Count() > 0)
                    {
                        ViewModel.SelectedDeviceSiteObj.IsCopying = true;
                        ViewModel.SelectedDeviceSiteObj.Status = 0;
                        await ViewModel.UpdateDiscoveredSiteObject(ViewModel.SiteObjectsFound[0].SiteObjectID, ViewModel.SiteLayout, null, ViewModel.SelectedDeviceSiteObj);
                    }
                }
            }
            catch (Exception ex)
            {
                ViewModel.ErrorFile.CaughtErrorMsg(ex);
            }
        }

        private async void BtnGridView_Click(object sender, RoutedEventArgs e)
        {
            // The list's Uid is set to "0" when grid view is chosen.
            SelectedSiteObjectList.Uid = "0";
            // The chosen view's button is dimmed to 0.25 opacity and the other two restored to
            // full opacity.
            btnGridView.Background.Opacity = 0.25;
            btnListView.Background.Opacity = 1;
            btnDetailView.Background.Opacity = 1;

            // The width of the first row is read only if its container exists; with an empty list
            // no refresh is queued here.
            ListViewItem item = SelectedSiteObjectList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
            if (item != null)
            {
                CurrentDeviceListItemWidth = item.ActualWidth;
                // The refresh is queued on the dispatcher with the measured width as its argument,
                // and the await waits for the queued call to finish.
                await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new RefreshDeviceListDelegate(RefreshDeviceList), CurrentDeviceListItemWidth);
            }
            await UpdateWindowElements();

            // When the first option of the column setting is selected, the grid column count is
            // set to 24.
            if (AppSettingsDeviceGridColumns.SelectedIndex == 0)
            {                
                DiscoveryGridColumns = 24;
            }

            // The refresh timer is enabled after each switch to grid view.
            RefreshDeviceListTimer.IsEnabled = true;
        }
    }
}
