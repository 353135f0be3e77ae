/*
 * Holds one sample as an amplitude value and a phase value.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
public class PrpdData
{
	public double Amp
	{
		get;
		set;
	}
	public double Phase
	{
		get;
		set;
	}
}
}
