using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// Picks a time range: the last day, week, month or year up to now, or whole days picked by hand.
    /// Each pick sets Start and End and raises RefreshNeeded.
    /// </summary>
    public partial class TimeRangeSelector : UserControl
    {
        public TimeRangeSelector()
        {
            InitializeComponent();
            // The days picked by hand start as yesterday and today.
            to.SelectedDate = DateTime.Today;
            from.SelectedDate = DateTime.Today.AddDays(-1);
            RefreshCurrentSelection();
        }

        public event EventHandler RefreshNeeded;

        public TimeSelectionType TimeSelectionType { get; private set; } = TimeSelectionType.Custom;

        public DateTime Start { get; private set; }

        public DateTime End { get; private set; }

        /// <summary>
        /// Sets Start and End from the current choice: a "last" range ends now; the picked days run from
        /// the start of the first to the end of the last (either order).
        /// </summary>
        public void RefreshCurrentSelection()
        {
            var now = DateTime.Now;
            switch (TimeSelectionType)
            {
                case TimeSelectionType.LastDay:
                    Start = now.AddDays(-1);
                    break;
                case TimeSelectionType.LastWeek:
                    Start = now.AddDays(-7);
                    break;
                case TimeSelectionType.LastMonth:
                    Start = now.AddMonths(-1);
                    break;
                case TimeSelectionType.LastYear:
                    Start = now.AddYears(-1);
                    break;
                default:
                    var first = (from.SelectedDate ?? DateTime.Today).Date;
                    var last = (to.SelectedDate ?? first).Date;
                    Start = first < last ? first : last;
                    End = (first < last ? last : first).AddDays(1);
                    return;
            }
            End = now;
        }

        /// <summary>
        /// Clears the chosen "last" range; Start and End then stand for the picked days.
        /// </summary>
        public void UnsetAll()
        {
            foreach (var radio in panel.Children.OfType<RadioButton>())
            {
                radio.IsChecked = false;
            }
            TimeSelectionType = TimeSelectionType.Custom;
            RefreshCurrentSelection();
        }

        /// <summary>
        /// While the selector stands for the picked days, Start and End follow the pickers at once
        /// (RefreshNeeded waits for Apply).
        /// </summary>
        private void Date_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (TimeSelectionType == TimeSelectionType.Custom)
            {
                RefreshCurrentSelection();
            }
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            var type = (TimeSelectionType)((FrameworkElement)sender).Tag;
            if (type == TimeSelectionType.Custom)
            {
                UnsetAll();
            }
            else
            {
                TimeSelectionType = type;
                RefreshCurrentSelection();
            }
            RefreshNeeded?.Invoke(this, EventArgs.Empty);
        }
    }
}
