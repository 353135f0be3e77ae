namespace JalvaRel.Data
{
    /// <summary>
    /// A converter plug-in of the application's data (CustomConverteerPluginManager finds them in the application
    /// folder); the application tells only whether any is installed.
    /// </summary>
    public interface ICustomConverterPlugin
    {
    }
}
