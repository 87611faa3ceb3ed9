using System.Drawing;

namespace RaltaDor.Properties
{
    /// <summary>
    /// The images embedded in the program: placeholder arrows for the Back and Forward buttons,
    /// with magenta as their transparent colour.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap larr => Load("larr.bmp");

        internal static Bitmap larrdis => Load("larrdis.bmp");

        private static Bitmap Load(string name) =>
            new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("RaltaDor.Properties." + name));
    }
}
