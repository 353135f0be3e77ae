using JalvaRel.IO.OnlineTest;
using netExtensionLib.Xml;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// The online test settings being edited, as their XML text; Apply reads the text back (a wrong
    /// text throws and nothing changes) and saves the settings to their file.
    /// </summary>
    public class OnlineTestSettingsWindowViewModel
    {
        private readonly string _path;

        public OnlineTestSettingsWindowViewModel(OnlineTestSettings settings, string path)
        {
            _path = path;
            Settings = settings;
            Text = (settings ?? new OnlineTestSettings()).StringSerializeAs();
        }

        public OnlineTestSettings Settings { get; private set; }

        public string Text { get; set; }

        public void Apply()
        {
            var settings = Text.StringDeserializeAs<OnlineTestSettings>();
            if (!string.IsNullOrEmpty(_path))
            {
                settings.FileSerializeAs(_path);
            }
            Settings = settings;
        }
    }
}
