/*
 * Checkable channel entry whose display name joins the localized Channel text with the zero-based
 * Number plus one.
 */
using System.Collections.Concurrent;
using MIConvexHull;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public class PolarChannel
	{
		public int Number { get; set; }

		public string Name => $"{Resources.Channel} {Number + 1}";

		public bool IsChecked { get; set; }
	}

}
