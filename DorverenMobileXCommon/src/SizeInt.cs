namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// A width and height in whole pixels.
    /// </summary>
    public class SizeInt
    {
        public SizeInt(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}
