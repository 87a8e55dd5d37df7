using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Effects
{
    /// <summary>
    /// Hides the search bar's magnifier icon.
    /// </summary>
    public class SearchBarEffect : RoutingEffect
    {
        public SearchBarEffect() : base("Dorveren.SearchBarEffect")
        {
        }
    }
}
