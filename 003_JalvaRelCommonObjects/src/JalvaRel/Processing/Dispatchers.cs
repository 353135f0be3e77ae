/*
 * Defines a disposable change tracker with events for new values, new messages and ticks, plus an
 * adjustable query interval and a reset call.
 */
using System;

namespace JalvaRel.Processing
{
    public interface IChangeTracker : IDisposable
    {
        event NewValuesEventHandler NewValues;
        event NewMessagesEventHandler NewMessages;
        
        TimeSpan QueryInterval { get; set; }

        event EventHandler Tick;

        void ResetChangeTracker();
    }

    public delegate void NewValuesEventHandler(object sender, NewValuesEventArgs e);
    public delegate void NewMessagesEventHandler(object sender, NewMessagesEventArgs e);
}
