using System.Windows.Media.Effects;

namespace netExtensionLib.net4.Wpf
{
    /// <summary>
    /// The colour-inverting effect of the contrast view. Its compiled pixel shader (.ps) is not in the
    /// checkout and cannot be built here, so no shader is set: the element is drawn unchanged.
    /// </summary>
    public class InvertEffect : ShaderEffect
    {
    }
}
