/*
 * One page of the TDMM3V2 menu. IndexText shows Index one-based with a parenthesis, so Index 0
 * gives "1)".
 */
using System.Windows.Controls;

namespace JalvaRel.Devices.TDMM3V2
{
	public class MenuElement
	{
		public string IndexText { get => $"{Index + 1})"; }
		public int Index { get; set; }
		public string Name { get; set; }
		public UserControl Control { get; set; }
	}
}
