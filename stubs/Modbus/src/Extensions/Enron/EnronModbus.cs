// Stand-in for the namespace Modbus.Extensions.Enron of the NModbus4 fork: callers import it but call none of its members.
namespace Modbus.Extensions.Enron
{
    public static class EnronModbus
    {
    }
}
