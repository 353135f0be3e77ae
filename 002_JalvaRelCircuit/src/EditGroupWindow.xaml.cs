/*
 * Backs a modal dialog for editing the designer's item groups and the file attached to each group.
 * The constructor works on clones of the caller's groups, and every button handler changes only
 * those clones, the `Tag` of each clone (which holds its `AttachedFile`) and a list of files
 * queued for removal. Only `ok_Click` copies the result back into the caller's collection,
 * rebuilds `_designer.Files` and removes the queued files from `AttachedFileService`. Cancelling
 * leaves the groups, the designer's files and the service unchanged.
 */
using Microsoft.Win32;
using netExtensionLib.Collections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// Interaction logic for EditGroupWindow.xaml
    /// </summary>
    public partial class EditGroupWindow : Window
    {
        /// <summary>
        /// The caller's live collection; it is read in the constructor and changed only in
        /// `ok_Click`.
        /// </summary>
        private readonly ObservableCollection<ItemGroup> _groups;
        private readonly CircuitDesigner _designer;
        /// <summary>
        /// Working copies shown in the list. Adding, deleting, reordering and attaching files act
        /// here, so Cancel can drop every edit.
        /// </summary>
        private readonly ObservableCollection<ItemGroup> _clones = new();
        /// <summary>
        /// Files replaced or removed in the dialog. They are removed from AttachedFileService only on OK.
        /// </summary>
        private readonly List<AttachedFile> _removedFiles = new();

        public EditGroupWindow(ObservableCollection<ItemGroup> groups, CircuitDesigner designer, ICItem? selectedItem = null)
        {
            _designer = designer;
            foreach (var group in groups)
            {
                _clones.Add(group.Clone());
            }

            // Pairs each clone with the designer file whose `BindingId` equals the clone's `Id`
            // and stores that file in the clone's `Tag`, where the file buttons and `ok_Click`
            // look for it.
            var files = _clones.Join(_designer.Files, a => a.Id, b => b.BindingId, (a, b) => new { a, b }).Where(a => a.b.BindingId != null).Select(a => new { a.a, a.b });
            foreach (var item in files)
            {
                item.a.Tag = item.b;
            }

            if (_clones.Count > 0)
            {
                // When every group has a negative `Order`, the groups get 0, 1, 2… in their
                // current sequence, so the up/down swaps and `Max + 1` in `addGroup_Click` have
                // distinct values to work with.
                if (_clones.All(c => c.Order < 0))
                {
                    for (var i = 0; i < _clones.Count; i++)
                    {
                        _clones[i].Order = i;
                    }
                }
            }

            InitializeComponent();
            _groups = groups;
            _clones.SortCollection();
            groupList.ItemsSource = _clones;
            if (selectedItem != null)
            {
                // Preselects the group that the given item belongs to; if no clone has that id,
                // nothing is selected.
                var gg = _clones.FirstOrDefault(c => c.Id == selectedItem.Settings.GroupId);
                if (gg != null)
                {
                    groupList.SelectedItem = gg;
                }
            }
        }

        public ItemGroup? SelectedGroup => groupList.SelectedItem as ItemGroup;

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Iterates a snapshot because groups are removed from `_groups` inside the loop. A
                // group is dropped when no clone has its id, that is, when it was deleted in the
                // dialog.
                foreach (var g in _groups.ToArray())
                {
                    if (!_clones.Any(c => c.Id == g.Id))
                    {
                        _ = _groups.Remove(g);
                    }
                }

                foreach (var g in _clones)
                {
                    var existing = _groups.FirstOrDefault(x => x.Id == g.Id);
                    if (existing == null)
                    {
                        _groups.Add(g);
                    }
                    else
                    {
                        // Existing groups keep their object identity, and only `Name`, `Desc` and
                        // `Order` are copied over; the clone's `Tag` is not copied, so file
                        // bindings are carried only through `_designer.Files`.
                        existing.Name = g.Name;
                        existing.Desc = g.Desc;
                        existing.Order = g.Order;
                    }
                }

                _groups.SortCollection();

                // The first file without a `BindingId` belongs to no group. It is the only one
                // kept when the list is cleared; every group file is added back from the clones
                // below.
                var genFile = _designer.Files.FirstOrDefault(f => f.BindingId == null);
                _designer.Files.Clear();
                if (genFile != null)
                {
                    _designer.Files.Add(genFile);
                }

                // A file that went with a deleted group or was removed in the dialog is not added
                // back, because only surviving clones with a `Tag` are walked.
                foreach (var cg in _clones.Where(c => c.Tag != null))
                {
                    if (cg.Tag is AttachedFile item)
                    {
                        item.BindingId = cg.Id;
                        _designer.Files.Add(item);
                    }
                }

                // Files replaced or removed in the dialog leave `AttachedFileService` only at this
                // point. If any earlier step throws, the error is shown, `DialogResult` stays
                // unset and the dialog remains open.
                foreach (var removed in _removedFiles)
                {
                    _ = AttachedFileService.Remove(removed.Id);
                }
                _removedFiles.Clear();

                DialogResult = true;
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void addGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var order = 0;
                if (_clones.Count > 0)
                {
                    // A new group goes after the current last one, for example orders 0, 1 and 4
                    // give 5; with an empty list it gets 0.
                    order = _clones.Max(c => c.Order) + 1;
                }

                var group = new ItemGroup() { Order = order };
                _clones.Add(group);
                groupList.SelectedItem = group;
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void deleteGroup_Click(object sender, RoutedEventArgs e) => DeleteGroup(groupList.SelectedItem as ItemGroup);

        private void DeleteGroup(ItemGroup? group)
        {
            try
            {
                if (group == null)
                {
                    return;
                }
                // Only the clone is removed; `ok_Click` drops the real group afterwards. The
                // selection then moves to the first row.
                _clones.Remove(group);
                groupList.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void remove_Click(object sender, RoutedEventArgs e)
        {
            var target = (sender as FrameworkElement)?.Tag as ItemGroup;
            DeleteGroup(target);
        }

        private void up_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var target = (sender as FrameworkElement)?.Tag as ItemGroup;
                if (target == null)
                {
                    return;
                }

                // Swaps `Order` with the clone that has the highest `Order` below the target. With
                // orders 0, 2 and 5 and a target of 5, the clone at 2 becomes 5 and the target
                // becomes 2. The first group has nothing below it and stays as it is; any
                // exception is ignored.
                var result = _clones.OrderByDescending(c => c.Order).FirstOrDefault(c => c.Order < target.Order);
                if (result == null)
                {
                    return;
                }

                var order = result.Order;
                result.Order = target.Order;
                target.Order = order;
                _clones.SortCollection();
            }
            catch
            {
            }
        }

        private void down_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var target = (sender as FrameworkElement)?.Tag as ItemGroup;
                if (target == null)
                {
                    return;
                }

                // The mirror of `up_Click`: it swaps with the lowest `Order` above the target, so
                // with 0, 2 and 5 and a target of 0 the target becomes 2. The last group is left
                // alone.
                var result = _clones.OrderBy(c => c.Order).FirstOrDefault(c => c.Order > target.Order);
                if (result == null)
                {
                    return;
                }
                var order = result.Order;
                result.Order = target.Order;
                target.Order = order;
                _clones.SortCollection();
            }
            catch
            {
            }
        }

        private void addFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var target = (sender as FrameworkElement)?.Tag as ItemGroup;
                if (target == null)
                {
                    return;
                }
                var dlg = new OpenFileDialog()
                {
                    Filter = "Files|*.pdf;*.png;*.bmp;*.jpg;*.jpeg"
                };
                // If the file dialog is cancelled, the group's current file stays attached and
                // nothing is queued.
                if (dlg.ShowDialog() == true)
                {
                    // The previous file is removed from AttachedFileService when OK is pressed,
                    // not right away.
                    if (target.Tag is AttachedFile file)
                    {
                        _removedFiles.Add(file);
                    }
                    // The new file is bound to the group right away, but it reaches
                    // `_designer.Files` only when `ok_Click` rebuilds that list.
                    var item = AttachedFile.FromFile(dlg.FileName);
                    item.BindingId = target.Id;
                    target.Tag = item;
                }
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void removeFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var target = (sender as FrameworkElement)?.Tag as ItemGroup;
                if (target == null)
                {
                    return;
                }

                if (MessageBox.Show(Properties.Resources.AreYouSure, this.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }

                // Queues the file for removal on OK and clears the `Tag`, so `ok_Click` does not
                // add the file back to the designer.
                if (target.Tag is AttachedFile file)
                {
                    _removedFiles.Add(file);
                }

                target.Tag = null;
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
