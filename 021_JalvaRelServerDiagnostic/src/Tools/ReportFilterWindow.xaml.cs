/*
 * Shows a report's geographic objects as a checkable tree and writes the user's choice back into
 * the report's object filter. The constructor mirrors the data source's root objects into
 * FilterObject nodes through the recursive BuildTree. Each node takes its check mark from the
 * existing filter and its level from the expert states of the report's devices. The state buttons
 * re-check the tree by level. Done, reached by the done button or Return, rewrites the filter
 * entries and closes with a true result, while Escape and cancel close with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalvaRel.CommonObjects;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public partial class ReportFilterWindow : Window
    {
        /// <summary>
        /// The report being edited; Done changes its ObjectFilter entries in place rather than
        /// handing back a new list.
        /// </summary>
        private readonly ReportDescriprion _description;
        /// <summary>
        /// Top-level nodes bound to the tree control; every later walk starts here and reaches
        /// nested nodes through GetAll.
        /// </summary>
        private readonly List<FilterObject> _objects;
        
        public ReportFilterWindow(ReportDescriprion description)
        {
            _description = description;
            InitializeComponent();
            
            // An empty filter means every node starts checked instead of none.
            var isNew = description.ObjectFilter.Count == 0;
            
            _objects = new List<FilterObject>();
            // Expert states are read once for the report's device keys and shared by the whole
            // recursive build.
            var states = DataSourceAdapter.Current.GetExpertStates(_description.DeviceKeys.ToArray());

            BuildTree(_objects, DataSourceAdapter.Current.GetRootObjects(), isNew, description, states);
            
            tree.ItemsSource = _objects;
        }

        /// <summary>
        /// Recurses depth first over the geo hierarchy, appending one node per kept object to the
        /// given collection and then filling that node's Children from the object's children.
        /// </summary>
        private static void BuildTree(ICollection<FilterObject> objects, IEnumerable<GeoObject> sourceObjects, bool allChecked, ReportDescriprion description, IEnumerable<CommonInterfaces.IExpertState> states)
        {
            foreach (var g in sourceObjects)
            {
                // Objects without any non-blank internal object carrying devices are dropped with
                // their whole subtree, since the recursion never reaches their children.
                if (!g.GetInternalObjectWithDevices().Where(o => !o.IsBlank).Any())
                    continue;
                // A blank object with devices of its own is also skipped together with its
                // subtree.
                if (g.Devices.Any() && g.IsBlank)
                    continue;
                var o = new FilterObject()
                {
                    Id = g.Id,
                    Name = g.Name
                };

                // IsChecked is assigned while Children is still empty, so its cascade reaches
                // nothing here and each child later gets its own value from the filter.
                if (allChecked)
                    o.IsChecked = true;
                else
                {
                    // A node is checked when an enabled filter entry exists for its Id.
                    o.IsChecked =
                        description.ObjectFilter.Any(f => f.IdParent == g.Id && f.IsEnabled);
                }


                // The node's State is the highest state among expert states for this object's Id;
                // with no states or no match it stays 0.
                if (states != null)
                {
                    var gs = states.Where(i => i.ObjectId == g.Id);
                    if (gs.Any())
                        o.State = gs.Max(i => i.State);
                }

                objects.Add(o);
                BuildTree(o.Children, g.Children, allChecked, description, states);
            }
        }

        private void done_Click(object sender, RoutedEventArgs e)
        {
            Done();
        }

        private void Done()
        {
            // Flattens the tree parents first and keeps every checked node, parents and children
            // alike.
            var checkedObjects = _objects.SelectMany(o => o.GetAll()).Where(i => i.IsChecked).ToArray();
            
            // Every existing entry is disabled first, so entries for nodes now unchecked stay in
            // the list but disabled.
            foreach (var reportFilter in _description.ObjectFilter)
            {
                reportFilter.IsEnabled = false;
            }

            foreach (var item in checkedObjects)
            {
                // An entry with the same IdParent is reused and enabled; only nodes without one
                // get a new entry titled with the node's name.
                var of = _description.ObjectFilter.FirstOrDefault(f => f.IdParent == item.Id);
                if (of == null)
                {
                    of = new ReportFilter
                    {
                        IdParent = item.Id,
                        Title = item.Name
                    };
                    _description.ObjectFilter.Add(of);
                }
                of.IsEnabled = item.IsChecked;
            }

            // Setting DialogResult closes the window and returns true to the ShowDialog caller.
            DialogResult = true; 
        }


        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Escape acts like cancel and Return like the done button.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                return;
            }

            if (e.Key == Key.Return)
            {
                Done();
                return;
            }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            // Checks the nodes whose own State is 0, the level shown green when no descendant is
            // higher.
            SelectState(0);
        }

        /// <summary>
        /// Checks exactly the nodes whose own State equals the argument. GetAll yields a parent
        /// before its children, so a parent's cascade is overwritten as each child is visited: with
        /// a parent at 0 and a child at 2, SelectState(2) unchecks the parent, which unchecks the
        /// child, and then the child is checked again.
        /// </summary>
        private void SelectState(int state)
        {
            try
            {
                foreach (var item in _objects.SelectMany(i => i.GetAll()))
                {
                    if (item.State == state)
                    {
                        item.IsChecked = true;
                    }
                    else
                    {
                        item.IsChecked = false;
                    }
                }
            }
            catch (System.Exception exception)
            {
                // A failure is shown in a message box titled like the owning window instead of
                // leaving the click handler.
                MessageBox.Show(exception.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void warning_Click(object sender, RoutedEventArgs e)
        {
            SelectState(1);
        }

        private void alarm_Click(object sender, RoutedEventArgs e)
        {
            SelectState(2);
        }

        /// <summary>
        /// Same walk as SelectState, but checks nodes whose own state is 1 or 2.
        /// </summary>
        private void alarmAndWarning_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var item in _objects.SelectMany(i => i.GetAll()))
                {
                    if (item.State == 1 || item.State == 2)
                    {
                        item.IsChecked = true;
                    }
                    else
                    {
                        item.IsChecked = false;
                    }
                }
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(exception.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }

    /// <summary>
    /// One tree node: its own level, a check mark that spreads downward, and its child nodes.
    /// </summary>
    class FilterObject : INotifyPropertyChanged
    {
        private readonly ObservableCollection<FilterObject> _children = new ObservableCollection<FilterObject>();
        /// <summary>
        /// New nodes start checked; BuildTree overwrites this for each node it creates.
        /// </summary>
        private bool _isChecked = true;

        public long Id { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public ObservableCollection<FilterObject> Children
        {
            get { return _children; }
        }

        /// <summary>
        /// The node's own level only; Color uses the maximum over the subtree.
        /// </summary>
        private int _state = 0;

        public int State
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Recursively returns the highest State in this subtree, so a parent at 0 with a leaf at 2
        /// yields 2.
        /// </summary>
        private int GetInternalState()
        {
            var maxState = _state;
            foreach (var child in _children)
            {
                maxState = Math.Max(child.GetInternalState(), maxState);
            }
            return maxState;
        }

        /// <summary>
        /// Computed on each read from the subtree maximum: 1 gives gold, 2 red, and any other
        /// value, including 0, green.
        /// </summary>
        public Brush Color
        {
            get
            {
                switch (GetInternalState())
                {
                    case 1: return Brushes.Gold;
                    case 2: return Brushes.Red;
                    default: return Brushes.Green;
                    
                }
            }
        }

        /// <summary>
        /// Raises the change notification for this node, then assigns the same value to each child,
        /// which repeats through the whole subtree.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
                foreach (var item in _children)
                {
                    item.IsChecked = value;
                }
            }
        }

        /// <summary>
        /// Lazily yields this node and then all descendants depth first, parents before children.
        /// </summary>
        public IEnumerable<FilterObject> GetAll()
        {
            yield return this;

            foreach (var item in _children.SelectMany(c => c.GetAll()))
            {
                yield return item;
            }
        }

        /// <summary>
        /// Changes only this node's mark and notification, leaving children as they are.
        /// </summary>
        public void SetIsChecked(bool value)
        {
            _isChecked = value;
            OnPropertyChanged("IsChecked");
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
