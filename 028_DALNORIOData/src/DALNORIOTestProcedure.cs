/*
 * Declares an empty class with no fields, properties or methods.
 */
namespace DALNORIO.Data
{
    public class DALNORIOTestProcedure
    {
    }
}
