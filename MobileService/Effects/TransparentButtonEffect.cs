using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Effects
{
    /// <summary>
    /// Makes a button flat and borderless, sized to its text.
    /// </summary>
    public class TransparentButtonEffect : RoutingEffect
    {
        public TransparentButtonEffect() : base("Dorveren.TransparentButtonEffect")
        {
        }
    }
}
