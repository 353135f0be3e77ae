using System;
using System.IO;
using MySql.Data.MySqlClient;

namespace JalvaRel.Server.Tests
{
    /// <summary>
    /// A fresh MariaDB database from the server's schema.sql (dropped after). JALVAREL_TEST_DB overrides the server
    /// connection (default: root over the local socket).
    /// </summary>
    public sealed class ServerDatabase : IDisposable
    {
        static readonly string Server = Environment.GetEnvironmentVariable("JALVAREL_TEST_DB")
            ?? "Server=/run/mysqld/mysqld.sock;Protocol=unix;User Id=root;SslMode=Disabled";

        public string Name { get; } = "server_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public string ConnectionString => Server + ";Database=" + Name;

        public ServerDatabase()
        {
            Run(Server, "create database " + Name);
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                new MySqlScript(connection, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"))).Execute();
            }
        }

        public void Execute(string sql)
        {
            Run(ConnectionString, sql);
        }

        public object Scalar(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                return new MySqlCommand(sql, connection).ExecuteScalar();
            }
        }

        /// <summary>Waits (at most timeout) until the query gives a value that done accepts; null when it never does.</summary>
        public object WaitFor(string sql, TimeSpan timeout, Func<object, bool> done = null)
        {
            object value = null;
            return WaitUntil(() => (value = Scalar(sql)) != null && value != DBNull.Value && (done == null || done(value)), timeout) ? value : null;
        }

        /// <summary>Waits at most 40 s until the condition holds; false when it never does.</summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            return WaitUntil(condition, TimeSpan.FromSeconds(40));
        }

        /// <summary>Tries the condition every 250 ms while the timeout lasts; false when it never holds.</summary>
        public static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.Elapsed < timeout)
            {
                if (condition())
                    return true;
                System.Threading.Thread.Sleep(250);
            }
            return false;
        }

        static void Run(string connectionString, string sql)
        {
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Run(Server, "drop database if exists " + Name);
        }
    }
}
