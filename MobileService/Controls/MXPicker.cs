using System;
using Dorveren.MobileX.Common.Lib;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Controls
{
    /// <summary>
    /// What the date and time pickers share: the value may be empty when IsNullable is set; the
    /// renderer shows the value in Format and labels its dialog buttons from the label dictionary.
    /// </summary>
    public abstract class MXPicker : View
    {
        public static readonly BindableProperty FormatProperty =
            BindableProperty.Create(nameof(Format), typeof(string), typeof(MXPicker), null, propertyChanged: OnDisplayChanged);

        public static readonly BindableProperty IsNullableProperty =
            BindableProperty.Create(nameof(IsNullable), typeof(bool), typeof(MXPicker), false, propertyChanged: OnDisplayChanged);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(MXPicker), Color.Black);

        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(MXPicker), 14d,
                propertyChanged: (bindable, oldValue, newValue) => ((MXPicker)bindable).SetFontSizeAction?.Invoke((double)newValue));

        /// <summary>
        /// A .NET format string for the value.
        /// </summary>
        public string Format
        {
            get { return (string)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        public bool IsNullable
        {
            get { return (bool)GetValue(IsNullableProperty); }
            set { SetValue(IsNullableProperty, value); }
        }

        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        /// <summary>
        /// Set by the renderer; applies a new font size.
        /// </summary>
        public Action<double> SetFontSizeAction { get; set; }

        public string GetOkLabelString()
        {
            return CommonAppCore.LabelDictionary["OK"].LabelText;
        }

        public string GetCancelLabelString()
        {
            return CommonAppCore.LabelDictionary["Cancel"].LabelText;
        }

        public string GetClearLabelString()
        {
            return CommonAppCore.LabelDictionary["Clear"].LabelText;
        }

        /// <summary>
        /// Shows the current value again through the renderer's display action.
        /// </summary>
        protected abstract void Display();

        protected static void OnDisplayChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MXPicker)bindable).Display();
        }
    }
}
