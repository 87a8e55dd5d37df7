using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Effects
{
    /// <summary>
    /// Makes an entry take capitals only.
    /// </summary>
    public class EntryCapitalizeKeyboardEffect : RoutingEffect
    {
        public EntryCapitalizeKeyboardEffect() : base("Dorveren.EntryCapitalizeKeyboardEffect")
        {
        }
    }
}
