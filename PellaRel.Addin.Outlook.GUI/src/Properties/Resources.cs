using System.Drawing;

namespace PellaRel.Addin.Outlook.GUI.Properties
{
    /// <summary>
    /// Images embedded in the add-in assembly (Resources folder of the GUI part).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The busy animation (a GIF). Each read gives a new bitmap; its stream stays open, as GDI+
        /// reads the frames from it while animating.
        /// </summary>
        internal static Bitmap loader
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("PellaRel.Addin.Outlook.GUI.Resources.loader.gif")); }
        }
    }
}
