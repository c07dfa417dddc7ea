/*
 * Draws a 640×480 logo bitmap with bold gold text centered on a dark gray background.
 */
using System.Drawing;

namespace SpinnakerNET.GUI.WPFControls.Properties
{
    /// <summary>
    /// The control's resources: the logo shown while no camera image is displayed.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap logo
        {
            get
            {
                // Each read builds a new bitmap, which the caller owns; the drawing objects are
                // disposed before it is returned.
                var logo = new Bitmap(640, 480);
                using (var graphics = Graphics.FromImage(logo))
                using (var font = new Font(FontFamily.GenericSansSerif, 48, FontStyle.Bold))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    graphics.Clear(Color.FromArgb(45, 45, 48));
                    graphics.DrawString("Spinnaker", font, Brushes.Gold, new RectangleF(0, 0, logo.Width, logo.Height), format);
                }
                return logo;
            }
        }
    }
}
