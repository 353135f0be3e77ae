// Stand-in for the namespace Modbus.Extensions.StandardRegisters of the NModbus4 fork: callers import it but call none of its members.
namespace Modbus.Extensions.StandardRegisters
{
    public static class StandardRegisters
    {
    }
}
