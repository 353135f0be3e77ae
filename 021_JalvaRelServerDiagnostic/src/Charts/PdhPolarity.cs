/*
 * Uses explicit int values 0 to 3, so stored or indexed numbers stay stable if members are
 * reordered.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
	public enum PdhPolarity : int
	{
		Pos = 0,
		Neg = 1,
		Sum = 2,
		All = 3
	}
}
