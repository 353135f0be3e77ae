/*
 * Defines a ushort device state with fixed values and two protocol-handler kinds.
 */
using JalvaRel.Data;
using JalvaRel.Server.DB;


namespace JalvaRel.Server.CustomProtocols
{
    public enum AstroDeviceState : ushort { Init = 0, Ready = 1, Fault = 2 }



    public enum CustomProtocolHandlerType
    {
        Default,
        ProtocolBased
    }
}
