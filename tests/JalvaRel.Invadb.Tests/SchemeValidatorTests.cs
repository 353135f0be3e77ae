/*
 * Checks the Invadb scheme validator against a throwaway MariaDB database built from schema.sql.
 * SchemaDatabase creates a uniquely named database in its constructor and drops it in Dispose, so
 * each test wraps its work in a using block. The first test runs the validator twice and shows
 * that the stored scheme version makes the second run skip its checks. The second test drops
 * alarm_message before validating, then expects exactly one reported error, one side table fewer
 * and no stored version. Both tests count the side tables through information_schema.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalvaRel.Invadb;
using MySql.Data.MySqlClient;
using Xunit;

namespace JalvaRel.Invadb.Tests
{
    /// <summary>
    /// A fresh MariaDB database from the server's schema.sql, as the server's start checks it.
    /// JALVAREL_TEST_DB overrides the server connection (default: root over the local socket).
    /// </summary>
    public sealed class SchemaDatabase : IDisposable
    {
        /// <summary>
        /// Server-level connection string with no database in it; create and drop run over it, and
        /// ConnectionString appends the test database.
        /// </summary>
        static readonly string Server = Environment.GetEnvironmentVariable("JALVAREL_TEST_DB")
            ?? "Server=/run/mysqld/mysqld.sock;Protocol=unix;User Id=root;SslMode=Disabled";

        /// <summary>
        /// Twelve hex characters of a GUID (the N format has no dashes). The name is pasted
        /// unquoted into SQL, so it must stay letters, digits and underscores.
        /// </summary>
        public string Name { get; } = "invadb_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public string ConnectionString => Server + ";Database=" + Name;

        public SchemaDatabase()
        {
            // The database has to exist before ConnectionString can open a connection to it, so it
            // is created over the server connection first.
            Run(Server, "create database " + Name);
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                // schema.sql is read from the test output directory. MySqlScript runs it statement
                // by statement, which a single MySqlCommand would not do for a multi-statement
                // file.
                new MySqlScript(connection, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"))).Execute();
            }
        }

        /// <summary>
        /// Opens and closes its own connection for each statement, so no connection outlives a
        /// call.
        /// </summary>
        public static void Run(string connectionString, string sql)
        {
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row. The tests also
        /// use it for drop statements.
        /// </summary>
        public object Scalar(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                return new MySqlCommand(sql, connection).ExecuteScalar();
            }
        }

        /// <summary>
        /// "if exists" keeps Dispose from failing when the database is already gone.
        /// </summary>
        public void Dispose() => Run(Server, "drop database if exists " + Name);
    }

    public class SchemeValidatorTests
    {
        /// <summary>
        /// The seven tables the validator adds beside schema.sql. Right after the schema is loaded,
        /// none of them exist.
        /// </summary>
        static readonly string[] SideTables =
        {
            "dat_measures_online", "dat_signals_info", "sys_log_device", "alarm_message_info",
            "dat_device_sensor", "dat_device_log", "dat_signals_time",
        };

        /// <summary>
        /// Counts how many of SideTables exist in the current database; the join builds the quoted
        /// list 'a','b',... for the in clause.
        /// </summary>
        long TableCount(SchemaDatabase db) => Convert.ToInt64(db.Scalar(
            "select count(*) from information_schema.tables where table_schema=database() and table_name in ('" +
            string.Join("','", SideTables) + "')"));

        [Fact]
        public void StartCreatesSideTablesAndStoresVersionOnce()
        {
            using (var db = new SchemaDatabase())
            {
                var errors = new List<Exception>();
                Assert.Equal(0L, TableCount(db));

                // errors.Add is the error callback, so failures are collected and checked rather
                // than thrown.
                new InvadbSchemeValidator(db.ConnectionString, errors.Add).Execute();

                Assert.Empty(errors);
                Assert.Equal(SideTables.Length, TableCount(db));
                Assert.Equal(1L, Convert.ToInt64(db.Scalar("select count(*) from information_schema.columns where table_schema=database() and table_name='alarm_message_info' and column_name='info'")));
                // The version is stored as bytes; BitConverter reads the first eight of them as a
                // long in machine byte order, which must give 1.
                var version = (byte[])db.Scalar("select data from data_store where `key`='DATABASESCHEMEVERSION'");
                Assert.Equal(1L, BitConverter.ToInt64(version, 0));

                // The stored version makes the second start skip every check: a dropped side table stays dropped.
                db.Scalar("drop table dat_device_log");
                // Second run on the same database, after the version has been stored.
                new InvadbSchemeValidator(db.ConnectionString, errors.Add).Execute();
                Assert.Empty(errors);
                Assert.Equal(SideTables.Length - 1, TableCount(db));
            }
        }

        [Fact]
        public void FailedStepIsReportedAndVersionNotStored()
        {
            using (var db = new SchemaDatabase())
            {
                var errors = new List<Exception>();
                db.Scalar("drop table alarm_message");

                // The static entry point, with the same collecting callback.
                InvadbSchemeValidator.Validate(db.ConnectionString, errors.Add);

                Assert.Single(errors);
                Assert.Equal(SideTables.Length - 1, TableCount(db));
                // Null because no data_store row was written for the key.
                Assert.Null(db.Scalar("select data from data_store where `key`='DATABASESCHEMEVERSION'"));
            }
        }
    }
}
