/*
 * Three data loading modes, F73OneByOne, Dimloc and Route, numbered 0 to 2.
 */
namespace Privilix.Portable.DataModel
{
    public enum DataLoadingMode
    {
        F73OneByOne,
        Dimloc,
        Route
    }
}
