/*
 * CDM-45 browser that is identical to CDM-30 except for its measurement address base.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    using JalvaRel.CommonObjects;
    using JalvaRel.CommonObjects.Selectors;
    using MySql.Data.MySqlClient;

    public class CD45ignalBrowser : CDM30ignalBrowser
    {
        /// <summary>
        /// Example: channel 2 maps to address 5225 + 2*50 = 5325.
        /// </summary>
        protected override int Start => 5225;   
        public override string DeviceType => "CDM-45";


    }
}
