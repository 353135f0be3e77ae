/*
 * Event handlers of the main window for editing device routes and route-point parameters,
 * reordering folders, managing folder attachments, opening device consoles and rewriting stored
 * measurements. Route work follows the same path each time: start from a DeviceFolder taken from
 * the clicked element's Tag, find the enclosing folder with a "ROUTE" attribute, build a Route
 * from it, then write changes to folder attributes and to the device through a Modbus master
 * created from the folder's connection. Route sync and measurement compression run on a Task and
 * share the simpleIndicator busy flag, which the handler sets before starting the task and the
 * worker clears through the Dispatcher in its finally block. Most handlers catch every exception
 * and show its message in an error box titled with the window Title.
 */
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Location;
using JalvaRel.Reporting;
using JalvaRel.Server;
using JalvaRel.Server.Routes;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using Privilix.Portable.Reporting;
using Microsoft.Win32;
using netExtensionLib.Collections;
using netExtensionLib.Localization;
using netExtensionLib.Xml;
using Odyssey;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Management;
using System.Printing;
using System.Runtime.Remoting.Messaging;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Parms = Privilix.Portable.Properties.Resources;
using JalvaRel.Configuration;

namespace Privilix.Portable
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps the join action to a ShowMeasureAsync call. Join sets the fourth flag and Change
        /// sets the third, while the remaining arguments stay the same. Any other action does
        /// nothing. Because the method is async void, this try block is the only place its
        /// exceptions are caught.
        /// </summary>
        private async void switchControl_Join(Object sender, JoinEventArgs e)
        {
            try
            {
                switch (e.Action)
                {
                    case JoinEventArgs.JoinAction.Join:
                        await ShowMeasureAsync(e.Joined, false, false, true, null, false);
                        break;
                    case JoinEventArgs.JoinAction.Change:
                        await ShowMeasureAsync(e.Joined, false, true, false, null, false);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the update window modally, owned by this window.
        /// </summary>
        private void updateLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                new UpdateWindow { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Has no try block of its own; a null folder is handled inside SetFolderId.
        /// </summary>
        private void folderId_Click(object sender, RoutedEventArgs e)
        {
            DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
            SetFolderId(folder);
        }

        /// <summary>
        /// Opens a rename dialog over the folder's "FolderId" member, labelled with the FolderId
        /// resource string.
        /// </summary>
        private void SetFolderId(DeviceFolder folder)
        {
            try
            {
                if (folder == null)
                    return;
                JalvaRel.CommonControlos.RenameWindow.Show(this, folder, "FolderId", Parms.FolderId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Edits the parameters of one route point. It walks up from the clicked folder to the
        /// "ROUTE" folder, rebuilds the Route, and finds the internal point whose Tag is this exact
        /// folder instance. Any missing link returns silently. The dialog comes from the device
        /// type's plugin, which must implement IRouteSettings. After the dialog is confirmed, the
        /// parameters are saved into the folder attribute first. That saved attribute stays in
        /// place even if the user then cancels the write to the device.
        /// </summary>
        private void routePointParameters_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (folder == null)
                    return;
                DeviceFolder routeFolder = folder.GetAttributeUpFolder("ROUTE");
                if (routeFolder == null)
                    return;
                Route route = routeFolder.ToRoute();
                if (route == null)
                    return;
                var point = route.GetAllInternalPoints().FirstOrDefault(p => p.Tag as DeviceFolder == folder);
                if (point == null)
                    return;
                // A point with no parameters gets the Default3I list, so the dialog always opens
                // with something to edit.
                if (point.Parameters.Items.Count == 0)
                    point.Parameters = RoutePointParamList.Default3I();
                IRouteSettings plugin = DeviceBrowserManager.GetPlugin(folder.ParentDevice.DeviceType) as IRouteSettings;
                if (plugin == null)
                    return;
                // The format puts the Parameters resource text first, followed by the folder name
                // in quotes, because {1} comes before {0}.
                if (plugin.ShowRoutePointSessings(this, point, String.Format("{1} \"{0}\"", folder.Name, Parms.Parameters)) == true)
                {
                    folder.AddAttribute("ROUTE POINT PARAMS", point.Parameters.StringSerializeAs<RoutePointParamList>());
                    folder.SaveAttributes();
                    // A point that has sub-points acts as a group. Its edited parameters are
                    // pushed to every leaf beneath it instead of being written for the group point
                    // itself.
                    if (point.Subs.Count > 0)
                    {
                        if (MessageBox.Show(Parms.SaveToDevice, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                            return;
                        using (var master = folder.ValdConnection.CreateModbusMaster())
                        {
                            // Leaves are points with no Subs. Distinct drops a point reached
                            // through more than one sub-tree, so no point is written twice.
                            foreach (var internalPoint in point.Subs.SelectMany(p => p.GetAllInternalPoints()).Where(p => p.Subs.Count == 0).Distinct())
                            {
                                // Each leaf gets a fresh list of cloned items, so leaves do not
                                // share parameter objects with the group point or with each other.
                                internalPoint.Parameters = new RoutePointParamList();
                                foreach (var par in point.Parameters.Items)
                                {
                                    internalPoint.Parameters.Add(par.Clone());
                                }
                                RouteFactory.SavePointParameters(master, folder.ValdConnection.ModbusAddress, internalPoint);
                                DeviceFolder internalFolder = internalPoint.Tag as DeviceFolder;
                                // Only leaf folders that already carry a "ROUTE POINT PARAMS"
                                // attribute are updated. Leaves without one keep no local copy.
                                if (internalFolder != null && !String.IsNullOrEmpty(internalFolder.GetAttribute("ROUTE POINT PARAMS")))
                                {
                                    internalFolder.AddAttribute("ROUTE POINT PARAMS", internalPoint.Parameters.StringSerializeAs<RoutePointParamList>());
                                    internalFolder.SaveAttributes();
                                }
                            }
                        }
                        MessageBox.Show(Parms.Done, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // With no sub-points, only this point's parameters are written to the
                        // device, using one Modbus master for the single call.
                        if (MessageBox.Show(Parms.SaveToDevice, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                            return;
                        using (var master = folder.ValdConnection.CreateModbusMaster())
                        {
                            RouteFactory.SavePointParameters(master, folder.ValdConnection.ModbusAddress, point);
                        }
                        MessageBox.Show(Parms.Done, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same route lookup as the parameter editor, then opens the point-order dialog
        /// modally for the clicked folder and its route.
        /// </summary>
        private void routeOrder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (folder == null)
                    return;
                DeviceFolder routeFolder = folder.GetAttributeUpFolder("ROUTE");
                if (routeFolder == null)
                    return;
                Route route = routeFolder.ToRoute();
                if (route == null)
                    return;
                new RoutePointOrderWindow(folder, route) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the device's routes with the routes built from this folder's subtree. A folder
        /// with no children is ignored. The user must confirm removal of the device routes, and
        /// confirm again when no descendant folder has an "ID" attribute. GetRoutes runs here on
        /// the UI thread, so the worker receives a ready list together with the folder.
        /// </summary>
        private void syncRoutes_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (folder == null || folder.Children.Count == 0)
                    return;
                if (MessageBox.Show(Parms.RemoveAllDeviceRoutes, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                    return;
                if (!folder.HasAttributeDown("ID"))
                {
                    if (MessageBox.Show(Parms.ConvertFoldersToRoutes, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                        return;
                }
                simpleIndicator.IsBusy = true;
                // The busy indicator set just above is cleared by SyncRoutesAsync in its finally
                // block, even when that method fails.
                Task.Factory.StartNew(SyncRoutesAsync, new Tuple<DeviceFolder, List<Route>>(folder, folder.GetRoutes()));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on a pool thread and uses one Modbus master for the whole sync. It reads the
        /// device's route list and keeps a device route only when a folder route with the same name
        /// also passes SameRoute. A version 1 list keeps such a route only if its point parameters
        /// also match. Other versions keep the route and record the points whose parameters differ.
        /// Every device route not kept is deleted. Folder routes not kept are saved, and then the
        /// recorded points have their parameters rewritten.
        /// </summary>
        private void SyncRoutesAsync(object state)
        {
            try
            {
                var tuple = state as Tuple<DeviceFolder, List<Route>>;
                if (tuple == null)
                    return;
                using (var master = tuple.Item1.ValdConnection.CreateModbusMaster())
                {
                    var list = RouteFactory.GetRouteList(master, tuple.Item1.ValdConnection.ModbusAddress, true);
                    List<Route> existedRoutes = new List<Route>();
                    List<RoutePoint> anotherPoints = new List<RoutePoint>();
                    foreach (var item in list.Routes)
                    {
                        // Matching by name is only a first filter. SameRoute on the fully loaded
                        // route decides whether the route counts as existing.
                        if (tuple.Item2.Any(p => p.Name == item.Name))
                        {
                            Route currRoute;
                            // A version 1 list already holds complete routes. Otherwise the route
                            // is loaded again by name before it is compared.
                            if (list.Version == 1)
                                currRoute = item;
                            else
                                currRoute = RouteFactory.LoadRoute(master, tuple.Item1.ValdConnection.ModbusAddress, 0, false, item.Name);
                            if (currRoute != null)
                            {
                                Route route = tuple.Item2.FirstOrDefault(p => p.SameRoute(currRoute));
                                if (route != null)
                                {
                                    if (list.Version == 1)
                                    {
                                        bool sameParams = true;
                                        // Only points whose folder route has parameters are
                                        // compared, and only on Id, Type and Channel. The first
                                        // mismatch stops the loop and leaves the route to be
                                        // deleted and saved again.
                                        foreach (var rPoint in currRoute.GetInternalPoints())
                                        {
                                            var newRoutePoint = route.GetInternalPoints().FirstOrDefault(p => p.Path == rPoint.Path);
                                            if (newRoutePoint != null && newRoutePoint.Parameters.Items.Count > 0)
                                            {
                                                if (!newRoutePoint.Parameters.Same(rPoint.Parameters, PType.Id, PType.Type, PType.Channel))
                                                {
                                                    sameParams = false;
                                                    break;
                                                }
                                            }
                                        }
                                        if (sameParams)
                                        {
                                            existedRoutes.Add(route);
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // For non-version-1 lists the route is always kept.
                                        // Differing points are only queued, so their parameters
                                        // are rewritten without deleting the route.
                                        existedRoutes.Add(route);
                                        foreach (var rPoint in currRoute.GetInternalPoints())
                                        {
                                            var newRoutePoint = route.GetInternalPoints().FirstOrDefault(p => p.Path == rPoint.Path);
                                            if (newRoutePoint != null && newRoutePoint.Parameters.Items.Count > 0)
                                            {
                                                if (!newRoutePoint.Parameters.Same(rPoint.Parameters, PType.Id, PType.Type, PType.Channel))
                                                {
                                                    anotherPoints.Add(newRoutePoint);
                                                }
                                            }
                                        }
                                        continue;
                                    }
                                }
                            }
                        }
                        // Reached when no folder route has this name, loading returned null,
                        // SameRoute found no match, or version 1 parameters differed.
                        RouteFactory.Delete(master, tuple.Item1.ValdConnection.ModbusAddress, item);
                    }

                    // existedRoutes holds instances taken from tuple.Item2, so Except leaves only
                    // the folder routes that were not matched on the device.
                    foreach (var route in tuple.Item2.Except(existedRoutes))
                    {
                        RouteFactory.Save(master, tuple.Item1.ValdConnection.ModbusAddress, route);
                        // Point parameters are written as a separate step after Save only when the
                        // device list reports version 0.
                        if (list.Version == 0)
                        {
                            foreach (var point in route.GetInternalPoints().Where(p => p.Parameters.Items.Count > 0))
                                RouteFactory.SavePointParameters(master, tuple.Item1.ValdConnection.ModbusAddress, point);
                        }
                    }
                    // These are the differing points collected from kept routes in the
                    // non-version-1 branch.
                    foreach (var point in anotherPoints)
                    {                        
                        RouteFactory.SavePointParameters(master, tuple.Item1.ValdConnection.ModbusAddress, point);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error box is shown through the Dispatcher because it reads the window's
                // Title, a WPF property that must be accessed on the UI thread.
                this.Dispatcher.Invoke(delegate (Exception e)
                {
                    MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }, ex);
            }
            finally
            {
                // BeginInvoke queues the reset without blocking the worker. The indicator is
                // cleared whether the sync succeeded or failed.
                this.Dispatcher.BeginInvoke((Action)(() => simpleIndicator.IsBusy = false));
            }
        }

        /// <summary>
        /// Has no try block; SetSortOrder catches its own exceptions.
        /// </summary>
        private void fUp_Click(Object sender, RoutedEventArgs e)
        {
            DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
            if (folder == null)
                return;
            SetSortOrder(folder, true);
        }

        private void fDown_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (folder == null)
                    return;
                SetSortOrder(folder, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Swaps the folder's SortOrder with its nearest sibling in the requested direction.
        /// Siblings are the parent device's children for a top-level folder, or otherwise the
        /// parent folder's children. For example, with orders 0, 1 and 2, moving up the folder at 2
        /// picks the sibling at 1, and after the swap they hold 1 and 2. A folder already at either
        /// end has no neighbour, so nothing changes.
        /// </summary>
        private void SetSortOrder(DeviceFolder folder, Boolean up)
        {
            try
            {
                if (folder == null)
                    return;
                IEnumerable<DeviceFolder> allFolders;
                if (folder.ParentFolder == null)
                    allFolders = folder.ParentDevice.Children;
                else
                    allFolders = folder.ParentFolder.Children;
                DeviceFolder[] children = AllChildren.SortFolders(allFolders).ToArray();
                Int32 i = 0;
                // If any sibling lacks an order, all siblings are numbered 0 to n-1 in their
                // current sorted sequence, so every value can be compared.
                if (children.Any(p => !p.SortOrder.HasValue))
                {
                    foreach (DeviceFolder ch in children)
                    {
                        ch.SortOrder = i;
                        i++;
                    }
                }
                DeviceFolder topFolder;
                if (up)
                {
                    // For a move up, the neighbour is the highest order below the folder's order.
                    // For a move down, it is the lowest order above it.
                    topFolder = allFolders.Where(c => c.SortOrder.HasValue).OrderByDescending(o => o.SortOrder).FirstOrDefault(f => f.SortOrder < folder.SortOrder);
                    if (topFolder == null)
                        return;
                }
                else
                {
                    topFolder = allFolders.Where(c => c.SortOrder.HasValue).OrderBy(o => o.SortOrder).FirstOrDefault(f => f.SortOrder > folder.SortOrder);
                    if (topFolder == null)
                        return;
                }
                Int32? topOrder = topFolder.SortOrder;
                topFolder.SortOrder = folder.SortOrder;
                folder.SortOrder = topOrder;
                // The visible list is refreshed after the swap. A device's children are re-sorted,
                // while a parent folder's AllChildren view is reset.
                if (folder.ParentFolder == null)
                    folder.ParentDevice.Children.SortCollection();
                else
                    folder.ParentFolder.AllChildren.Reset();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets the folder's abort flag and clears its progress; nothing else is stopped here.
        /// </summary>
        private void folderAbort_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (folder == null)
                    return;
                folder.IsAborted = true;
                folder.Progress = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies a PDF or image file into the folder's directory, overwriting any file with the
        /// same name. The bare file name is stored in the "ATTACHMENT" attribute. The view is then
        /// refreshed with the newest regular-display measure from the folder and its subfolders,
        /// which may be null, and the folder is passed along.
        /// </summary>
        private async void addAttachment_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (folder == null)
                    return;
                OpenFileDialog ofd = new OpenFileDialog() { Filter = "Files|*.pdf;*.png;*.bmp;*.jpg;*.jpeg" };
                if (ofd.ShowDialog() == true)
                {
                    FileInfo fi = new FileInfo(ofd.FileName);
                    String dest = Path.Combine(folder.GetFullPath(), fi.Name);
                    File.Copy(ofd.FileName, dest, true);
                    folder.AddAttribute("ATTACHMENT", fi.Name);
                    folder.SaveAttributes();
                    MeasureInfo mi = folder.GetAllFolders().SelectMany(f => f.Measures).Where(m => m.RegularDisplay).OrderByDescending(m => m.Time).FirstOrDefault();
                    await ShowMeasureAsync(mi, false, true, false, folder, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void removeAttachment_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (folder == null)
                    return;
                // The attachment name is read before the attribute is removed, because the file on
                // disk is found by that name.
                String attachment = folder.GetAttribute("ATTACHMENT");
                folder.RemoveAttrebute("ATTACHMENT");
                folder.SaveAttributes();

                MeasureInfo mi = folder.GetAllFolders().SelectMany(f => f.Measures).Where(m => m.RegularDisplay).OrderByDescending(m => m.Time).FirstOrDefault();
                await ShowMeasureAsync(mi, false, true, false, folder, false);
                // The preview is cleared before the file is deleted, so the view no longer refers
                // to the file when it is removed.
                if (switchControl.FileToPreview != null)
                    switchControl.FileToPreview = null;
                RemoveAttachmentFile(folder, attachment);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An empty name means there is nothing to delete. Errors are swallowed, so a failed delete
        /// leaves the file on disk while the attribute stays removed.
        /// </summary>
        private static void RemoveAttachmentFile(DeviceFolder folder, String value)
        {
            try
            {
                if (String.IsNullOrEmpty(value))
                    return;
                String file = Path.Combine(folder.GetFullPath(), value);
                if (File.Exists(file))
                    File.Delete(file);
            }
            catch { }
        }

        /// <summary>
        /// Opens the console without blocking, owned by this window. console_Click passes a null
        /// connection, and consoleDirect_Click passes the connection taken from the clicked
        /// element's Tag.
        /// </summary>
        public void ShowConsole(JalvaRel.IO.IDeviceConnection connection)
        {
            try
            {
                new Console71Window(connection) { Owner = this }.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void console_Click(object sender, RoutedEventArgs e)
        {
            ShowConsole(null);
        }

        private void consoleDirect_Click(object sender, RoutedEventArgs e)
        {
            ShowConsole((sender as FrameworkElement).Tag as JalvaRel.IO.IDeviceConnection);
        }

        /// <summary>
        /// Asks a Yes/No question before rewriting every measurement under the folder on a
        /// background task.
        /// </summary>
        private void compressAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (folder == null)
                    return;
                if (MessageBox.Show(Parms.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;
              
                simpleIndicator.IsBusy = true;
                Task.Factory.StartNew(CompressFolder, folder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gathers all measures of the folder and its subfolders into an array, then processes them
        /// in parallel. Each measure is loaded, and its block of type 0 is decoded, given
        /// PhaseShift 30, marked archived, compressed again and written back. Measures without such
        /// a block are left untouched.
        /// </summary>
        private void CompressFolder(Object state)
        {
            try
            {
                Parallel.ForEach(
                    (state as DeviceFolder).GetAllFolders().SelectMany(f => f.Measures).ToArray(), 
                    (m) => {
                        // Failures are swallowed per measure, so one unreadable file does not stop
                        // the rest of the run.
                        try
                        {
                            DeviceMeasurement dm = DeviceMeasurement.Load(m);
                            DeviceMeasurement.Block block = dm.Blocks.FirstOrDefault(b => b.Type == 0);
                            if (block != null)
                            {
                                stParameters st = block.GetData().Deserialize<stParameters>();
                                st.PDParameters.PhaseShift = 30;
                                block.IsArchived = true;
                                block.Data = DeviceMeasurement.Block.Compress(st.Serialize<stParameters>());
                                // The file is named from the measure's time ticks with an "ms"
                                // extension. For example, ticks of 5000 give "5000.ms" in the
                                // measure's parent directory.
                                String fileToSave = Path.Combine(m.Parent.GetFullPath(), String.Format("{0}.{1}", m.Time.Ticks, "ms"));
                                dm.FileSerializeAs<DeviceMeasurement>(fileToSave);
                            }
                        }
                        catch { }                        
                    });
            }
            catch (Exception ex)
            {
                // This box runs on the worker thread and uses the Error resource string as its
                // caption rather than the window Title.
                MessageBox.Show(ex.Message, Parms.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.Dispatcher.BeginInvoke((Action)(() => simpleIndicator.IsBusy = false));
            }
        }

        /// <summary>
        /// Euclidean distance between two points. For example, (0,0) and (3,4) give the square root
        /// of 9 + 16, which is 5.
        /// </summary>
        private static Double GetDistanceTo(System.Windows.Point p1, System.Windows.Point p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }
    }
}
