using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Effects
{
    /// <summary>
    /// Tints an entry's underline red while attached.
    /// </summary>
    public class EntryErrorEffect : RoutingEffect
    {
        public EntryErrorEffect() : base("Dorveren.EntryErrorEffect")
        {
        }
    }
}
