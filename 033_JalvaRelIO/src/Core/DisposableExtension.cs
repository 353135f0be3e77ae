using System;

namespace JalvaRel.IO.Core
{
    public static class DisposableExtension
    {
        /// <summary>
        /// Disposes the item (a master, an adapter, a reader), ignoring what its Dispose throws.
        /// </summary>
        public static void TryDispose(this IDisposable item)
        {
            try
            {
                item?.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
