/*
 * Models a runtime measurement with no parent folder, read from a given file path whose bare file
 * name is parsed as the DateTime tick count.
 */
using System;
using System.IO;

namespace Privilix.Portable.DataModel
{
	public sealed class BlankMeasure : MeasureInfo
	{
		private string _path;

		public BlankMeasure(string fileName)
			: base(null, new DateTime(Convert.ToInt64(Path.GetFileNameWithoutExtension(fileName))), true)
		{
			this._path = fileName;
		}

		protected override string GetFileName(string extension = "ms")
		{
			return _path;
		}
	}
}
