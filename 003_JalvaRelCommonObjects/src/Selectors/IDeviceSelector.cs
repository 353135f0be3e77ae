/*
 * Shows a device selector with an owner and title, returning a Device.
 */
namespace JalvaRel.CommonObjects.Selectors
{
    public interface IDeviceSelector
    {
        Device ShowSelector(object owner, string customTitle);
    }
}
