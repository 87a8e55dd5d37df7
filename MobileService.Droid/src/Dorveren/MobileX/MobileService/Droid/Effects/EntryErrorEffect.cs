/*
 * Exported as EntryErrorEffect, this supplies the EditText tint for the base class: red while
 * attached and black once detached.
 */
using Android.Graphics;
using Android.Widget;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Xamarin.Forms.Color;

[assembly: ExportEffect(typeof(Dorveren.MobileX.MobileService.Droid.effects.EntryErrorEffect), "EntryErrorEffect")]
namespace Dorveren.MobileX.MobileService.Droid.effects
{
    internal class EntryErrorEffect : AbstractErrorEffect<EditText>
    {
        protected override void SetErrorColor(bool error)
        {
            try
            {
                Color color = error ? Color.Red : Color.Black;
                // SrcAtop paints the color over the background drawable while keeping its shape
                // and alpha. A null Background throws, and the catch leaves the view unchanged.
                Control.Background.SetColorFilter(color.ToAndroid(), PorterDuff.Mode.SrcAtop);
            }
            catch (Exception)
            {
            }
        }
    }
}
