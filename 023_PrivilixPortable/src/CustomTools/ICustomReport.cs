namespace Privilix.Portable.CustomTools
{
    /// <summary>
    /// Marks a tool that builds a report of the device's measurements (CustomToolsProcessor.GetReport
    /// finds it among the tools of a device type).
    /// </summary>
    public interface ICustomReport : ICustomTools
    {
    }
}
