using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Theme
{
    /// <summary>
    /// Colors the renderers use.
    /// </summary>
    public static class ColorDefinitions
    {
        public static class TextColors
        {
            /// <summary>
            /// Text of a disabled input: black at 38% opacity.
            /// </summary>
            public static readonly Color DisabledInputColor = Color.FromRgba(0, 0, 0, 0.38);
        }
    }
}
