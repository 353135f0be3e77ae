-- Database schema of the monitoring server (JalvaRel.Server), MariaDB dialect.
-- Written from the SQL of the server library (010 + the 009-only files it builds), Diagnostic.SqlCommands,
-- 013 InvadbSchemeValidator and the Privilix Portable app's direct SQL.
--
--   mysql -uroot -e 'create database privilix' && mysql -uroot privilix < 010_JalvaRelServer/sql/schema.sql
--
-- The server's start (InvadbSchemeValidator, 013) creates these side tables itself:
--   dat_measures_online, dat_signals_info, sys_log_device, alarm_message_info, dat_device_sensor,
--   dat_device_log, dat_signals_time.
-- ENUM columns are read as `column+0` and cast to a C# enum: their member order is that enum's order
-- (dat_item.s_datatype: DataTypeModbus; dic_group.type: GroupType; alarm_message.type_obj: AlarmObject;
--  dat_item_setpoint.type: AlarmType, .mode: AlarmMode).

-- Objects and devices

CREATE TABLE dic_object (
  id_object INT UNSIGNED NOT NULL AUTO_INCREMENT,
  s_name VARCHAR(255) NOT NULL DEFAULT '',
  PRIMARY KEY (id_object)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dic_object_settings (
  id_object INT UNSIGNED NOT NULL,
  s_key VARCHAR(255) NOT NULL,
  s_value TEXT,
  PRIMARY KEY (id_object, s_key)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- rate: poll period in seconds; addr: Modbus slave address; online=1: polled by the server.
CREATE TABLE dat_device (
  id_device INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_object INT UNSIGNED DEFAULT NULL,
  s_type VARCHAR(64) NOT NULL DEFAULT '',
  s_name VARCHAR(255) NOT NULL DEFAULT '',
  addr INT UNSIGNED NOT NULL DEFAULT 1,
  rate INT NOT NULL DEFAULT 60,
  time_offset DOUBLE DEFAULT NULL,
  unique_number INT UNSIGNED NOT NULL DEFAULT 0,
  online TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (id_device),
  KEY IX_dat_device_unique_number (unique_number)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- id_attribute: DeviceAttribute (2 IP, 3 port, 5 COM port, 19 protocol name, ...).
CREATE TABLE dat_device_attribute (
  id_device INT UNSIGNED NOT NULL,
  id_attribute INT UNSIGNED NOT NULL,
  s_value VARCHAR(1024) NOT NULL DEFAULT '',
  PRIMARY KEY (id_device, id_attribute)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_device_virtual (
  id_device INT UNSIGNED NOT NULL,
  id_object INT UNSIGNED NOT NULL,
  PRIMARY KEY (id_device, id_object)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_device_object_channel (
  id_device INT UNSIGNED NOT NULL,
  id_object INT UNSIGNED NOT NULL,
  channel INT NOT NULL,
  mode INT NOT NULL DEFAULT 0,
  PRIMARY KEY (id_device, id_object, channel)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_device_state_lock (
  id_device INT UNSIGNED NOT NULL,
  channel INT UNSIGNED NOT NULL,
  state INT NOT NULL,
  comment VARCHAR(1024) NOT NULL DEFAULT '',
  caller VARCHAR(255) NOT NULL DEFAULT '',
  locktime DATETIME NOT NULL,
  PRIMARY KEY (id_device, channel)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_device_channel_parameters (
  id_device INT UNSIGNED NOT NULL,
  channel INT NOT NULL,
  type INT NOT NULL,
  savetime DATETIME NOT NULL,
  data LONGBLOB,
  PRIMARY KEY (id_device, channel, type)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Register groups: a tree (id_parent); the root group is bound to a device in dat_device_group.
-- A group with a channel holds that channel's signals.
CREATE TABLE dic_group (
  id_group INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_parent INT UNSIGNED DEFAULT NULL,
  s_name VARCHAR(255) NOT NULL DEFAULT '',
  channel INT UNSIGNED DEFAULT NULL,
  type ENUM('Diagnostic','Archive','Current','Setup','Monitoring','MonitoringCurrent',
    'Total','Avg','Function','AllValues','Conditions','IndicationMonitoring','计算变量') NOT NULL DEFAULT 'Current',
  PRIMARY KEY (id_group),
  KEY IX_dic_group_parent (id_parent)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_device_group (
  id_device INT UNSIGNED NOT NULL,
  id_group INT UNSIGNED NOT NULL,
  PRIMARY KEY (id_device, id_group),
  KEY IX_dat_device_group_group (id_group)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_group_settings (
  id_group INT UNSIGNED NOT NULL,
  s_key VARCHAR(255) NOT NULL,
  s_value TEXT NOT NULL,
  PRIMARY KEY (id_group, s_key)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Signals (registers). value = raw * scale_A + scale_B; min < max filters values outside [min, max].
CREATE TABLE dat_item (
  id_item INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_group INT UNSIGNED NOT NULL,
  addr INT UNSIGNED NOT NULL,
  s_datatype ENUM('i_8','i_16','i_32','i_64','u_i8','u_i16','u_i32','u_i64','f',
    'i_8_invalid','i_16_invalid','i_32_invalid','i_64_invalid',
    'u_i8_invalid','u_i16_invalid','u_i32_invalid','u_i64_invalid','f_invalid',
    'd_i1','d_i','u_i32i','i_32i',
    'modbus_float_msb_msw','modbus_float_msb_lsw','modbus_float_lsb_msw','modbus_float_lsb_lsw',
    'modbus_float_msb_msw_invalid','modbus_float_msb_lsw_invalid','modbus_float_lsb_msw_invalid','modbus_float_lsb_lsw_invalid')
    NOT NULL DEFAULT 'u_i16',
  min FLOAT NOT NULL DEFAULT 0,
  max FLOAT NOT NULL DEFAULT 0,
  scale_A FLOAT NOT NULL DEFAULT 1,
  scale_B FLOAT NOT NULL DEFAULT 0,
  s_iecname VARCHAR(255) NOT NULL DEFAULT '',
  sclpath VARCHAR(1024) DEFAULT NULL,
  channel INT UNSIGNED DEFAULT NULL,
  create_message TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (id_item),
  KEY IX_dat_item_group (id_group),
  KEY IX_dat_item_addr (addr)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- is_addr > 0: value is the address of the signal whose value is the setpoint.
CREATE TABLE dat_item_setpoint (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_item INT UNSIGNED NOT NULL,
  type ENUM('WARNING','ALARM') NOT NULL DEFAULT 'WARNING',
  mode ENUM('MORE','LESS') NOT NULL DEFAULT 'MORE',
  is_addr TINYINT NOT NULL DEFAULT 0,
  activity INT DEFAULT NULL,
  value FLOAT NOT NULL DEFAULT 0,
  activity_all INT DEFAULT NULL,
  activity_all_bit INT DEFAULT NULL,
  use_setpoint_addr INT DEFAULT NULL,
  use_setpoint_value INT DEFAULT NULL,
  PRIMARY KEY (id),
  KEY IX_dat_item_setpoint_item (id_item)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_item_settings (
  id_item INT UNSIGNED NOT NULL,
  abs_change DOUBLE NOT NULL DEFAULT 0,
  PRIMARY KEY (id_item)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_item_block (
  id_item INT UNSIGNED NOT NULL,
  PRIMARY KEY (id_item)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Values

CREATE TABLE dat_measures (
  id_measure BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_item INT UNSIGNED NOT NULL,
  savetime DATETIME NOT NULL,
  value DOUBLE NOT NULL,
  state INT NOT NULL DEFAULT 0,
  PRIMARY KEY (id_measure),
  KEY IX_dat_measures_item_time (id_item, savetime)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_external_values (
  sensor VARCHAR(255) NOT NULL,
  channel VARCHAR(255) NOT NULL,
  value FLOAT NOT NULL,
  time DATETIME NOT NULL,
  PRIMARY KEY (sensor, channel)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Datasets: type < 65535 is data, type > 65535 the device's settings block (its CRC).

CREATE TABLE dat_signals (
  id_signal BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_device INT UNSIGNED NOT NULL,
  starttime DATETIME NOT NULL,
  savetime DATETIME NOT NULL,
  type INT NOT NULL,
  size INT NOT NULL DEFAULT 0,
  archived INT NOT NULL DEFAULT 0,
  value LONGBLOB,
  PRIMARY KEY (id_signal),
  KEY IX_dat_signals_device_time (id_device, savetime),
  KEY IX_dat_signals_device_type (id_device, type, savetime)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE dat_schematic (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  data LONGBLOB,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Alarms. type_obj order follows AlarmObject; insert by number, compare by name ('DEVICE', 'ITEM').

CREATE TABLE alarm_message (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  type_obj ENUM('DEVICE','ITEM','OBJECT','LOG') NOT NULL,
  id_obj INT UNSIGNED NOT NULL,
  date_start DATETIME NOT NULL,
  date_end DATETIME DEFAULT NULL,
  PRIMARY KEY (id),
  KEY IX_alarm_message_open (type_obj, date_end, id_obj)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE alarm_state (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_message INT UNSIGNED NOT NULL,
  savetime DATETIME NOT NULL,
  value FLOAT NOT NULL DEFAULT 0,
  state INT NOT NULL,
  date_confirm DATETIME DEFAULT NULL,
  PRIMARY KEY (id),
  KEY IX_alarm_state_message (id_message)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE alarm_state_condition (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_state INT UNSIGNED NOT NULL,
  description TEXT NOT NULL,
  state INT NOT NULL,
  caller VARCHAR(255) DEFAULT NULL,
  PRIMARY KEY (id),
  KEY IX_alarm_state_condition_state (id_state)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Expert diagnostics

CREATE TABLE diag_result (
  id_result INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_object INT UNSIGNED NOT NULL,
  device_unique_key INT UNSIGNED DEFAULT NULL,
  expert_key INT NOT NULL,
  id_binding INT UNSIGNED DEFAULT NULL,
  state INT NOT NULL DEFAULT 0,
  alarm_factor DOUBLE DEFAULT NULL,
  savetime DATETIME NOT NULL,
  PRIMARY KEY (id_result),
  KEY IX_diag_result_device (device_unique_key)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- A negative rule_key marks a state set by hand (UpdateDiagState).
CREATE TABLE diag_result_state (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_object INT UNSIGNED NOT NULL,
  rule_key INT NOT NULL,
  state INT NOT NULL,
  device_unique_key INT UNSIGNED NOT NULL,
  channel INT UNSIGNED DEFAULT NULL,
  savetime DATETIME NOT NULL,
  PRIMARY KEY (id),
  KEY IX_diag_result_state_device (device_unique_key, channel)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE diag_result_factor (
  id_object INT UNSIGNED NOT NULL,
  device_key INT UNSIGNED NOT NULL,
  channel INT UNSIGNED NOT NULL,
  key_proc VARCHAR(64) NOT NULL,
  factor DOUBLE NOT NULL,
  proc_factor DOUBLE NOT NULL DEFAULT 0,
  time DATETIME NOT NULL,
  PRIMARY KEY (id_object, device_key, key_proc, channel)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE diag_result_report (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_result INT UNSIGNED NOT NULL,
  out_order INT NOT NULL DEFAULT 0,
  s_text TEXT NOT NULL,
  t_row INT DEFAULT NULL,
  t_col INT DEFAULT NULL,
  element_type INT NOT NULL DEFAULT 0,
  width_index FLOAT NOT NULL DEFAULT 0,
  font_size INT NOT NULL DEFAULT 0,
  font_color VARCHAR(64) DEFAULT NULL,
  PRIMARY KEY (id),
  KEY IX_diag_result_report_result (id_result)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE diag_stand_alone_expert_bindings (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  device_unique_key INT UNSIGNED NOT NULL,
  id_object INT UNSIGNED NOT NULL,
  id_rule INT UNSIGNED DEFAULT NULL,
  id_rule_external INT UNSIGNED DEFAULT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE diag_stand_alone_expert_bindings_settings (
  id_standalone INT UNSIGNED NOT NULL,
  s_key VARCHAR(255) NOT NULL,
  data_type INT NOT NULL DEFAULT 0,
  value TEXT NOT NULL,
  PRIMARY KEY (id_standalone, s_key)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Complex signals (C# formulas) and user variables

CREATE TABLE complex_signal (
  id_complex_signal INT NOT NULL AUTO_INCREMENT,
  function TEXT NOT NULL,
  PRIMARY KEY (id_complex_signal)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- id_item: the signal the formula's result is stored as; variable: the name the formula uses for the
-- value of the related signal (related_item_device_key, or the item's own device when NULL).
CREATE TABLE complex_signal_item (
  id INT NOT NULL AUTO_INCREMENT,
  id_complex_signal INT NOT NULL,
  id_item INT UNSIGNED NOT NULL,
  related_item_device_key INT DEFAULT NULL,
  related_item_address INT NOT NULL,
  variable VARCHAR(255) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE custom_variable_invoker (
  id_invoker INT UNSIGNED NOT NULL AUTO_INCREMENT,
  key_0 INT UNSIGNED NOT NULL,
  key_1 BIGINT NOT NULL,
  key_2 INT UNSIGNED NOT NULL,
  key_string VARCHAR(255) NOT NULL,
  PRIMARY KEY (id_invoker),
  KEY IX_custom_variable_invoker_keys (key_0, key_1, key_2, key_string)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE custom_variable_storage (
  id_invoker INT UNSIGNED NOT NULL,
  value DOUBLE NOT NULL,
  savetime DATETIME NOT NULL,
  lifespan DATETIME NOT NULL,
  PRIMARY KEY (id_invoker, savetime)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Settings blobs by key (PRIVILIX_SERVER_VARIABLES, EXCHANGEFACTORY, COMMANDINTARFACE, SUBSYSTEMSETTINGS, ...).
CREATE TABLE data_store (
  `key` VARCHAR(255) NOT NULL,
  name VARCHAR(255) DEFAULT NULL,
  data LONGBLOB,
  hashcode CHAR(32) AS (MD5(data)) PERSISTENT,
  PRIMARY KEY (`key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Distributed temperature (DTS)

CREATE TABLE distributed_measure_object (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  s_name VARCHAR(255) NOT NULL DEFAULT '',
  s_description TEXT,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE distributed_segment (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_distributed_object INT UNSIGNED NOT NULL,
  id_device INT UNSIGNED NOT NULL,
  device_channel INT UNSIGNED NOT NULL,
  segment_start DOUBLE NOT NULL DEFAULT 0,
  segment_end DOUBLE NOT NULL DEFAULT 0,
  segment_factor_1 DOUBLE NOT NULL DEFAULT 1,
  segment_factor_2 DOUBLE NOT NULL DEFAULT 0,
  `order` INT NOT NULL DEFAULT 0,
  `offset` INT NOT NULL DEFAULT 0,
  settings TEXT,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE distributed_segment_joint (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_segment INT UNSIGNED NOT NULL,
  joint_type INT NOT NULL DEFAULT 0,
  distance DOUBLE NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE distributed_monitoring (
  id_segment INT UNSIGNED NOT NULL,
  distance DOUBLE NOT NULL DEFAULT 0,
  value DOUBLE DEFAULT NULL,
  updatetime DATETIME NOT NULL,
  PRIMARY KEY (id_segment, distance)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE distributed_monitoring_extra (
  id_segment INT UNSIGNED NOT NULL,
  distance DOUBLE NOT NULL DEFAULT 0,
  value DOUBLE DEFAULT NULL,
  updatetime DATETIME NOT NULL,
  PRIMARY KEY (id_segment, distance)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Relays, forecasts, scheduled events

CREATE TABLE dat_relay (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_item INT UNSIGNED NOT NULL,
  id_driver INT UNSIGNED NOT NULL DEFAULT 0,
  id_relaydevice INT UNSIGNED NOT NULL DEFAULT 0,
  relay_key INT UNSIGNED NOT NULL DEFAULT 0,
  action_type INT UNSIGNED NOT NULL DEFAULT 0,
  v_min FLOAT NOT NULL DEFAULT 0,
  v_max FLOAT NOT NULL DEFAULT 0,
  trigger_time_s INT UNSIGNED DEFAULT NULL,
  trigger_delay_s INT UNSIGNED DEFAULT NULL,
  relay_value INT UNSIGNED NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE forecast (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT,
  id_device INT UNSIGNED NOT NULL,
  time DATETIME NOT NULL,
  channel INT UNSIGNED NOT NULL DEFAULT 0,
  data LONGBLOB,
  processed TINYINT NOT NULL DEFAULT 0,
  updated DATETIME DEFAULT NULL,
  PRIMARY KEY (id),
  KEY IX_forecast_device_time (id_device, time)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE forecast_parameters (
  id_forecast INT UNSIGNED NOT NULL,
  address INT UNSIGNED NOT NULL,
  value FLOAT NOT NULL,
  PRIMARY KEY (id_forecast, address)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE forecast_result (
  id_forecast INT UNSIGNED NOT NULL,
  id_type INT DEFAULT NULL,
  state INT NOT NULL,
  KEY IX_forecast_result_forecast (id_forecast)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- archive_trim_event: p0 = months kept whole, p1 = datasets kept per day (DatabaseDecimation).
CREATE TABLE event_settings (
  event_name VARCHAR(64) NOT NULL,
  p0 INT NOT NULL DEFAULT 0,
  p1 INT NOT NULL DEFAULT 0,
  PRIMARY KEY (event_name)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Stored functions

-- The root of a group's tree: the group reached by following id_parent to a group without a parent.
CREATE FUNCTION fn_GetRootGroup(group_id INT UNSIGNED) RETURNS INT UNSIGNED READS SQL DATA
RETURN (WITH RECURSIVE chain AS (
    SELECT id_group, id_parent FROM dic_group WHERE id_group = group_id
    UNION ALL
    SELECT g.id_group, g.id_parent FROM dic_group g INNER JOIN chain c ON g.id_group = c.id_parent)
  SELECT id_group FROM chain WHERE id_parent IS NULL LIMIT 1);

-- Update time of an upserted distributed value: new_time when the value changed, else the old time.
CREATE FUNCTION fn_SwitchTime(old_value DOUBLE, new_value DOUBLE, old_time DATETIME, new_time DATETIME)
RETURNS DATETIME DETERMINISTIC
RETURN IF(old_value <=> new_value, old_time, new_time);
