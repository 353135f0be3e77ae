/*
 * Delegate type for events passing DALNORIOWaveformEventArgs, which WaveformGroupHandler.Append
 * also receives.
 */
namespace DALNORIO.Data
{
    public delegate void DALNORIOWaveformEventHandler(object sender, DALNORIOWaveformEventArgs e);
}
