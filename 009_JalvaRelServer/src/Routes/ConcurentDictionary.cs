/*
 * Declares an empty class in the routes namespace, with no members.
 */
namespace JalvaRel.Server.Routes
{
    class ConcurentDictionary
    {
    }
}
