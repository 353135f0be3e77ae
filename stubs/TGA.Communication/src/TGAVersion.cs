// Stand-in for TGA.Communication.TGAVersion: the analyser firmware generation the reader speaks to.
namespace TGA.Communication
{
    public enum TGAVersion
    {
        v1 = 1,
        Latest = v1
    }
}
