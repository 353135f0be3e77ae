namespace JalvaRel.Configuration
{
    /// <summary>
    /// Outcome of IDeviceConfigurationPlugin.Show: 1 when the settings were accepted (and written into the
    /// caller's buffer), 0 otherwise.
    /// </summary>
    public class ConfigurationResult
    {
        public int DialogResult { get; set; }
    }
}
