/*
 * Holds one device's poll timing and Modbus I/O counters, and converts them to and from a single
 * line of fields joined by "##". ToText writes id, start time, reply time and, only when Modbus is
 * set, eight counters; Parse reads the same positions back.
 */
using JalvaRel.Data;
using Modbus;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaRel.Server
{
    public class ServerStatistics
    {
        /// <summary>
        /// Day first, no separators and no milliseconds, so a parsed Started loses its sub-second
        /// part.
        /// </summary>
        const string TIMEFORMAT = "ddMMyyyyHHmmss";

        public ServerStatistics(uint deviceId)
        {
            this.DeviceId = deviceId;
            this.Started = DateTime.Now;
        }

        public uint DeviceId { get; set; }

        public IOStatistics Modbus { get; set; }
        public DateTime Started { get; set; }

        public string TimeString => Started.ToLongTimeString();

        /// <summary>
        /// Reply time in seconds before rounding, e.g. ReplyMs 2500 gives 2.5.
        /// </summary>
        public double Duration => (ReplyMs / 1000.0).SmartRound();

        public int ReplyMs { get; set; }

        public string ToText()
        {
            // A null Modbus leaves the trailing "##", so Parse sees an empty fourth field and
            // leaves Modbus null.
            string text = $"{DeviceId}##{Started.ToString(TIMEFORMAT)}##{ReplyMs}##";
            if(Modbus == null)
            {
                return text;
            }

            // CommonExceprionCount is written at both the sixth and ninth positions.
            return text + $"{Modbus.Sent}##{Modbus.Received}##{Modbus.CommonExceprionCount}##{Modbus.MasterBusyExceprionCount}##{Modbus.SlaveBusyExceprionCount}##{Modbus.CommonExceprionCount}##{Modbus.MaxReact}##{Modbus.MinReact}";
        }

        /// <summary>
        /// Returns false when the index is past the end or the trimmed field is empty; the catch
        /// turns a null array into false.
        /// </summary>
        static bool Get(string[] lines, int index, out string text)
        {
            text = null;
            try
            {
                if (index >= lines.Length)
                {
                    return false;
                }

                text = lines[index].Trim();
                if (string.IsNullOrEmpty(text))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sent bytes in KiB before rounding, e.g. 2048 bytes gives 2; zero when there are no
        /// Modbus counters.
        /// </summary>
        public double S => Modbus != null ? (Modbus.Sent / 1024.0).SmartRound() : 0;

        public double R => Modbus != null ? (Modbus.Received / 1024.0).SmartRound() : 0;

        /// <summary>
        /// Not written by ToText nor read by Parse.
        /// </summary>
        public int Received { get; set; }

        /// <summary>
        /// KiB per second over the reply time, e.g. 4096 bytes sent over 2000 ms gives 2; with
        /// ReplyMs 0 the division yields infinity, or NaN when nothing was sent, before rounding.
        /// </summary>
        public double? SpeedS => Modbus == null ? null : (Modbus.Sent / 1024.0 / (ReplyMs / 1000.0)).SmartRound();

        public double? SpeedR => Modbus == null ? null : (Modbus.Received / 1024.0 / (ReplyMs / 1000.0)).SmartRound();

        /// <summary>
        /// Returns null when the first field is missing or blank; a field that is present but not
        /// numeric makes Convert or ParseExact throw, which this method does not catch.
        /// </summary>
        public static ServerStatistics Parse(string text)
        {
            string[] lines = Regex.Split(text, "##");
            string temp = null;
            if (Get(lines, 0, out temp))
            {
                ServerStatistics statistics = new ServerStatistics(Convert.ToUInt32(temp));

                if(Get(lines, 1, out temp))
                {
                    statistics.Started = DateTime.ParseExact(temp, TIMEFORMAT, CultureInfo.InvariantCulture);
                }

                if (Get(lines, 2, out temp))
                {
                    statistics.ReplyMs = Convert.ToInt32(temp);
                }

                // Counters are read only when the fourth field is present; later missing fields
                // keep their defaults.
                if (Get(lines, 3, out temp))
                {
                    statistics.Modbus = new IOStatistics();
                    statistics.Modbus.Sent = Convert.ToInt32(temp);
                    if (Get(lines, 4, out temp))
                    {
                        statistics.Modbus.Received = Convert.ToInt32(temp);
                    }

                    if (Get(lines, 5, out temp))
                    {
                        statistics.Modbus.CommonExceprionCount = Convert.ToInt32(temp);
                    }

                    if (Get(lines, 6, out temp))
                    {
                        statistics.Modbus.MasterBusyExceprionCount = Convert.ToInt32(temp);
                    }

                    if (Get(lines, 7, out temp))
                    {
                        statistics.Modbus.SlaveBusyExceprionCount = Convert.ToInt32(temp);
                    }

                    if (Get(lines, 8, out temp))
                    {
                        // Reads CommonExceprionCount again from the ninth field, overwriting the
                        // sixth; text from ToText holds the same value in both.
                        statistics.Modbus.CommonExceprionCount = Convert.ToInt32(temp);
                    }

                    if (Get(lines, 9, out temp))
                    {
                        statistics.Modbus.MaxReact = Convert.ToInt32(temp);
                    }

                    if (Get(lines, 10, out temp))
                    {
                        statistics.Modbus.MinReact = Convert.ToInt32(temp);
                    }
                }

                return statistics;
            }

            return null;
        }
    }
}
