namespace PriviTro.Properties {

    // Strongly typed access to Properties/Resources.resx (as Visual Studio's generator writes it).
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("PriviTro.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap PbImage1 {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("PbImage1"))); }
        }
    }
}
