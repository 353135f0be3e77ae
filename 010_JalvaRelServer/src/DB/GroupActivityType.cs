using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.Server.Cable;
using RENVITOR.Extensions;

using netExtensionLib.Enums;
using netExtensionLib.Extensions;
using netExtensionLib.Math;
using netExtensionLib.Sql;
using netExtensionLib.Sql.Children;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Explicit values 0 and 1 fix the number each kind maps to.
    /// </summary>
    public enum GroupActivityType
    {
        Equal = 0,
        NotEqual = 1
    }
}
