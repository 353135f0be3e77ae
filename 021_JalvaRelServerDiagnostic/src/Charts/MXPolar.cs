/*
 * Byte-backed enumeration of three values, Pos, Neg and Invariant, numbered 0 to 2.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
	public enum MXPolar : byte
	{
		Pos,
		Neg,
		Invariant,
	}
}
