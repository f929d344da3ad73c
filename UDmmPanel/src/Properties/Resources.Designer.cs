namespace UDmmPanel.Properties {
    using System;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("UDmmPanel.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static System.Drawing.Bitmap all {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("all", resourceCulture))); }
        }

        internal static System.IO.UnmanagedMemoryStream beep {
            get { return ResourceManager.GetStream("beep", resourceCulture); }
        }

        internal static System.Drawing.Bitmap wnd {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("wnd", resourceCulture))); }
        }
    }
}
