/*
 * Registers an ElmerixDatPdHandler with DefaultHandlers in the static constructor, which runs
 * before Check's first access, so Check both triggers registration and confirms it.
 */
using System.Linq;
using JalvaRel.Data;
using JalvaRel.Server.ExtendedPDHandlers;

namespace JalvaRel.Server
{
    public static class DefaultHandlersExtended
    {
        static DefaultHandlersExtended()
        {
            DefaultHandlers.AddHandler(new ElmerixDatPdHandler());
        }
        
        public static bool Check()
        {
            return DefaultHandlers.Items.Values.OfType<ElmerixDatPdHandler>().Any();
        }
    }
}
