using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Effects
{
    /// <summary>
    /// Gives a view a shadow; the platform effect applies Elevation to the native view.
    /// </summary>
    public class ViewShadowEffect : RoutingEffect
    {
        public ViewShadowEffect() : base("Dorveren.ViewShadowEffect")
        {
        }

        public float Elevation { get; set; }
    }
}
