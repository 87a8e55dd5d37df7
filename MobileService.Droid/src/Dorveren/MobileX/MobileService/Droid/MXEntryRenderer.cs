/*
 * Extends the stock Entry renderer for MXEntry. Text colour follows IsEnabled, and the shared
 * control receives delegates that set and read the native cursor position. When the EditText loses
 * focus, the renderer calls the element's OnLostFocus. The focus handler is removed from the
 * control when the element is replaced.
 */
using System.ComponentModel;
using Android.Content;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Theme;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using MXEntry = Dorveren.MobileX.MobileService.Controls.MXEntry;

[assembly: ExportRenderer(typeof(MXEntry), typeof(Dorveren.MobileX.MobileService.Droid.MXEntryRenderer))]

namespace Dorveren.MobileX.MobileService.Droid
{
    public class MXEntryRenderer : EntryRenderer
    {
        public MXEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null && Control != null)
            {
                Control.FocusChange -= Control_FocusChange;
            }

            if (e.NewElement != null && Control != null)
            {
                SetColors();
                ((MXEntry)e.NewElement).SetCurserPostionAction = (pos) => { Control.SetSelection(pos); };
                ((MXEntry)e.NewElement).GetCurserPostionAction = () => { return Control.SelectionStart; };
                Control.FocusChange += Control_FocusChange;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(sender, args);
            if (args.PropertyName == MXEntry.IsEnabledProperty.PropertyName)
            {
                SetColors();
            }
        }

        private void SetColors()
        {
            if (Element.IsEnabled)
            {
                Control.SetTextColor(Element.TextColor.ToAndroid());
            }
            else
            {
                // A disabled entry uses the theme's disabled input colour instead of the element's
                // TextColor.
                Control.SetTextColor(ColorDefinitions.TextColors.DisabledInputColor.ToAndroid());
            }
        }

        private void Control_FocusChange(object sender, Android.Views.View.FocusChangeEventArgs e)
        {
            if (!e.HasFocus)
            {
                ((MXEntry)Element).OnLostFocus();
            }
        }
    }
}
