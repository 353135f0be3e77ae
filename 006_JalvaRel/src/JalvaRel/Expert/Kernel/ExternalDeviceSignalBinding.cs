namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Says that signal key Value of subsystem SubsystemKey, run for device SourceDeviceKey, is read from
    /// device TargetDeviceKey (of type TargetDeviceType).
    /// </summary>
    public sealed class ExternalDeviceSignalBinding
    {
        public string SubsystemKey { get; set; }

        public string Value { get; set; }

        public long SourceDeviceKey { get; set; }

        public string TargetDeviceType { get; set; }

        public long TargetDeviceKey { get; set; }
    }
}
