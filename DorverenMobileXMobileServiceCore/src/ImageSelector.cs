/*
 * Maps a fixed set of command and demo codes to image file names, and returns null for any other
 * code.
 */
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core
{
    public class ImageSelector
    {
        public static string GetImage(string code)
        {
            string image = null;

            // There is no default branch, so a null or unknown code skips every case and image
            // stays null. String cases match exactly, so "DemoTyre" gives
            // "demoPartImage-Tire-60x60.png" while "demoTyre" gives null.
            switch (code)
            {
                case "AcceptCommand":
                    image = "AcceptCommand.png";
                    break;
                case "EditCommand":
                    image = "EditCommand.png";
                    break;
                case "DemoCompressor":
                    image = "demoPartImage-Compressor-60x60.png";
                    break;
                case "DemoCondensor":
                    image = "demoPartImage-Condenser-60x60.png";
                    break;
                case "DemoHeadLight":
                    image = "demoPartImage-Headlamp-60x60.png";
                    break;
                case "DemoTyre":
                    image = "demoPartImage-Tire-60x60.png";
                    break;
                case "DemoLocation":
                    image = "demoLocation-Image-1-300x300.png";
                    break;
                case "DemoTopSerial":
                    image = "demoGroupImage-Truck1-80x80.png";
                    break;
            }
            return image;
        }
    }
}
