// Stand-in for Modbus.Message.UserBinFunctionData of the NModbus4 fork: the binary reply of user function 72. The
// device answers with the request's command, parameter 1, parameter 2 and the payload length (four 16-bit values,
// high byte first), then the payload: so the payload starts at byte 8.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Modbus.Message
{
    public class UserBinFunctionData : Collection<byte>
    {
        public UserBinFunctionData(IEnumerable<byte> data)
            : base(data.ToList())
        {
        }
    }
}
