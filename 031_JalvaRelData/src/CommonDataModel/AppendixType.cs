/*
 * Tells Appendix subclasses apart: WaveformAppendix reports Waveform, WaveformAppendixSync reports
 * WaveformSync.
 */
namespace JalvaRel.Data.CommonDataModel
{
    public enum AppendixType
    {
        Waveform,
        WaveformSync
    }
}
