/*
 * Collects the user's choices for saving a plot: which named lines to include, whether to write a
 * CSV file or a bitmap, the bitmap size in pixels and a flag about markers. The constructor wraps
 * each line name in a checked PlotSaveLine and binds that list to lineList, so checkbox edits land
 * in the objects that SaveLines returns. IsCsv and IsBmp read and write one shared flag and raise
 * change notifications for both names, which keeps format selectors bound to either property in
 * step. The Save and Close buttons only set DialogResult, and the caller reads the properties once
 * ShowDialog returns.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Wpf;
using Privilix.Portable.Properties;
using OxyPlot.Series;
using Axis = OxyPlot.Axes.Axis;
using LineSeries = OxyPlot.Series.LineSeries;

namespace Privilix.Portable
{
    /// <summary>
    /// Окно сохранения графика.
    /// </summary>
    public partial class PlotSaveWindow : Window, INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// The same list instance is given to lineList and returned by SaveLines, so the caller
        /// sees the checkbox state the user left.
        /// </summary>
        private readonly List<PlotSaveLine> _saveLines = new List<PlotSaveLine>();

        /// <summary>
        /// Shared by IsCsv and IsBmp; it starts false, so the window opens with bitmap output
        /// selected.
        /// </summary>
        private bool _isCsv;
        #endregion
        #region Creation
        public PlotSaveWindow(IEnumerable<string> lines)
        {
            // Defaults of 1024 by 1024 pixels are set before InitializeComponent, so bindings
            // created there read these values.
            BMPW = 1024;
            BMPH = 1024;
            // Every line starts checked; the list is filled before it becomes ItemsSource because
            // List<T> raises no change notifications.
            _saveLines.AddRange(lines.Select(l => new PlotSaveLine { Name = l, IsChecked = true }));
            InitializeComponent();
            lineList.ItemsSource = _saveLines;
        }
        #endregion
        #region Properties

        /// <summary>
        /// Линии, доступные для сохранения.
        /// </summary>
        public List<PlotSaveLine> SaveLines
        {
            get { return _saveLines; }
        }

        /// <summary>
        /// Показывает, следует ли рисовать линии в маркерных областях после курсора.
        /// </summary>
        public bool DataAfterAMarker { get; set; }

        /// <summary>
        /// Ширина выходного файла в пикселях.
        /// </summary>
        public int BMPW { get; set; }
        
        /// <summary>
        /// Высота выходного файла в пикселях.
        /// </summary>
        public int BMPH { get; set; }

        /// <summary>
        /// Значение, показывающее, что сохранение графика будет производится в csv-файл.
        /// </summary>
        public bool IsCsv
        {
            get
            {
                return _isCsv;
            }
            set
            {
                _isCsv = value;
                // Both names are raised because IsBmp is derived from this field; for example,
                // setting IsCsv to true makes IsBmp read false, and its binding must refresh.
                OnPropertyChanged("IsCsv");
                OnPropertyChanged("IsBmp");
            }
        }

        /// <summary>
        /// Значение, показывающее, что сохранение графика будет производится в bmp-файл.
        /// </summary>
        public bool IsBmp
        {
            get
            {
                return !IsCsv;
            }
            set
            {
                // Writing through IsCsv stores the inverted value, so IsBmp = true leaves _isCsv
                // false.
                IsCsv = !value;
                OnPropertyChanged("IsBmp");
            }
        }
        #endregion
        #region Nested types
        /// <summary>
        /// One row of the line list; IsChecked raises PropertyChanged so the UI and code stay in
        /// step, while Name does not notify and is meant to stay fixed once the row is created.
        /// </summary>
        public class PlotSaveLine : INotifyPropertyChanged
        {
            #region Fields
            private bool isChecked;
            #endregion
            #region Properties
            public string Name { get; set; }
            public bool IsChecked
            {
                get
                {
                    return isChecked;
                }
                set
                {
                    isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
            #endregion
            #region Notification
            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            #endregion
        }
        #endregion
        #region Notification
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
        #region Event handling
        /// <summary>
        /// Обработчк события нажатия кнопки "Сохранить".
        /// </summary>
        private void save_Click(object sender, RoutedEventArgs e)
        {
            // On a window opened with ShowDialog, this closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        /// <summary>
        /// Обработчик события нажатия кнопки "Закрыть".
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog and makes ShowDialog return false, so the caller can skip saving.
            DialogResult = false;
        }
        #endregion
    }
}
