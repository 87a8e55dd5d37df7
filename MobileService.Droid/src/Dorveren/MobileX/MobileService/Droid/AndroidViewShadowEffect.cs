/*
 * Applies an Android elevation shadow to a Forms element as a platform effect. On attach it uses
 * the native control, or the container when there is none, and finds the element's shared
 * ViewShadowEffect to read the elevation. It sets that elevation only on API 21 and later. Any
 * exception is written to debug output instead of being thrown.
 */
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using ADrawable = Android.Graphics.Drawables.Drawable;
using Android.Graphics.Drawables;
using Android.Graphics;
using System.Linq;
using System;
using Dorveren.MobileX.MobileService.Effects;
using Android.Content;
using Android.OS;
using View = Android.Views.View;

[assembly: Xamarin.Forms.ExportEffect(typeof(Dorveren.MobileX.MobileService.Droid.AndroidViewShadowEffect), "ViewShadowEffect")]
namespace Dorveren.MobileX.MobileService.Droid
{
    public class AndroidViewShadowEffect : PlatformEffect
    {

        protected override void OnAttached()
        {
            try
            {
                AView view = null;
                if (Control != null)
                {
                    view = Control;
                }
                else
                {
                    view = Container;
                }
                var viewShadowEffect = (ViewShadowEffect)Element.Effects.FirstOrDefault(e => e is ViewShadowEffect);
                if (viewShadowEffect != null)
                {


                    // View.Elevation exists only from API 21, so older devices get neither a
                    // shadow nor the call.
                    if ((int)Build.VERSION.SdkInt >= 21)
                    {
                        view.Elevation = viewShadowEffect.Elevation;

                    }
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("You can not apply shadow effect on "
                    + $"{Element?.GetType().Name}. Exception: {ex.Message}");
            }
            
        }

        protected override void OnDetached()
        {
        }
    }
}
