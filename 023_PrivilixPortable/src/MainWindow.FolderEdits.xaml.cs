/*
 * Handles the trend panel's visibility and size, periodic release of cached measure header data,
 * edits to the device and folder tree, and ZIP export and import of measurement folders. Export
 * and import begin in click handlers that set simpleIndicator busy and start a thread-pool task.
 * The task's finally block clears the indicator on the UI thread through the Dispatcher.
 * CreateArchiveAsync writes an "archivecontentinfo.drac" details entry, and UnzipArchiveAsync
 * reads it back to choose the target folder. ShowTrend, trend_SizeChanged and CheckTrendHeight
 * share Settings.Default.SwitchHeight, the ratio of the switch row to the trend row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using JalvaRel.IO;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using Ionic.Zip;
using Microsoft.Win32;
using netExtensionLib.Collections;
using netExtensionLib.Xml;
using Timer = System.Timers.Timer;

namespace Privilix.Portable
{
	/// <summary>
	///     Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Shows or hides the trend row according to Settings.Default.TrendVisible. When it is
		/// visible, the trend is reloaded through trend.Bind only for a new folder, a changed
		/// measure type or forceRebind. Otherwise only the selected measure and its annotation are
		/// switched. The try block also covers the awaited Bind, so its exceptions end in the
		/// message box.
		/// </summary>
		public async void ShowTrend(DeviceFolder folder, MeasureInfo measure, bool forceRebind = false)
		{
			try
			{
				if (Settings.Default.TrendVisible)
				{
					if (trend.Visibility != Visibility.Visible)
					{
						CheckTrendHeight();

						// Both rows are star-sized, so the stored ratio restores the split:
						// SwitchHeight 3 gives the switch row three quarters of the shared height.
						trendRd.Height = new GridLength(1, GridUnitType.Star);
						swichRd.Height = new GridLength(Settings.Default.SwitchHeight, GridUnitType.Star);
						trend.Visibility = Visibility.Visible;
					}
					// A null folder never causes a rebind by itself, and measure types are
					// compared only when both measures are non-null.
					var rebind = folder != null && trend.Folder != folder;
					if (trend.SelectedMeasure != null && measure != null)
					{
						rebind = rebind || trend.SelectedMeasure.Type != measure.Type;
					}
					if (forceRebind)
					{
						rebind = true;
					}
					// With forceRebind but a null folder, control falls to the else branch and
					// only the selection changes.
					if (rebind && folder != null)
					{
						await trend.Bind(folder, measure);
					}
					else
					{
						if (trend.SelectedMeasure != measure)
						{
							trend.SelectedMeasure = measure;
							trend.SetAnnotation(measure);
						}
					}
				}
				else
				{
					// The ratio is saved before the row becomes Auto, so a later show can restore
					// it. The division can yield NaN or infinity, which CheckTrendHeight then
					// replaces.
					Settings.Default.SwitchHeight = swichRd.Height.Value / trendRd.Height.Value;
					CheckTrendHeight();
					trendRd.Height = GridLength.Auto;
					trend.Visibility = Visibility.Collapsed;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Stores the current row ratio only while the trend is meant to be visible, so resizing
		/// keeps the setting up to date.
		/// </summary>
		private void trend_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (Settings.Default.TrendVisible)
			{
				Settings.Default.SwitchHeight = swichRd.Height.Value / trendRd.Height.Value;
				CheckTrendHeight();
			}
		}

		/// <summary>
		/// GridLength rejects NaN and infinity, so these are replaced with 0 and 999 before
		/// SwitchHeight is used again as a star height.
		/// </summary>
		private void CheckTrendHeight()
		{
			if (double.IsNaN(Settings.Default.SwitchHeight))
			{
				Settings.Default.SwitchHeight = 0.0;
			}
			else if (double.IsInfinity(Settings.Default.SwitchHeight))
			{
				Settings.Default.SwitchHeight = 999.0;
			}
		}

		private static string MakeValidFileName(string name)
		{
			return DeviceFolder.MakeValidFileName(name);
		}

		/// <summary>
		/// Copies the file to the path derived from the target folder and the measure time before
		/// deleting the source. If the copy throws, for example because the target exists, the
		/// source file and both collections stay untouched.
		/// </summary>
		private static void MoveOne(DeviceFolder folderMoveTo, MeasureInfo measure)
		{
			var measureMoveTo = new MeasureInfo(folderMoveTo, measure.Time, measure.Attribute == MeasureAttribute.Runtime);
			File.Copy(measure.FileName, measureMoveTo.FileName);
			File.Delete(measure.FileName);
			folderMoveTo.Measures.Add(measureMoveTo);
			measure.Parent.Measures.Remove(measure);
			if (!measure.Parent.IsExpanded)
			{
				measure.Parent.IsExpanded = true;
			}
		}

		/// <summary>
		/// Runs on a System.Timers.Timer thread. It drops HeaderParameters for measures cached at
		/// least 5 minutes ago and clears the error label through Dispatcher.BeginInvoke. Any
		/// exception is swallowed so the timer keeps running.
		/// </summary>
		private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				var freeMemory = 0;
				var now = DateTime.Now;
				foreach (var measure in _devices.Items.SelectMany(d => d.GetMeasures()))
				{
					if (measure.HeaderParameters != null && (now - measure.Cached).TotalMinutes >= 5)
					{
						measure.HeaderParameters = null;
						freeMemory++;
					}
				}

				if (freeMemory > 0)
				{
					// Collecting twice with a finalizer wait in between also reclaims objects that
					// were released only by finalizers in the first pass.
					GC.Collect();
					GC.WaitForPendingFinalizers();
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}

				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					errorLabel.Content = null;
					errorLabel.Visibility = Visibility.Collapsed;
				}));
			}
			catch { }
		}

		private async void add_measure_Click(object sender, RoutedEventArgs e)
		{
			await ShowMeasureAsync((sender as FrameworkElement).Tag as MeasureInfo, true, true, false);
		}

		private void appSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The expand state is saved under the old working directory before the tree is
				// rebuilt for the new settings.
				var window = new AppSettingsWindow(_devices) { Owner = this };
				if (window.ShowDialog().GetValueOrDefault())
				{
					TreeExpandFactory.Save(_devices, window.OldWorkingDirectory);
					CloseContent();
					ResetDeviceTree();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Asks for a time range. "All" clears the folder and every descendant, and otherwise each
		/// folder is cleared for From..To, awaited one at a time.
		/// </summary>
		private async void clearFolder_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var folder = (sender as FrameworkElement).Tag;
				var treeFolder = folder as DeviceFolder;
				if (treeFolder != null)
				{
					var window = new TimeRangeWindow { Owner = this };
					if (window.ShowDialog().GetValueOrDefault())
					{
						if (window.All)
						{
							treeFolder.Clear();
							foreach (var child in treeFolder.GetAllFolders())
							{
								child.Clear();
							}
						}
						else
						{
							await treeFolder.Clear(window.From, window.To);
							foreach (var child in treeFolder.GetAllFolders())
							{
								await child.Clear(window.From, window.To);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void createArchive_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var folder = (sender as FrameworkElement).Tag as DeviceFolder;
				string name;
				if (folder == null)
				{
					// With no folder, the archive is named from the current date-time, passed
					// through the file-name sanitizer.
					name = MakeValidFileName(DateTime.Now.ToString());
				}
				else
				{
					name = MakeValidFileName(folder.Name);
				}

				var saveFileDialog = new SaveFileDialog
				{
					DefaultExt = ".zip",
					FileName = name,
					Filter = "ZIP (.zip)|*.zip"
				};
				var date = new TimeRangeWindow { Owner = this };
				if (date.ShowDialog().GetValueOrDefault())
				{
					DateTime? from = null, to = null;
					// When Range is false, from and to stay null and CreateArchiveAsync applies no
					// date filter.
					if (date.Range)
					{
						from = date.From;
						to = date.To;
					}
					if (saveFileDialog.ShowDialog().GetValueOrDefault())
					{
						simpleIndicator.IsBusy = true;
						var param = new Tuple<string, DeviceFolder, DateTime?, DateTime?>(saveFileDialog.FileName, folder, from, to);
						// The tuple carries (target zip path, folder or null, from, to).
						// CreateArchiveAsync returns at once if state is not this exact type.
						Task.Factory.StartNew(CreateArchiveAsync, param);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Builds a relative path from Uris. The trailing separator makes the Uri treat folder as a
		/// directory: for folder C:\d\dev and file C:\d\dev\a\x.bin the result is a\x.bin, but
		/// without the separator it would be dev\a\x.bin. Unescaping turns sequences such as %20
		/// back into characters.
		/// </summary>
		private string GetRelativePath(string filespec, string folder)
		{
			var pathUri = new Uri(filespec);
			if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				folder += Path.DirectorySeparatorChar;
			}
			var folderUri = new Uri(folder);
			return Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString().Replace('/', Path.DirectorySeparatorChar));
		}

		[SuppressMessage("ReSharper", "EmptyGeneralCatchClause")]
		private void CreateArchiveAsync(object state)
		{
			try
			{
				var param = state as Tuple<string, DeviceFolder, DateTime?, DateTime?>;
				if (param == null)
				{
					return;
				}
				// With no folder, the whole working directory is archived and IsRootFolder is
				// true.
				var root = new DirectoryInfo(Settings.Default.WorkingDirectory);
				var zip = new ZipFile(ARCHIVE_ENCODING) { UseZip64WhenSaving = Zip64Option.Always };
				var details = new ArchiveDetails();
				var dir = root.FullName;
				if (param.Item2 != null)
				{
					dir = param.Item2.GetFullPath();
					details.IsRootFolder = false;
					details.DeviceType = param.Item2.ParentDevice.DeviceType;
					// Path is the folder relative to its device's ActualDirectory, and import uses
					// it to rebuild the same location.
					details.Path = GetRelativePath(dir, param.Item2.ParentDevice.ActualDirectory);
				}
				else
				{
					details.IsRootFolder = true;
				}
				var f = param.Item3;
				var t = param.Item4;

				// Entry names cut off dir plus one separator: with dir C:\w\ the length is that of
				// C:\w, so C:\w\x\1.dat becomes x\1.dat.
				var dirLen = dir.TrimEnd('\\').Length;
				foreach (var filePath in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
				{
					// Any existing details file is skipped, so the archive holds only the one
					// written at the end.
					if (Path.GetFileName(filePath).ToLowerInvariant() == "archivecontentinfo.drac".ToLowerInvariant())
					{
						continue;
					}
					// A file is filtered only when its name parses as a date and both bounds are
					// set. Both bounds are inclusive, and unparsable names are always included.
					var date = ParseFileName(filePath);
					if (date.HasValue && f.HasValue && t.HasValue)
					{
						if (date.Value < f.Value)
						{
							continue;
						}
						if (date > t.Value)
						{
							continue;
						}
					}
					var localFilePath = filePath.Substring(dirLen + 1);
					// Each file is read fully into memory and added as its own entry, and Zip64 is
					// forced for every save.
					zip.AddEntry(localFilePath, File.ReadAllBytes(filePath));
				}

				zip.AddEntry("archivecontentinfo.drac", details.ToByteArray(ARCHIVE_ENCODING));

				zip.Save(param.Item1);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				// Runs whether the save succeeded or failed, returning to the UI thread to clear
				// the busy indicator.
				this.Dispatcher.Invoke(new Action(() => { simpleIndicator.IsBusy = false; }));
			}
		}

		/// <summary>
		/// Image, PDF, text and XML files get no date. Any other file name without its extension is
		/// read as a DateTime tick count. Non-numeric names or out-of-range ticks throw and yield
		/// null.
		/// </summary>
		private DateTime? ParseFileName(string path)
		{
			try
			{
				var extension = Path.GetExtension(path).ToLowerInvariant();
				switch (extension)
				{
					case ".jpeg":
					case ".jpg":
					case ".bmp":
					case ".png":
					case ".pdf":
					case ".txt":
					case ".xml":
						return null;
				}
				return new DateTime(Convert.ToInt64(Path.GetFileNameWithoutExtension(path)));
			}
			catch
			{
				return default(DateTime?);
			}
		}

		private void importArchive_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var openFileDialog = new OpenFileDialog
				{
					DefaultExt = ".zip",
					Filter = "ZIP (.zip)|*.zip"
				};
				if (openFileDialog.ShowDialog().GetValueOrDefault())
				{
					simpleIndicator.IsBusy = true;
					Task.Factory.StartNew(UnzipArchiveAsync, openFileDialog.FileName);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		[SuppressMessage("ReSharper", "EmptyGeneralCatchClause")]
		private void UnzipArchiveAsync(object state)
		{
			// The tree is rebuilt after import by default, including after errors or a missing
			// device. Only declining to import an archive without details skips the rebuild.
			var resetTree = true;
			try
			{
				var archiveFileName = state.ToString();
				var readOption = new ReadOptions
				{
					Encoding = ARCHIVE_ENCODING
				};
				using (var zip = ZipFile.Read(archiveFileName, readOption))
				{
					var workingDirectory = new DirectoryInfo(Settings.Default.WorkingDirectory).FullName;
					var detailsFileName = "archivecontentinfo.drac".ToLowerInvariant();
					// The details entry is found by case-insensitive name. A missing or unreadable
					// entry gives null, which triggers the Yes/No question on the UI thread.
					var details = TryExtractDetails(zip.FirstOrDefault(i => i.FileName.ToLowerInvariant() == detailsFileName));
					if (details == null
						&& !this.Dispatcher.Invoke(() => MessageBox.Show(Properties.Resources.NoInfoInArchive, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
					{
						resetTree = false;
						return;
					}

					// An archive of a subfolder is extracted under the device of the same type. If
					// no such device exists, nothing is extracted.
					if (details != null && !details.IsRootFolder)
					{
						var device = _devices.Items.FirstOrDefault(d => d.DeviceType == details.DeviceType);
						if (device == null)
						{
							return;
						}
						var folder = device.ActualDirectory;
						// The stored path is rebuilt one part at a time, creating missing
						// directories. Import stops as soon as a part such as ".." leads outside
						// the device directory.
						foreach (var part in details.Path.Trim().Split(new [] {'\\'}))
						{
							folder = Path.Combine(folder, part);
							if (!IsInsideFolder(folder, device.ActualDirectory))
							{
								return;
							}
							if (!Directory.Exists(folder))
							{
								Directory.CreateDirectory(folder);
							}
						}

						workingDirectory = folder;
					}

					// Entries are snapshotted. Each one must resolve inside workingDirectory,
					// existing files are overwritten, and a failing entry is skipped so the rest
					// still extract.
					foreach (var entry in zip.Entries.ToArray())
					{
						try
						{
							if (entry.FileName.ToLowerInvariant() == detailsFileName)
							{
								continue;
							}
							if (!IsInsideFolder(Path.Combine(workingDirectory, entry.FileName), workingDirectory))
							{
								continue;
							}
							entry.Extract(workingDirectory, ExtractExistingFileAction.OverwriteSilently);
						}
						catch { }
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is passed as an argument and shown on the UI thread.
				this.Dispatcher.Invoke(new Action<Exception>(e => { MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }), ex);
			}
			finally
			{
				this.Dispatcher.Invoke(new Action(() =>
				{
					simpleIndicator.IsBusy = false;
					if (resetTree)
					{
						ResetDeviceTree();
					}
				}));
			}
		}

		/// <summary>
		/// Normalizes both paths and appends a separator, so C:\data2 does not count as inside
		/// C:\data. The folder itself counts as inside, and the comparison ignores case.
		/// </summary>
		private static bool IsInsideFolder(string path, string folder)
		{
			var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			var fullFolder = Path.GetFullPath(folder).TrimEnd(separators) + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
			return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads the entry into memory and parses it as XML in the archive encoding. A null entry
		/// or any extraction or parse failure returns null.
		/// </summary>
		private ArchiveDetails TryExtractDetails(ZipEntry entry)
		{
			try
			{
				if (entry == null)
				{
					return null;
				}
				using (var memoryStream = new MemoryStream())
				{
					entry.Extract(memoryStream);
					return ArchiveDetails.FromXml(ARCHIVE_ENCODING.GetString(memoryStream.ToArray()));
				}
			}
			catch
			{
				return null;
			}
		}

		private async void delete_measure_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var measure = (sender as FrameworkElement).Tag as MeasureInfo;
				await DeleteMeasure(measure);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// After confirmation the folder is deleted. If the file last shown by switchControl is
		/// gone as a result, the content view is closed.
		/// </summary>
		private void DeleteFolder(DeviceFolder folder)
		{
			if (folder != null && MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				folder.Delete();
				if (!File.Exists(switchControl.LastFileName))
				{
					CloseContent();
				}
			}
		}

		private void deleteFolder_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				DeleteFolder((sender as FrameworkElement).Tag as DeviceFolder);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// With no measure and no tree selection, the first measure flagged IsSelected across all
		/// devices is used. When switchControl holds several items including this measure, all of
		/// them are deleted after one confirmation. Cache entries are dropped first, and files are
		/// deleted on the thread pool. Collection removal and the trend unbind happen after the
		/// await, back on the calling context.
		/// </summary>
		private async Task DeleteMeasure(MeasureInfo measure)
		{
			if (measure == null && deviceTree.SelectedItem == null)
			{
				measure = (from d in _devices.Items from f in d.GetAllFolders() from m in f.Measures where m.IsSelected select m).FirstOrDefault();
			}

			if (measure != null && switchControl.AddedItems.Count > 1 && switchControl.AddedItems.Contains(measure))
			{
				if (MessageBox.Show(Properties.Resources.DeleteDataRange, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					// Snapshot of the items, since the collections are changed below.
					var dataToremove = switchControl.AddedItems.ToArray();
					FileCacheManager.Factory.Delete(dataToremove);

					await Task.Run(() =>
					{
						foreach (var data in dataToremove)
						{
							File.Delete(data.FileName);
						}
					});

					foreach (var data in dataToremove)
					{
						data.Parent.Measures.Remove(data);
					}

					await trend.Bind(null, null);
					CloseContentAndGC();
				}
			}
			else if (measure != null && MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				FileCacheManager.Factory.Delete(measure);

				await Task.Run(() =>
				{
					File.Delete(measure.FileName);
				});

				measure.Parent.Measures.Remove(measure);
				await trend.Bind(null, null);
			}
		}

		private void AddFolderCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			try
			{
				// A command without a parameter acts on the current tree selection.
				if (e.Parameter == null)
				{
					AddFolderTOObject(deviceTree.SelectedItem);
				}
				else
				{
					AddFolderTOObject(e.Parameter);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Adds a folder under a device or a folder, and silently ignores any other object.
		/// </summary>
		private void AddFolderTOObject(object obj)
		{
			var device = obj as PortableDevice;
			if (device == null)
			{
				var folder = obj as DeviceFolder;
				if (folder != null)
				{
					AddFolderToFolder(folder);
				}
			}
			else
			{
				AddFolderToDevice(device);
			}
		}

		private void AddFolderToDevice(PortableDevice device)
		{
			try
			{
				if (device != null)
				{
					var folder = new DeviceFolder(device, null);
					var folderName = Properties.Resources.NewFolderName;
					var i = 1;
					// Picks the first free name: if the base name and "base 1" both exist, the
					// loop ends with "base 2".
					while (device.Children.Count(c => c.Name == folderName) > 0)
					{
						folderName = String.Format("{0} {1}", Properties.Resources.NewFolderName, i);
						i++;
					}
					folder.Name = folderName;
					// The folder is added, sorted and selected before its directory is created on
					// disk.
					device.Children.Add(folder);
					device.Children.SortCollection();
					SelectItem(folder);
					folder.CreateSelf();
					SetupFolder(folder, true);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void AddFolderToFolder(DeviceFolder folder)
		{
			try
			{
				if (folder != null)
				{
					var aFolder = new DeviceFolder(folder.ParentDevice, folder);
					var folderName = Properties.Resources.NewFolderName;
					var i = 1;
					while (folder.Children.Count(c => c.Name == folderName) > 0)
					{
						folderName = String.Format("{0} {1}", Properties.Resources.NewFolderName, i);
						i++;
					}
					aFolder.Name = folderName;
					// Here the directory is created before the folder joins the tree.
					aFolder.CreateSelf();
					folder.Children.Add(aFolder);
					folder.AllChildren.Reset();
					SelectItem(aFolder);
					SetupFolder(aFolder, true);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void folderSettings_Click(object sender, RoutedEventArgs e)
		{
			SetupFolder((sender as FrameworkElement).Tag as DeviceFolder, false);
		}

		/// <summary>
		/// Shows the attribute dialog whatever its result. For a new folder the parent is expanded,
		/// and in-place name editing starts at ApplicationIdle priority, after pending layout and
		/// rendering, but only if the parent is still expanded.
		/// </summary>
		private void SetupFolder(DeviceFolder folder, bool newFolder)
		{
			try
			{
				if (folder != null)
				{
					var window = new FolderAttributeWindow(folder, newFolder) { Owner = this };
					window.ShowDialog();
					if (newFolder)
					{
						if (folder.ParentFolder != null)
						{
							folder.ParentFolder.IsExpanded = true;
						}
						else
						{
							folder.ParentDevice.IsExpanded = true;
						}
						this.Dispatcher.BeginInvoke(new Action<DeviceFolder>(f =>
						{
							if (f.ParentFolder != null && f.ParentFolder.IsExpanded)
							{
								StartEditingFolder(f);
							}
							else if (f.ParentDevice != null && f.ParentDevice.IsExpanded)
							{
								StartEditingFolder(f);
							}
						}), DispatcherPriority.ApplicationIdle, folder);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}

		}

		/// <summary>
		/// Sets a property named IsSelected to true by reflection on any item that has one. Items
		/// without it, or a failing setter, are ignored.
		/// </summary>
		private void SelectItem(object item)
		{
			try
			{
				if (item != null)
				{
					var p = item.GetType().GetProperty("IsSelected");
					if (p != null)
					{
						p.SetValue(item, true, null);
					}
				}
			}
			catch { }
		}

		private void deviceConnectionSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var device = (sender as FrameworkElement).Tag as IDeviceConnection;
				if (device != null)
				{
					// The date settings are serialized before the dialog so a change can be
					// detected by comparing strings afterwards.
					var dateString = string.Empty;
					if (device.SelectedConnection != null)
					{
						dateString = device.SelectedConnection.Date.StringSerializeAs<DateSettings>();
					}
					var window = new ConnectionWindow(device) { Owner = this };
					if (window.ShowDialog().GetValueOrDefault())
					{
						// If the date settings changed, or a previous connection was removed,
						// every measure time is recomputed and the open content is closed.
						if (device.SelectedConnection != null && device.SelectedConnection.Date.StringSerializeAs<DateSettings>() != dateString)
						{
							foreach (var measure in device.GetMeasures())
							{
								measure.UpdateTime();
							}
							CloseContent();
						}
						else if (!string.IsNullOrEmpty(dateString) && device.SelectedConnection == null)
						{
							foreach (var measure in device.GetMeasures())
							{
								measure.UpdateTime();
							}
							CloseContent();
						}
						// Connection settings are saved only when the dialog is accepted, while
						// the connection name is reset either way.
						device.SaveConnectionSettings();
					}
					device.ResetConnectionName();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void deviceDeviceSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var device = (sender as FrameworkElement).Tag as IDeviceConnection;
				if (device != null)
				{
					// Opens the device configuration dialog, passing null as the second argument.
					var window = new ConfigWindow(device, null) { Owner = this };
					window.ShowDialog();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
