/*
 * Handler called with the failing port and the exception it hit.
 */
using System;

namespace TCPChannel
{
    public delegate void Error(IPort sender, Exception e);
}
