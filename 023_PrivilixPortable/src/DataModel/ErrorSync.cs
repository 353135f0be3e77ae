using System;

namespace Privilix.Portable.DataModel
{
    public class ErrorSyncErrorEventArgs : EventArgs
    {
        #region Constructors

        public ErrorSyncErrorEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        #endregion

        #region Properties

        public Exception Exception { get; private set; }

        #endregion
    }

    /// <summary>
    /// One shared instance is exposed through Factory. Subscribers on Factory see only errors
    /// raised through Factory, not through other instances.
    /// </summary>
    public class ErrorSync
    {
        #region Private Static Fields

        private static readonly ErrorSync factory = new ErrorSync();

        #endregion

        public static ErrorSync Factory
        {
            get { return factory; }
        }

        /// <summary>
        /// Raised when an error occurs while reading data.
        /// </summary>
        public event ErrorSyncErrorEventHandler DataReadError;

        #region Public Methods

        /// <summary>
        /// Raises the data read error event.
        /// </summary>
        /// <param name="exc">the exception that occurred while reading data</param>
        public virtual void OnDataReadError(Exception exc)
        {
            // Handlers run synchronously on the caller's thread. With no subscribers the error is
            // dropped and not rethrown.
            DataReadError?.Invoke(this, new ErrorSyncErrorEventArgs(exc));
        }

        #endregion
    }
}
