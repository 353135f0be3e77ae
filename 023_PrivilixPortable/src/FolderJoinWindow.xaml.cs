/*
 * Joins two folders into a named group, picked from or added to the shared FolderJoinManager list.
 * Add and delete change that list in place. Done writes the chosen name as the FOLDERJOIN
 * attribute of both folders, saves them and saves the manager. Cancel and Escape call
 * FolderJoinManager.Rollback instead.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Privilix.Portable.DataModel;
using JalvaRel.CommonControlos;
using Privilix.Portable.Properties;

namespace Privilix.Portable
{
	/// <summary>
	/// Interaction logic for FolderJoinWindow.xaml
	/// </summary>
	public partial class FolderJoinWindow : Window
	{
		readonly DeviceFolder _folder0;
		readonly DeviceFolder _folder1;
		private Boolean _isAdding;

		public FolderJoinWindow(DeviceFolder folder0, DeviceFolder folder1)
		{
			_folder0 = folder0;
			_folder1 = folder1;
			InitializeComponent();
			joinCombo.ItemsSource = FolderJoinManager.Items.Items;
		}

		private void done_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var join = joinCombo.SelectedItem as FolderJoin;
				// With nothing selected, Done does nothing and the window stays open.
				if (join == null) return;

				_folder0.AddAttribute("FOLDERJOIN", join.Name);
				_folder1.AddAttribute("FOLDERJOIN", join.Name);
				_folder0.SaveAttributes();
				_folder1.SaveAttributes();
				// The manager is saved after both folders, so any groups added or deleted in this
				// window are kept only on this path.
				FolderJoinManager.Save();

				DialogResult = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				FolderJoinManager.Rollback();
				Close();
			}
		}

		private void cancel_Click(object sender, RoutedEventArgs e)
		{
			FolderJoinManager.Rollback();
			DialogResult = false;
		}

		private void delete_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The group to delete comes from the Tag of the clicked element. A sender with no
				// FolderJoin tag is ignored.
				var fj = (sender as FrameworkElement).Tag as FolderJoin;
				if (fj == null) return;

				FolderJoinManager.Items.Items.Remove(fj);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void add_Click(object sender, RoutedEventArgs e)
		{
			// Ignores a second add while the rename dialog from the first one is still open. The
			// finally block clears the flag even if an exception is thrown.
			if (_isAdding) return;
			try
			{
				_isAdding = true;
				var fj = new FolderJoin { Name = Privilix.Portable.Properties.Resources.NewGroup };
				// The new group is added and selected only when the rename dialog returns true.
				if (RenameWindow.Show(this, fj, "Name").GetValueOrDefault())
				{
					FolderJoinManager.Items.Items.Add(fj);
					joinCombo.SelectedItem = fj;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				_isAdding = false;
			}
		}
	}
}
