/*
 * Pairs a timestamp with a payload and compares entries only by Time, which lets List.Sort in
 * ContinuousLog.Select order them chronologically.
 */
using System;

namespace DALNORIO.Data
{
    public struct ContinuousLogEntry<T> : IComparable<ContinuousLogEntry<T>>
    {        
        public ContinuousLogEntry(DateTime time, T data)
        {
            Time = time;
            Data = data;
        }

        public DateTime Time { get; set; }
        public T Data { get; set; }

        public int CompareTo(ContinuousLogEntry<T> other)
        {
            return Time.CompareTo(other.Time);
        }
    }
}
