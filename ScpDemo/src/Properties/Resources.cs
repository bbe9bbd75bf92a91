/*
 * Loads images from the assembly's embedded resources on each access.
 */
using System.Drawing;
using System.Resources;

namespace ScpClient.Properties
{
    /// <summary>
    /// The images of Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager _resources = new ResourceManager(typeof(Resources));

        internal static Bitmap Disconnect
        {
            // A missing name gives null, which the cast passes through.
            get { return (Bitmap)_resources.GetObject("Disconnect"); }
        }
    }
}
