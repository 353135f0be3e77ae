/*
 * Extends ICustomTools with an IconSource string for the tool.
 */
namespace Privilix.Portable.CustomTools
{
    public interface ICustomToolsExtended : ICustomTools
    {
        string IconSource { get; }
    }
}
