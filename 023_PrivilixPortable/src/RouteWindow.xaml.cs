/*
 * Window that reads a device's route list over Modbus on a background task and shows it in a tree.
 * From there the user can edit point parameters through a device-type plugin, delete routes, or
 * load the routes into device folders. Each connection comes from the folder if one was given,
 * otherwise from the device. Loads and deletes take the same lock so they run one at a time, and
 * they hand every UI change back through the Dispatcher.
 */
using JalvaRel.Server.Diagnostic.Tools;
using JalvaRel.Server.Routes;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using Modbus.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Privilix.Portable
{
	public partial class RouteWindow : Window
	{
		private readonly PortableDevice _device;
		private readonly DeviceFolder _folder;
		public DeviceFolder LoadFilder { get; private set; }
		private RouteList _routes;
		private readonly object _lock = new object();

		/// <summary>
		/// The title gets the device name and then the folder name appended, and the route list
		/// starts loading at once.
		/// </summary>
		public RouteWindow(PortableDevice device, DeviceFolder folder)
		{
			_device = device;
			_folder = folder;
			InitializeComponent();
			if (_device != null)
			{
				Title = string.Format("{0} <{1}>", Title, _device.Name);
			}
			if (_folder != null)
			{
				Title = string.Format("{0} <{1}>", Title, _folder.Name);
			}
			Refresh();
		}

		/// <summary>
		/// The busy indicator is raised before the task starts. The optional delay reaches
		/// LoadAsync as its state argument.
		/// </summary>
		private void Refresh(TimeSpan? waitInterval = null)
		{
			indicator.IsBusy = true;
			Task.Factory.StartNew(LoadAsync, waitInterval);
		}

		/// <summary>
		/// The folder's connection takes precedence over the device's.
		/// </summary>
		private ModbusMaster GetMaster()
		{
			if (_folder != null)
			{
				return _folder.ValdConnection.CreateModbusMaster();
			}
			if (_device != null)
			{
				return _device.ValdConnection.CreateModbusMaster();
			}
			return null;
		}
		/// <summary>
		/// Falls back to Modbus address 1 when neither a folder nor a device is set.
		/// </summary>
		private byte Address()
		{
			if (_folder != null)
			{
				return _folder.ValdConnection.ModbusAddress;
			}
			if (_device != null)
			{
				return _device.ValdConnection.ModbusAddress;
			}
			return 1;
		}
		private void LoadAsync(object state)
		{
			// Shares _lock with DeleteRouteAsync. A refresh queued after a delete therefore waits
			// until the delete has finished.
			lock (_lock)
			{
				try
				{
					// A null TimeSpan? boxes to null and fails this test, so only a real delay
					// reaches the sleep.
					if (state is TimeSpan?)
					{
						if (((TimeSpan?)state).HasValue)
						{
							Thread.Sleep(((TimeSpan?)state).Value);
						}
					}
					using (var master = GetMaster())
					{
						_routes = RouteFactory.GetRouteList(master, Address(), false);
						Dispatcher.BeginInvoke(new Action(() =>
						{
							// Clearing ItemsSource before assigning it makes the tree rebind even
							// when the collection reference is unchanged.
							routeTree.ItemsSource = null;
							routeTree.ItemsSource = _routes.Routes;
						}));
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				finally
				{
					// The indicator is cleared on the UI thread whether the load succeeded or
					// threw.
					Dispatcher.BeginInvoke(new Action(() =>
					{
						indicator.IsBusy = false;
					}));
				}
			}
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}

		private void cancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public string NewName { get; set; }
		/// <summary>
		/// Collects the last space-separated token of each default-named entry, when that token is
		/// an integer, and returns the largest plus one. For example, tokens 2 and 5 give 6, and no
		/// matches or any exception give 1.
		/// </summary>
		public int GetIndex(IEnumerable<string> strings)
		{
			try
			{
				List<int> ind = new List<int>();
				int x;
				foreach (var item in strings)
				{
					if (item.Contains(Properties.Resources.Roure_Default) || item.Contains(Properties.Resources.Roure_DefaultPoint))
					{
						var strs = item.Split(new char[] { ' ' });
						if (strs.Length > 0)
						{
							if (int.TryParse(strs[strs.Length - 1], out x))
							{
								ind.Add(x);
							}
						}
					}
				}
				if (ind.Count > 0)
				{
					return ind.Max(i => i) + 1;
				}
				return 1;
			}
			catch
			{
				return 1;
			}
		}

		private void pointParams_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var r = (sender as FrameworkElement).Tag as RoutePoint;
				if (r == null)
				{
					return;
				}
				// Falls back to the folder's parent device. The plugin is looked up by device
				// type.
				var device = _device;
				if (device == null && _folder != null)
				{
					device = _folder.ParentDevice;
				}
				if (device == null)
				{
					return;
				}
				var plugin = DeviceBrowserManager.GetPlugin(device.DeviceType) as IRouteSettings;
				if (plugin == null)
				{
					return;
				}
				// The point parameters are written back to the device only when the plugin's
				// dialog returns true.
				if (plugin.ShowRoutePointSessings(this, r, string.Format("{1} \"{0}\"", r.Name, Properties.Resources.Parameters)) == true)
				{
					using (var master = GetMaster())
					{
						RouteFactory.SavePointParameters(master, Address(), r);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		private void load_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (_routes == null)
				{
					return;
				}
				List<Tuple<RoutePoint, DeviceFolder>> points = new List<Tuple<RoutePoint, DeviceFolder>>();
				foreach (var r in _routes.Routes)
				{
					// CheckRoute returns null for routes it will not map. Those routes are
					// skipped.
					var folder = DeviceFolder.CheckRoute(r, _device, _folder);
					if (folder != null)
					{
						// Each mapped folder stores the route index as its ROUTE attribute and
						// saves it before the point folders are added.
						folder.AddAttribute("ROUTE", r.Index.ToString());
						folder.SaveAttributes();
						foreach (var point in r.Points)
						{
							DeviceFolder.AddPointFolder(points, folder, point);
						}
					}
				}
				// Setting DialogResult closes the window and reports success to the caller.
				DialogResult = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		private void deleteRoute_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var r = (sender as FrameworkElement).Tag as Route;
				if (r == null)
				{
					return;
				}
				if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
				{
					return;
				}
				// The delete runs on a background task after the user confirms. Answering No
				// leaves everything unchanged.
				Task.Factory.StartNew(DeleteRouteAsync, r);
				indicator.IsBusy = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		private void DeleteRouteAsync(object state)
		{
			lock (_lock)
			{
				try
				{
					var r = state as Route;
					if (r == null)
					{
						return;
					}
					using (var master = GetMaster())
					{
						RouteFactory.Delete(master, Address(), r);
					}
					// Waits 250 ms after the delete before the finally block queues a reload of
					// the list.
					Thread.Sleep(250);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				finally
				{
					Dispatcher.BeginInvoke(new Action(() =>
					{
						// Refresh starts a new load that blocks on _lock until this method has
						// released it.
						Refresh();
					}));
				}
			}
		}
	}
}
