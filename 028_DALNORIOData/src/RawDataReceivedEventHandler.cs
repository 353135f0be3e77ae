/*
 * Delegate type for handlers given raw received bytes and their StackCommand.
 */
using PDUnit.Communication;

namespace DALNORIO.Data
{
    public delegate void RawDataReceivedEventHandler(object sender, byte[] rawData, StackCommand command);
}
