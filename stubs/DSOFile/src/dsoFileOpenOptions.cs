// Stand-in for DSOFile.dsoFileOpenOptions (DSOFile COM component, not served): the open option 023 passes.
namespace DSOFile
{
    public enum dsoFileOpenOptions
    {
        dsoOptionDefault = 0,
    }
}
