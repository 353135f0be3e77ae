// Stand-in for IEC61850.Client.IedConnectionState of the libiec61850 C# wrapper.
namespace IEC61850.Client
{
    public enum IedConnectionState
    {
        IEDCONNECTION_STATE_CLOSED = 0,
        IEDCONNECTION_STATE_CONNECTING = 1,
        IEDCONNECTION_STATE_CONNECTED = 2,
        IEDCONNECTION_STATE_CLOSING = 3
    }
}
