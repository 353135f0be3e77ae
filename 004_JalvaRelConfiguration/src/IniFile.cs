namespace JalvaRel.Configuration
{
    /// <summary>
    /// An .ini settings file of the native setup tools.
    /// </summary>
    public class IniFile
    {
        public IniFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
