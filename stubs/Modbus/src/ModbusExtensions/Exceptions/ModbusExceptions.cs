// Stand-in for the namespace ModbusExtensions.Exceptions of the NModbus4 fork: callers import it but call none of its members.
namespace ModbusExtensions.Exceptions
{
    public static class ModbusExceptions
    {
    }
}
