/*
 * DeviceError handlers get either a failed read's exception or the error-register value.
 */
namespace JalvaRel.IO.Core
{
    public delegate void ReaderErrorEventHandler(object sender, ReaderErrorEventArgs e);
}
