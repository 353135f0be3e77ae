// Stand-in for Modbus.Message.UserStrFunctionData of the NModbus4 fork: the text reply of user function 71
// (the bytes of the device's answer, e.g. "DEVICETYPE GISDM;").
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Modbus.Message
{
    public class UserStrFunctionData : Collection<byte>
    {
        public UserStrFunctionData(IEnumerable<byte> data)
            : base(data.ToList())
        {
        }

        public byte[] CustomDataArray => this.ToArray();
    }
}
