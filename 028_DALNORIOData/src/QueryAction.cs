/*
 * Kind of change a query makes: update, insert or remove.
 */
namespace DALNORIO.Data
{
    public enum QueryAction
    {
        Update = 0,
        Insert = 1,
        Remove = 2,
    }
}
