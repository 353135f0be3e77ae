using System;
using System.Globalization;
using System.Windows;

namespace MySql.Data.MySqlClient
{
    /// <summary>
    /// Edits a MySQL connection string: server, port, user, password and database; the other options of the string
    /// stay. Cs holds the result after OK.
    /// </summary>
    public partial class MySqlConnectionUi : Window
    {
        public MySqlConnectionUi(string connectionString)
        {
            InitializeComponent();
            Cs = new MySqlConnectionStringBuilder(connectionString ?? string.Empty);
            server.Text = Cs.Server;
            port.Text = Cs.Port.ToString(CultureInfo.InvariantCulture);
            user.Text = Cs.UserID;
            password.Password = Cs.Password;
            database.Text = Cs.Database;
        }

        public MySqlConnectionStringBuilder Cs { get; }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cs.Server = server.Text;
                Cs.Port = uint.Parse(port.Text, CultureInfo.InvariantCulture);
                Cs.UserID = user.Text;
                Cs.Password = password.Password;
                Cs.Database = database.Text;
                DialogResult = true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
