
namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Unlike the handler of the same name in Privilix.Portable, this one uses the argument type
    /// imported from TR60.Core.DataClasses.
    /// </summary>
    public delegate void DeviceErrorEventHandler(object sender, DeviceErrorEventArgs e);
}
