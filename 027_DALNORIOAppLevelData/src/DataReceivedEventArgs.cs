/*
 * Wraps one IProviderData value as event arguments, set at construction and read-only afterwards.
 */
using System;

namespace DALNORIO.AppLevel.Data
{
    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(IProviderData data)
        {
            this.Data = data;
        }

        public IProviderData Data { get; }
    }
}
