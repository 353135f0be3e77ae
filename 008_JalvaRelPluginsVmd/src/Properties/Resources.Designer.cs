namespace JalvaRel.Plugins.Vmd.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("JalvaRel.Plugins.Vmd.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        ///   Looks up a localized string similar to мкФ.
        /// </summary>
        public static string mkF {
            get { return ResourceManager.GetString("mkF", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to нФ.
        /// </summary>
        public static string nF {
            get { return ResourceManager.GetString("nF", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to пФ.
        /// </summary>
        public static string pF {
            get { return ResourceManager.GetString("pF", resourceCulture); }
        }
    }
}
