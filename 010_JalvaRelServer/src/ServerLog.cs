/*
 * Forwards log messages, stamped with local time, to subscribers of Message through a shared
 * Instance, but only while IsEnabled is true; when disabled, Write does nothing and no event args
 * are built.
 */
using JalvaRel.Data;
using Modbus;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalvaRel.Server
{
    public sealed class ServerLog
    {
        private static readonly ServerLog instance = new ServerLog();
        private bool _isEnabled;
        private Dictionary<uint, ServerStatistics> _statistics = new Dictionary<uint, ServerStatistics>();
        private readonly object _lock = new object();

        /// <summary>
        /// The constructor is public, so instances other than Instance can exist, each with its own
        /// subscribers and enabled flag.
        /// </summary>
        public ServerLog()
        {
        }

        public static ServerLog Instance => instance;

        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; }
        }

        public void Write(
            string message,
            ServerLogType type,
            ServerLogGroup group = ServerLogGroup.Message,
            long? device = null)
        {
            // The time is taken here, at the call, not when subscribers handle the message.
            if (IsEnabled) OnMessage(message, type, group, DateTime.Now, device);
        }

        public event ServerLogEventHandler Message;

        private void OnMessage(string message, ServerLogType type, ServerLogGroup group, DateTime time, long? device)
        {
            // IsEnabled is checked again here, and subscribers run synchronously on the caller's
            // thread.
            if (IsEnabled) Message?.Invoke(this, new ServerLogEventArgs(message, type, @group, time, device));
        }

        public void PushStatistics(uint deviceId)
        {

        }

        public void AppendStatistics(uint deviceId, IOStatistics item)
        {

        }

        public bool CanCommit { get; set; }

        public void CommitStatistics(uint deviceId)
        {
        }
    }

    /// <summary>
    /// Immutable carrier for one log entry; Device is null when the message is not tied to a
    /// device.
    /// </summary>
    public class ServerLogEventArgs : EventArgs
    {
        public ServerLogEventArgs(string message, ServerLogType type, ServerLogGroup group, DateTime time,
            long? device)
        {
            Message = message;
            Type = type;
            Group = group;
            Time = time;
            Device = device;
        }

        public long? Device { get;  }

        public DateTime Time { get;  }
        public string Message { get;  }

        public ServerLogType Type { get;  }

        public ServerLogGroup Group { get; }
    }
}
