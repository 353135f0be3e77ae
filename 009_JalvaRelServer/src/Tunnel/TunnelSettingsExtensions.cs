/*
 * Decides whether a MySQL connection needs a tunnel by parsing the connection string with
 * MySqlConnectionStringBuilder and passing its Server host to TunnelNeeded.
 */
namespace JalvaRel.Server.Tunnel
{
   public static  class TunnelSettingsExtensions
    {
        public static bool TunnelNeededOnMySqlConnection(this TunnelSettings settings, string connectionString)
        {
            var connectionStringMySql = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(connectionString);
            return settings.TunnelNeeded(connectionStringMySql.Server);
        }
    }
}
