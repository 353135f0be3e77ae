/*
 * Three phase labels, A, B and C, implicitly numbered 0, 1 and 2.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
	public enum PolarPrpdAreaPhase
	{
		A,
		B,
		C
	}
}
