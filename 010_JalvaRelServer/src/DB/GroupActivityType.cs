/*
 * Two-valued enum with Equal fixed at 0 and NotEqual at 1.
 */
using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.Server.Cable;

using netExtensionLib.Sql;

namespace JalvaRel.Server.DB
{
    public enum GroupActivityType
    {
        Equal = 0,
        NotEqual = 1
    }
}
