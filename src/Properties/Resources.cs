using System.Drawing;

namespace TelleBex.Properties
{
    /// <summary>
    /// The component and panel bitmaps. Their artwork is not in the repository, so each one is a
    /// blank 24×24 placeholder. Off Windows System.Drawing throws PlatformNotSupportedException,
    /// which the callers catch where they draw icons.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap ObmetraMainIcon => Blank();
        internal static Bitmap ObmetraETOIcon => Blank();
        internal static Bitmap StylerIcon => Blank();
        internal static Bitmap RunnerIcon => Blank();

        private static Bitmap Blank() => new Bitmap(24, 24);
    }
}
