/*
 * Lets the user reorder the leaf points of a route and writes the new order to the device over
 * Modbus. The constructor flattens the route into distinct leaf points sorted by Order. When the
 * window loads, a background task reads the route back from the device and copies each matching
 * point's ordinal and parameters onto the local points. Sync then runs on the UI thread, renumbers
 * the points if their orders clash, and binds a sorted view to the grid. Done starts a second
 * background task that stores each point's Order in its ordinal parameter, saves it, and closes
 * the window.
 */
using JalvaRel.Server.Routes;
using JalvaRel.CommonObjects;
using Privilix.Portable.DataModel;
using Modbus.Device;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Privilix.Portable.Properties;

namespace Privilix.Portable
{
    /// <summary>
    /// Interaction logic for RoutePointOrderWindow.xaml
    /// </summary>
    public partial class RoutePointOrderWindow : Window
    {
        #region Fields

        private readonly DeviceFolder           _folder;
        private readonly Route                  _route;
        private readonly List<RoutePoint>       _points = new List<RoutePoint>();

        #endregion

        public RoutePointOrderWindow(DeviceFolder folder, Route route)
        {
            _route  = route;
            _folder = folder;

            InitializeComponent();

            // Only points with no Subs are kept, and Distinct drops a point reached through more
            // than one parent, so each leaf appears once in the grid and is saved once.
            _points .AddRange(
                _route  .Points
                        .SelectMany(p => p.GetAllInternalPoints())
                        .Where(p => p.Subs.Count == 0)
                        .Distinct()
                        .OrderBy(p => p.Order)
                     );
        }

        #region Event Handlers

        private void done_Click(object sender, RoutedEventArgs e)
        {
            downloadControl .IsBusy = true;
            downloadControl .Append(Properties.Resources.Loading, 0, true);

            // Saving runs off the UI thread; SaveAsync closes the window or clears the busy state
            // through the Dispatcher when it finishes.
            Task.Factory.StartNew(SaveAsync);
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            downloadControl .IsBusy = true;
            downloadControl .Append(Properties.Resources.Loading, 0, true);

            Task.Factory.StartNew(LoadOrderAsync);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        #endregion

        #region Implementation

        private void SaveAsync()
        {
            try
            {
                if (_points.Count > 0)
                {
                    using (var m = _folder.ValdConnection.CreateModbusMaster())
                    {
                        // A version of 0 saves each point's parameters one by one; any other
                        // version deletes the route on the device and saves it again with the
                        // updated ordinals.
                        if (RouteFactory.GetVersion(m, _folder.ValdConnection.ModbusAddress) == 0)
                        {
                            foreach (var v in _points)
                            {
                                var p = v.Parameters.Items.FirstOrDefault(i => i.Key == (int)RouteParamKeys.Ordinal);
                                // A point without an ordinal parameter is skipped and nothing is
                                // written for it.
                                if (p == null)
                                    continue;

                                p.Value = v.Order.ToString();

                                RouteFactory.SavePointParameters(m, _folder.ValdConnection.ModbusAddress, v);
                            }
                        }
                        else
                        {
                            foreach (var v in _points)
                            {
                                var p = v.Parameters.Items.FirstOrDefault(i => i.Key == (int)RouteParamKeys.Ordinal);
                                if (p == null)
                                    continue;

                                // This loop only sets parameter values in memory; the device is
                                // touched by the Delete and Save calls that follow.
                                p.Value = v.Order.ToString();
                            }

                            RouteFactory.Delete(m, _folder.ValdConnection.ModbusAddress, _route);
                            RouteFactory.Save(m, _folder.ValdConnection.ModbusAddress, _route);
                        }
                    }
                }

                // Also reached when there are no points, so an empty route just closes the window.
                Dispatcher.BeginInvoke(new Action(Close));
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the busy overlay cleared, so the user can
                // save again or cancel.
                Dispatcher.BeginInvoke(new Action(() => downloadControl .IsBusy = false));
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadOrderAsync()
        {
            try
            {
                if (_points.Count > 0)
                {
                    using (var m = _folder.ValdConnection.CreateModbusMaster())
                    {
                        // The route is read back by the name of the first point's Owner, and the
                        // other points are matched to it by path below.
                        var r = RouteFactory.LoadRoute(m, _folder.ValdConnection.ModbusAddress, 0, false, _points[0].Owner.Name);
                        if (r != null)
                        {
                            // Points are paired by Path, compared case-insensitively and ignoring
                            // surrounding whitespace; a local point with no match keeps its own
                            // Order and Parameters.
                            var q = from a in r.GetAllInternalPoints()
                                    join b in _points on a.Path.ToLowerInvariant().Trim() equals b.Path.ToLowerInvariant().Trim()  
                                    select new 
                                           { 
                                             Current    = b,  
                                             Loaded     = a,  
                                           };

                            foreach (var v in q)
                            {
                                var t = v.Loaded.Parameters[(int)RouteParamKeys.Ordinal];
                                // An empty ordinal leaves the Order taken from the route
                                // unchanged; a non-numeric value throws, and the window closes
                                // after the error message.
                                if (!string.IsNullOrEmpty(t))
                                    v.Current.Order = Convert.ToInt32(t);

                                // The local point takes the device's parameter list, so a later
                                // save writes back the loaded values with only the ordinal
                                // changed.
                                v.Current.Parameters = v.Loaded.Parameters;
                            }
                        }
                    }
                }

                // Sync and clearing the busy flag are queued on the UI thread in this order, so
                // the grid is bound before the overlay disappears.
                Dispatcher  .BeginInvoke(new Action(Sync));
                Dispatcher  .BeginInvoke(new Action(() => downloadControl.IsBusy = false));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                // A load failure shows the message and then closes the window.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        private void Sync()
        {
            try
            {
                var cv = new ListCollectionView(_points);

                // If every point has the same Order or any Order is shared, orders are rebuilt
                // from Index as 0, 1, 2 and so on. For example, Orders 3, 3, 5 with Indexes 2, 0,
                // 1 become 2, 0, 1. A single point always gets Order 0.
                if (_points.Count > 0)
                    if (_points.All(p => p.Order == _points[0].Order) || _points.GroupBy(p => p.Order).Any(g => g.Count() > 1))
                    {
                        var i = 0;
                        foreach (var v in _points.OrderBy(p => p.Index))
                            v.Order = i++;
                    }

                // Sorting the view by Order shows the points in route order without rearranging
                // _points itself.
                cv  .SortDescriptions
                    .Add(new SortDescription("Order", ListSortDirection.Ascending));

                grid    .ItemsSource = cv;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
