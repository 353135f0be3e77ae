// Stand-in for IEC61850.Client.IedConnectionException of the libiec61850 C# wrapper.
using System;

namespace IEC61850.Client
{
    public class IedConnectionException : Exception
    {
        public IedConnectionException(string message)
            : base(message)
        {
        }
    }
}
