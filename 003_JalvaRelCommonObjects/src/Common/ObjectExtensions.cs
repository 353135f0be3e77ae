using System;

namespace JalvaRel.CommonObjects.Common
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Runs action on the object and returns the object, for use inside expressions.
        /// </summary>
        public static T Also<T>(this T source, Action<T> action)
        {
            action(source);
            return source;
        }
    }
}
