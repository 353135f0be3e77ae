/*
 * A display item pairing a name with a number and a font weight, Normal by default. Its text is
 * only the name.
 */
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Charts
{
	class NameAndIndex
	{
		public string Name { get; set; }

		public int Number { get; set; }

		private FontWeight _weight = FontWeights.Normal;

		public FontWeight Weight
		{
			get { return _weight; }
			set { _weight = value; }
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
