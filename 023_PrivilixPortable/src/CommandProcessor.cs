/*
 * Splits an observable collection into rows of fixed-width cells for binding in a grid. Reset
 * takes a snapshot of the source; later source changes appear only after Reset is called again,
 * which clears and refills the same Rows instance. Items fill the table column by column, top to
 * bottom. Unused cells keep a null Source, so their Visibility is Collapsed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Privilix.Portable
{
    public class ColumnCollectionView<T> where T : class
    {
        private ObservableCollection<T> _source;
        private readonly int _columns;

        public ColumnCollectionView(ObservableCollection<T> sourceCollection, int columns)
        {
            _source = sourceCollection;
            _columns = columns;
            // Works in the constructor because the _rows field initializer has already run.
            Reset();
        }

        public void Reset()
        {
            _rows.Clear();
            var rows = GetRows(_source.Count, _columns);
            var table = new List<ColumnCollectionViewRow<T>>();
            for (int r = 0; r < rows; r++)
            {
                ColumnCollectionViewRow<T> viewRow = new ColumnCollectionViewRow<T>();
                for (int c = 0; c < _columns; c++)
                {
                    ColumnCollectionViewCell<T> viewCell = new ColumnCollectionViewCell<T>(null);
                    viewRow.Cells.Add(viewCell);
                }
                table.Add(viewRow);
            }
            int row = 0, column = 0;
            foreach (var item in _source)
            {
                if (column >= _columns)
                {
                    // Stops once every column is filled, so items beyond rows × columns get no
                    // cell.
                    break;
                }
                table[row].Cells[column].Source = item;
                row++;
                if (row >= rows)
                {
                    row = 0;
                    column++;
                }
            }

            foreach (var viewRow in table)
            {
                _rows.Add(viewRow);
            }
        }

        /// <summary>
        /// For example, 6 channels in 4 columns gives 6 / 4 + 6 % 4 = 3 rows. Columns must be
        /// nonzero, or the division throws.
        /// </summary>
        private static int GetRows(int channels, int columns)
        {
            return channels / columns + channels % columns;
        }

        private readonly ObservableCollection<ColumnCollectionViewRow<T>> _rows = new ObservableCollection<ColumnCollectionViewRow<T>>();

        public ObservableCollection<ColumnCollectionViewRow<T>> Rows
        {
            get { return _rows; }
        }
    }

    public class ColumnCollectionViewRow<T> where T : class
    {
        private readonly List<ColumnCollectionViewCell<T>> _cells = new List<ColumnCollectionViewCell<T>>();

        public List<ColumnCollectionViewCell<T>> Cells
        {
            get { return _cells; }
        }
    }

    public class ColumnCollectionViewCell<T> where T : class
    {
        public ColumnCollectionViewCell(T source)
        {
            Source = source;
        }

        public T Source { get; set; }

        public System.Windows.Visibility Visibility
        {
            get
            {
                return Source != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
    }

}
