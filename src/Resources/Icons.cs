using System.Drawing;

namespace LorviVex.Resources
{
    /// <summary>
    /// Component icons, read from the PNGs embedded in the plug-in.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// 24x24 component icon (blank placeholder art).
        /// </summary>
        public static Bitmap LorviVex => new Bitmap(typeof(Icons).Assembly.GetManifestResourceStream("LorviVex.Resources.LorviVex.png"));
    }
}
