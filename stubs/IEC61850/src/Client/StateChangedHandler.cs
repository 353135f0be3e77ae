// Stand-in for IEC61850.Client.IedConnection.StateChangedHandler of the libiec61850 C# wrapper.
namespace IEC61850.Client
{
    public delegate void StateChangedHandler(IedConnection connection, IedConnectionState newState);
}
