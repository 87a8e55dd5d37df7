/*
 * Renders PassiveEntry as an entry that is not focusable, so it shows no keyboard, and instead
 * reports taps to the element's EntryTapped. On top of the MXEntryRenderer setup, it reserves
 * blank space at the right end of the field with an invisible drawable.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Droid;
using System;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(PassiveEntry), typeof(PassiveEntryRenderer))]
namespace Dorveren.MobileX.MobileService.Droid
{
    public class PassiveEntryRenderer : MXEntryRenderer
    {
        public PassiveEntryRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null && Control != null)
            {

                Control.Focusable = false;

                Control.Click += Control_Click;

                var control = Control;
                if (control != null)
                {
                    var horizontalMarginDrawable = new ColorDrawable(new Color(0, 0, 0));
                    // SetCompoundDrawables uses the drawable's own bounds, so they are set here.
                    // Density is cast to int before the multiplication, so a density of 2.75 gives
                    // 2 * 32 = 64 pixels of width.
                    horizontalMarginDrawable.SetBounds(0, 0, (int)Resources.DisplayMetrics.Density * 32, 1);
                    horizontalMarginDrawable.Alpha = 0;
                    control.SetCompoundDrawables(null, null, horizontalMarginDrawable, null);
                }
            }
        }

        private void Control_Click(object sender, EventArgs e)
        {
            ((PassiveEntry)Element).EntryTapped();
        }
    }
}
