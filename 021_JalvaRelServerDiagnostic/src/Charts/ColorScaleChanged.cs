/*
 * Declares the handler type for color scale changes, carrying ColorScaleChangedEventArgs.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
	public delegate void ColorScaleChangedEventHandler(object sender, ColorScaleChangedEventArgs e);
}
