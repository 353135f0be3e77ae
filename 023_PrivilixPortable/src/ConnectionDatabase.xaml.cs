/*
 * Keeps a user-edited list of named MySQL connection strings and lets the user pick one. When the
 * window loads, the list is read from connectiondatabase.xml in the working directory; it is
 * written back whenever the window closes, and both read and write errors are ignored. Add,
 * properties and delete edit the in-memory collection and refresh the empty label. OK or
 * double-click copies the selected entry's string to ConnectionString and closes with a true
 * DialogResult.
 */
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Privilix.Portable.Properties;
using System.Collections.ObjectModel;
using MySql.Data.MySqlClient;
using System.ComponentModel;
using System.IO;
using JalvaRel.CommonControlos;

namespace Privilix.Portable
{
    /// <summary>
    /// Root object of the XML file; it wraps the connections so the window can serialize and
    /// deserialize them as one document.
    /// </summary>
    public class List : INotifyPropertyChanged
    {
        private ObservableCollection<DbConnection> _connections = new ObservableCollection<DbConnection>();

        public ObservableCollection<DbConnection> Connections
        {
            get { return _connections; }
            set
            {
                _connections = value;
                OnPropertyChanged("Connections");
            }
        }

        #region INotifyPropertyChanged implementation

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

    public  class DbConnection : INotifyPropertyChanged
    {
        private string _name;
        private string _connection;

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Connection
        {
            get { return _connection; }
            set
            {
                _connection = value;
                OnPropertyChanged("Connection");
                // Also raises Info because Info is computed from the connection string.
                OnPropertyChanged("Info");
            }
        }
        /// <summary>
        /// Built from the stored string with the password cleared, so connection details can be
        /// shown without it. XmlIgnore keeps this derived text out of the file.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Info
        {
            get
            {
                MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(_connection, false);
                sb.Password = null;
                return sb.ToString();
            }
        }

        #region INotifyPropertyChanged implementation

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

    /// <summary>
    /// Interaction logic for ConnectionDatabase.xaml
    /// </summary>
    public partial class ConnectionDatabase : Window
    {
        public const string FILENAME = "connectiondatabase.xml";
        /// <summary>
        /// Bound to connectionList. Nothing watches its count, so SetEmptyLabel must be called
        /// after each change.
        /// </summary>
        private readonly ObservableCollection<DbConnection> _connections = new ObservableCollection<DbConnection>();

        public ConnectionDatabase()
        {
            InitializeComponent();
            connectionList.ItemsSource = _connections;
        }

        public string ConnectionString { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = System.IO.Path.Combine(Settings.Default.WorkingDirectory, FILENAME);
                if (File.Exists(path))
                {
                    // Loaded entries are appended to the bound collection instead of replacing it,
                    // which keeps the ItemsSource binding.
                    foreach (var c in path.FileDeserializeAs<List>().Connections)
                    {
                        _connections.Add(c);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Runs after a failed load too, so an unreadable file shows the empty label when
                // nothing was loaded.
                SetEmptyLabel();
            }
        }

        private void SetEmptyLabel()
        {
            if (_connections.Count > 0)
            {
                emptyLabel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                emptyLabel.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                var path = System.IO.Path.Combine(Settings.Default.WorkingDirectory, FILENAME);
                // The collection is copied into a fresh List before saving. This runs on every
                // close, whether the dialog was accepted or cancelled.
                List list = new List();
                foreach (var g in _connections)
                {
                    list.Connections.Add(g);
                }
                list.FileSerializeAs(path);
            }
            catch { }
        }

        private void properties_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var menu = sender as FrameworkElement;
                // Menu items carry their connection in Tag.
                var db = menu.Tag as DbConnection;
                if (db == null)
                {
                    return;
                }

                SetupConnection(db);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the rename dialog for the Name property, then the MySQL connection editor seeded
        /// with the current string. Only accepting the editor stores the new string and returns
        /// true.
        /// </summary>
        public bool SetupConnection(DbConnection connection)
        {
            RenameWindow.Show(this, connection, "Name");

            MySqlConnectionUi win = new MySqlConnectionUi(connection.Connection) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (win.ShowDialog().GetValueOrDefault())
            {
                connection.Connection = win.Cs.ToString();
                return true;
            }
            return false;
        }

        private void add_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var db = new DbConnection { Name = Properties.Resources.NewConnection };
                // A new entry is added only if the connection editor was accepted.
                if (SetupConnection(db))
                {
                    _connections.Add(db);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetEmptyLabel();
            }
        }

        private void delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var menu = sender as FrameworkElement;
                var db = menu.Tag as DbConnection;
                if (db == null)
                {
                    return;
                }
                if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
                // Deletion requires confirmation; removing from the bound collection updates the
                // list at once.
                _connections.Remove(db);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetEmptyLabel();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Setting DialogResult closes a window shown with ShowDialog.
                DialogResult = false;
            }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            Done();
        }

        private void connectionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Done();
        }

        private void Done()
        {
            try
            {
                // With nothing selected, the dialog stays open and ConnectionString is unchanged.
                var db = connectionList.SelectedItem as DbConnection;
                if (db == null)
                {
                    return;
                }
                ConnectionString = db.Connection;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
