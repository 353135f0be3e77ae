/*
 * Reader contract: CanRead tests a device type, and ReadRenge reads data between two times, given
 * a Dispatcher.
 */
using JalvaRel.IO;
using System;
using System.Linq;
using System.Windows.Threading;

namespace Privilix.Portable.CustomReaders
{
    public interface ICustomReader
    {
        bool CanRead(IDeviceType type);

        void ReadRenge(Dispatcher dispatcher, IDeviceType type, DateTime from, DateTime to);
    }
}
