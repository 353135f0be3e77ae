/*
 * Int-backed waveform kinds Current, Base and Dynamic, implicitly numbered 0 to 2.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
	public enum DLinWaveformType : int
	{
		Current,
		Base,
		Dynamic
	}
}
