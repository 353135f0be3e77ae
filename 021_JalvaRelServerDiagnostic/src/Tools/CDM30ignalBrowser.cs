/*
 * CDM-30 browser that inherits everything from CDM-15, including Start 4225, and changes only the
 * reported DeviceType.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    using JalvaRel.CommonObjects;
    using JalvaRel.CommonObjects.Selectors;
    using MySql.Data.MySqlClient;

    public class CDM30ignalBrowser : CDM15ignalBrowser
    {
        public override string DeviceType => "CDM-30";


    }
}
