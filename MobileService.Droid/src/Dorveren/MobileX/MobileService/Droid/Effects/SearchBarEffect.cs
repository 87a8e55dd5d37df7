/*
 * Exported as SearchBarEffect, this hides the magnifier icon inside a native SearchView. It looks
 * up the framework's search_mag_icon id and gives that image zero-size layout parameters. A
 * non-SearchView control, a missing id or a view that is not an ImageView is skipped. Detaching
 * does nothing, so the icon stays hidden.
 */
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportEffect(typeof(Dorveren.MobileX.MobileService.Droid.effects.SearchBarEffect), "SearchBarEffect")]
namespace Dorveren.MobileX.MobileService.Droid.effects
{
    /// <summary>
    /// Android Platform Effect for Search bar
    /// </summary>
    public class SearchBarEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            var control = Control as SearchView;
            if (control != null)
            {
                int magId = control.Resources.GetIdentifier("android:id/search_mag_icon", null, null);
                // GetIdentifier returns 0 when no such resource exists.
                if (magId > 0)
                {
                    var magImage = control.FindViewById(magId) as ImageView;
                    if (magImage != null)
                    {
                        magImage.LayoutParameters = new LinearLayout.LayoutParams(0, 0);
                    }
                }
            }
        }

        protected override void OnDetached()
        {
        }
    }
}
