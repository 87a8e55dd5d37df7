/*
 * Exported as TransparentButtonEffect, this gives the native control the theme's
 * selectableItemBackground drawable. When the control is an Android Button, it also removes
 * minimum sizes and font padding, uppercases the text, and aligns it left and vertically centered.
 * Any exception leaves the control partly or wholly unchanged. Detaching does nothing, so the
 * changes stay.
 */
using Android.App;
using Android.Util;
using Android.Widget;
using System;
using AButton = Android.Widget.Button;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportEffect(typeof(Dorveren.MobileX.MobileService.Droid.effects.AndroidTransparentButtonEffect), "TransparentButtonEffect")]
namespace Dorveren.MobileX.MobileService.Droid.effects
{
    internal class AndroidTransparentButtonEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            try
            {
                TypedValue outValue = new TypedValue();
                // The attribute is resolved through the application context's theme, and passing
                // true makes outValue carry a resource id usable by SetBackgroundResource.
                Application.Context.Theme.ResolveAttribute(Android.Resource.Attribute.SelectableItemBackground,
                    outValue, true);
                Control.SetBackgroundResource(outValue.ResourceId);
                AButton btnNative = Control as AButton;
                if (btnNative != null)
                {
                    // Both the View and TextView minimum setters are zeroed, because each keeps
                    // its own minimum and either one alone would still enforce a size.
                    btnNative.SetMinimumHeight(0);
                    btnNative.SetMinHeight(0);
                    btnNative.SetIncludeFontPadding(false);
                    btnNative.SetAllCaps(true);
                    btnNative.SetMinWidth(0);
                    btnNative.SetMinimumWidth(0);
                    btnNative.Gravity = Android.Views.GravityFlags.CenterVertical | Android.Views.GravityFlags.Left;
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void OnDetached()
        {
        }
    }
}
