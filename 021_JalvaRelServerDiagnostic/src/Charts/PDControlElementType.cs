/*
 * Enumerates three element types, PRPD, Control3D and PDH, implicitly numbered 0, 1 and 2.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
	public enum PDControlElementType
	{
		PRPD,
		Control3D,
		PDH
	}
}
