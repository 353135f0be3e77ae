/*
 * Brings a MySQL database up to a fixed schema version by creating any missing tables, and reports
 * failed table steps to a callback instead of throwing them. Execute opens one connection and
 * reads a version number stored in the data_store table. If that number is below CurrentVersion,
 * it runs every table step in order on that same connection. The new version is written back only
 * when all steps succeed, so a partly failed run is repeated in full on the next call. Validate
 * and ValidateAsync build a validator, run it and dispose it, while ExecuteAsync runs Execute on a
 * thread-pool task.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Threading.Tasks;

namespace JalvaRel.Invadb
{
    public class InvadbSchemeValidator : IDisposable
    {
        /// <summary>
        /// Schema version this code produces. Raising it makes Execute rerun every step on
        /// databases stored at a lower version, which is harmless for existing tables because each
        /// step uses CREATE TABLE IF NOT EXISTS.
        /// </summary>
        const Int64 CurrentVersion = 1;

        /// <summary>
        /// Key of the data_store row that holds the version; SetVersion also passes it as that
        /// row's name.
        /// </summary>
        const string ShemeVersionKey = "DATABASESCHEMEVERSION";

        /// <summary>
        /// Receives each exception thrown by a table step and may be null. The setter is private so
        /// that Dispose can clear it.
        /// </summary>
        public Action<Exception> ErrorHandler { get; private set; }

        public string ConnectionString { get; }


        /// <summary>
        /// Only stores its arguments; no connection is made until Execute runs.
        /// </summary>
        public InvadbSchemeValidator(string connectionString, Action<Exception> errorHandler)
        {
            ConnectionString = connectionString;
            ErrorHandler = errorHandler;
        }

        /// <summary>
        /// Runs the synchronous Validate on the thread pool. An exception that Validate does not
        /// route to the handler, such as a failed connection open, surfaces when the task is
        /// awaited.
        /// </summary>
        public async static Task ValidateAsync(string connectionString, Action<Exception> errorHandler = null)
        {
            await Task.Run(() =>
            {
                Validate(connectionString, errorHandler);
            });
        }

        /// <summary>
        /// One-shot helper: disposing the validator after Execute only clears its handler.
        /// </summary>
        public static void Validate(string connectionString, Action<Exception> errorHandler = null)
        {
            using (var scheme = new InvadbSchemeValidator(connectionString, errorHandler))
            {
                scheme.Execute();
            }
        }

        /// <summary>
        /// Same work as Execute, but off the calling thread; exceptions come back through the
        /// returned task.
        /// </summary>
        public async Task ExecuteAsync()
        {
            await Task.Run(() => { Execute(); });
        }

        /// <summary>
        /// Returns the data column of the first row matching the key as a byte array. It returns
        /// null when there is no row, when the value is not a byte array (for example a database
        /// null), or on any error, including a missing data_store table. A fresh database therefore
        /// reads as version 0.
        /// </summary>
        static Byte[] GetStoredData(MySqlConnection connection, string key)
        {
            try
            {
                using (var command = new MySqlCommand("select data from data_store where `key`=@key", connection))
                {
                    command.Parameters.AddWithValue("@key", key);
                    using (var table = new DataTable())
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            // The reader is drained into the DataTable before row 0 is read, so
                            // only the first matching row is used.
                            table.Load(reader);

                            if (table.Rows.Count > 0)
                            {
                                return table.Rows[0]["data"] as Byte[];
                            }
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Errors are ignored, so a missing row or table does not stop SetStoredData from going on
        /// to its insert.
        /// </summary>
        void DropStoredData(MySqlConnection connection, string key)
        {
            try
            {
                using (var command = new MySqlCommand("delete from data_store where `key`=@key", connection))
                {
                    command.Parameters.AddWithValue("@key", key);
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deleting the key's row before inserting means the key ends up with a single row holding
        /// the new bytes. An insert failure is thrown to the caller.
        /// </summary>
        void SetStoredData(MySqlConnection connection, string key, Byte[] data, string name)
        {
            DropStoredData(connection, key);
            using (var command = new MySqlCommand(
                "insert into data_store (data_store.key,data_store.data,data_store.name)" +
                " values (@key,@data,@name)", connection))
            {
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@data", data);
                command.Parameters.AddWithValue("@name", name);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Decodes the first 8 bytes in machine byte order, which is how SetVersion encodes them
        /// with BitConverter.GetBytes. Fewer than 8 bytes makes ToInt64 throw; that is caught and,
        /// like a missing row, gives 0, so every step runs.
        /// </summary>
        Int64 GetVersion(MySqlConnection connection)
        {
            try
            {
                var data = GetStoredData(connection, ShemeVersionKey);
                if(data == null)
                {
                    return 0;
                }

                return BitConverter.ToInt64(data, 0);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes CurrentVersion as 8 bytes. Failure is swallowed, which leaves the stored version
        /// unchanged, so the next Execute runs all steps again.
        /// </summary>
        void SetVersion(MySqlConnection connection)
        {
            try
            {
                SetStoredData(connection, ShemeVersionKey, BitConverter.GetBytes(CurrentVersion), ShemeVersionKey);
            }
            catch
            {
            }
        }

        /// <summary>
        /// <br>Сразу после создания объекта вызовите этот метод.</br>
        /// <br>Метод проверит наличие необходимых таблиц в базе данных.</br>
        /// <br>О всех ошибках сообщит через ErrorHandler</br>
        /// </summary>
        public void Execute()
        {
            // Every step shares this one connection. An error from Open is thrown to the caller,
            // not passed to ErrorHandler.
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // A stored version equal to or above CurrentVersion skips all steps.
                if (GetVersion(connection) < CurrentVersion)
                {
                    // Each step runs even if an earlier one failed. Foreign keys reference
                    // dat_item, dat_device and alarm_message, which none of these steps create, so
                    // those tables must already exist or the step that needs them fails and is
                    // reported.
                    var functions = new Action<MySqlConnection>[] 
                    { 
                        CheckMonitoringTable,
                        CheckDatSignalsInfoTable,
                        CheckSysLogDevice, 
                        CheckMessageInfoTable,
                        CheckSensorTable,
                        CheckLogTable,
                        CheckLastSignalTable,                        
                    };


                    // Counts successful steps. For example, if 6 of 7 succeed, count 6 differs
                    // from the length 7, no version is written, and the whole list runs on the
                    // next call.
                    var count = 0;
                    foreach (var f in functions)
                    {
                        if (Execute(connection, f))
                        {
                            count++;
                        }
                    }

                    if (count == functions.Length)
                    {
                        SetVersion(connection);
                    }
                }
            }
        }


        /// <summary>
        /// Runs one step and turns any exception into false after passing it to ErrorHandler; a
        /// null step counts as success.
        /// </summary>
        bool Execute(MySqlConnection connection, Action<MySqlConnection> action)
        {
            try
            {
                action?.Invoke(connection);
                return true;
            }
            catch (Exception ex)
            {
                ErrorHandler?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// The unique index on id_item allows one row per item. Both timestamp columns reset to the
        /// current time whenever the row is updated.
        /// </summary>
        void CheckMonitoringTable(MySqlConnection connection)
        {
            var script = "CREATE TABLE IF NOT EXISTS dat_measures_online (" +
                "id_item int(10) UNSIGNED NOT NULL," +
                "id_device int(10) UNSIGNED NOT NULL," +
                "savetime timestamp DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
                "updatetime timestamp DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
                "value float NOT NULL," +
                "state tinyint(4) NOT NULL," +
                "UNIQUE INDEX FK_IX_dat_measures_online_dat_item_id_item (id_item)," +
                "INDEX IX_update (updatetime)," +
                "CONSTRAINT FK_dat_measures_online_dat_item_id_item FOREIGN KEY (id_item) " +
                "REFERENCES dat_item (id_item) ON DELETE CASCADE ON UPDATE NO ACTION" +
                ")" +
                "ENGINE = INNODB CHARACTER SET utf8 COLLATE utf8_unicode_ci;";

            using (var command = new MySqlCommand(script, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        void CheckDatSignalsInfoTable(MySqlConnection connection)
        {
            using (var command = new MySqlCommand("CREATE TABLE IF NOT EXISTS dat_signals_info (" +

                "  id_device INT(11) UNSIGNED NOT NULL, " +
                "  savetime TIMESTAMP NOT NULL DEFAULT current_timestamp() ON UPDATE CURRENT_TIMESTAMP, " +
                "  channel SMALLINT(6) NOT NULL, " +
                "  type SMALLINT(6) NOT NULL DEFAULT 0, " +
                "  INDEX IDX_dat_signals_info(id_device, savetime), " +
                "  CONSTRAINT FK_dat_signals_info_dat_device_id_device FOREIGN KEY(id_device) " +
                " REFERENCES dat_device(id_device) ON DELETE CASCADE ON UPDATE CASCADE " +
                " ) " +
                " ENGINE = INNODB; ", connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rows get an auto-increment id starting at 1, and the table uses compressed row format.
        /// </summary>
        void CheckSysLogDevice(MySqlConnection connection)
        {
            using (var command = new MySqlCommand("CREATE TABLE IF NOT EXISTS sys_log_device (" +
                "  id bigint(20) NOT NULL AUTO_INCREMENT, " +
                "  id_device int(11) UNSIGNED NOT NULL, " +
                "  device_channel int(11) NOT NULL, " +
                "  time TIMESTAMP NOT NULL, " +
                "  event_type int(11) NOT NULL, " +
                "  event_sub_type int(11) NOT NULL, " +
                "  value int(11) NOT NULL, " +
                "  message text DEFAULT NULL, " +
                "  PRIMARY KEY(id), " +
                "  INDEX IDX_sys_log_device_time(id_device, time), " +
                "  CONSTRAINT FK_sys_log_device_dat_device_id_device FOREIGN KEY(id_device) " +
                "  REFERENCES dat_device(id_device) ON DELETE CASCADE ON UPDATE NO ACTION " +
                "  ) " +
                "  ENGINE = INNODB " +
                "  AUTO_INCREMENT = 1 " +
                "  ROW_FORMAT = COMPRESSED; ", connection))
            {
                command.ExecuteNonQuery();
            }
        }

        public void CheckMessageInfoTable(MySqlConnection connection)
        {
            // Probes for the info column by selecting it. Any error, whether the column or the
            // whole table is missing, reads as absent.
            bool InfoExists(MySqlConnection conn)
            {
                try
                {
                    using (var cmd = new MySqlCommand("select info from alarm_message_info limit 1", conn))
                    {
                        cmd.ExecuteNonQuery();
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }


            using (var command = new MySqlCommand("CREATE TABLE IF NOT EXISTS alarm_message_info (" +
                "  id_message int(10) UNSIGNED NOT NULL," +
                "  device_key int(11) UNSIGNED NOT NULL," +
                "  state int(11) NOT NULL," +
                "  channel int(11) NOT NULL," +
                "  time timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
                "  INDEX FK_IX_alarm_message_info_alarm_message_id (id_message), " +
                "  INDEX IX_alarm_message_info (device_key,channel, time)," +
                "  CONSTRAINT FK_alarm_message_info_alarm_message_id FOREIGN KEY (id_message)" +
                "  REFERENCES alarm_message (id) ON DELETE CASCADE ON UPDATE NO ACTION" +
                "  )" +
                "  ENGINE = INNODB CHARACTER SET utf8 COLLATE utf8_unicode_ci;", connection))
            {
                command.ExecuteNonQuery();
            }

            // The info column is added only when the probe fails. The same statement places it
            // after time and switches the table to compressed row format.
            if (!InfoExists(connection))
            {
                using (var command = new MySqlCommand("ALTER TABLE alarm_message_info" +
                " ADD COLUMN IF NOT EXISTS info LONGTEXT DEFAULT NULL AFTER time," +
                " ROW_FORMAT = COMPRESSED;", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The key is an auto-increment id, so nothing in this table limits a device or channel to
        /// a single row.
        /// </summary>
        void CheckSensorTable(MySqlConnection connection)
        {
            using (var command = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS dat_device_sensor (
  id_sensor_type INT(11) UNSIGNED NOT NULL AUTO_INCREMENT,
  id_device INT(11) UNSIGNED NOT NULL,
  updatetime DATETIME NOT NULL,
  channel INT(11) UNSIGNED NOT NULL,
  sensor_type INT(11) NOT NULL,
  PRIMARY KEY(id_sensor_type),
  CONSTRAINT FK_dat_device_sensor_dat_device_id_device FOREIGN KEY(id_device) REFERENCES dat_device(id_device) ON DELETE CASCADE ON UPDATE NO ACTION
) 
ENGINE = INNODB;", connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each log row holds an optional binary blob per device with its update time.
        /// </summary>
        void CheckLogTable(MySqlConnection connection)
        {
            using (var command = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS dat_device_log (
  id_log INT(11) UNSIGNED NOT NULL AUTO_INCREMENT,
  id_device INT(11) UNSIGNED NOT NULL,
  updatetime DATETIME NOT NULL,
  data LONGBLOB DEFAULT NULL,
  PRIMARY KEY(id_log),
  CONSTRAINT FK_dat_device_log_dat_device_id_device FOREIGN KEY(id_device) REFERENCES dat_device(id_device) ON DELETE CASCADE ON UPDATE NO ACTION
) 
ENGINE = INNODB;", connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Holds one timestamp per stored row for a device. No primary key or unique index is
        /// declared, so duplicate device ids are not refused.
        /// </summary>
        void CheckLastSignalTable(MySqlConnection connection)
        {
            using (var command = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS dat_signals_time (
  id_device int(10) UNSIGNED NOT NULL,
  savetime timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  CONSTRAINT FK_dat_signals_time_dat_device_id_device FOREIGN KEY (id_device)
    REFERENCES dat_device (id_device) ON DELETE CASCADE ON UPDATE NO ACTION
)
ENGINE = INNODB
CHARACTER SET utf8
COLLATE utf8_unicode_ci", connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only clears the handler; the connection belongs to the using block in Execute, so
        /// nothing else is held.
        /// </summary>
        public void Dispose()
        {
            ErrorHandler = null;
        }
    }
}
