/*
 * Each image property builds a new 16×16 bitmap on every access, so every caller gets, and owns,
 * its own instance.
 */
using System.Drawing;

namespace Galsanor.DAS.Properties
{
    /// <summary>
    /// The program's images (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        static Bitmap blank() { return new Bitmap(16, 16); }

        internal static Bitmap expand => blank();
        internal static Bitmap collapse => blank();
        internal static Bitmap shutdown => blank();
        internal static Bitmap comPort => blank();
    }
}
