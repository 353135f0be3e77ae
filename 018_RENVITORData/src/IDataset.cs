/*
 * Describes a data item that reports the channel it came from and its time.
 */
using System;

namespace RENVITOR.Data
{
    public interface IDataset
    {
        int SourceChannel { get; }
        DateTime Time { get; }
    }
}
