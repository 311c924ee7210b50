using System.Drawing;

namespace scBleTray.Properties
{
    /// <summary>
    /// The tray's resources. The splash picture is a blank (white) placeholder drawn in code: no
    /// image file is kept in the sources. It has the size of the splash window.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// A new picture at each call, as the designer's resource getters give a new object each
        /// time.
        /// </summary>
        internal static Bitmap splash
        {
            get
            {
                Bitmap image = new Bitmap(400, 400);
                using (Graphics g = Graphics.FromImage(image))
                    g.Clear(Color.White);
                return image;
            }
        }
    }
}
