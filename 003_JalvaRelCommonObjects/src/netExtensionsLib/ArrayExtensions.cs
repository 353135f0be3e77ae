using System;

namespace netExtensionsLib
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Position of the item in the array, or -1.
        /// </summary>
        public static int IndexOf<T>(this T[] array, T item)
        {
            return Array.IndexOf(array, item);
        }
    }
}
