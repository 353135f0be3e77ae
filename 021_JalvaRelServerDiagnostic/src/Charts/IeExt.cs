/*
 * Adds a ForAll extension that runs an action on each item of a sequence, in enumeration order.
 */
using System;
using System.Collections.Generic;

namespace JalvaRel.Server.Diagnostic.Charts
{
	internal static class IeExt
	{
		public static void ForAll<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
			{
				action(item);
			}
		}
	}
}
