// Stand-in for IEC61850.Client.MmsConnection of the libiec61850 C# wrapper (the MMS layer under an IedConnection).
namespace IEC61850.Client
{
    public class MmsConnection
    {
        internal MmsConnection(IedConnection connection)
        {
            Connection = connection;
        }

        public IedConnection Connection { get; }
    }
}
