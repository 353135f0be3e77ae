/*
 * Exposes a device id and a lookup that returns a named setting through an out string.
 */
namespace RENVITOR.Data
{
    public interface IDeviceInfo
    {
        string Id { get; }
        bool GetSetting(string key, out string value);
    }
}
