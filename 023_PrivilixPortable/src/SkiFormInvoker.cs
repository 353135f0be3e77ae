/*
 * Delegate that takes a byte array and returns an int.
 */
namespace Privilix.Portable
{
    public delegate int SkiFormInvoker(byte[] data);
}
