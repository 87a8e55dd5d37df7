using System;
using Dorveren.MobileX.Common.Lib;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Controls
{
    /// <summary>
    /// Date picker whose date may be empty when IsNullable is set. The renderer shows Date in
    /// Format and writes the picked date back through AssignValue.
    /// </summary>
    public class MXDatePicker : View
    {
        public static readonly BindableProperty DateProperty =
            BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(MXDatePicker), null, BindingMode.TwoWay, propertyChanged: OnDisplayChanged);

        public static readonly BindableProperty FormatProperty =
            BindableProperty.Create(nameof(Format), typeof(string), typeof(MXDatePicker), "d", propertyChanged: OnDisplayChanged);

        public static readonly BindableProperty IsNullableProperty =
            BindableProperty.Create(nameof(IsNullable), typeof(bool), typeof(MXDatePicker), false, propertyChanged: OnDisplayChanged);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(MXDatePicker), Color.Black);

        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(MXDatePicker), 14d,
                propertyChanged: (bindable, oldValue, newValue) => ((MXDatePicker)bindable).SetFontSizeAction?.Invoke((double)newValue));

        public DateTime? Date
        {
            get { return (DateTime?)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        /// <summary>
        /// A .NET date format string.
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
        /// Set by the renderer; shows the current date again.
        /// </summary>
        public Action DisplayDateAction { get; set; }

        /// <summary>
        /// Set by the renderer; applies a new font size.
        /// </summary>
        public Action<double> SetFontSizeAction { get; set; }

        /// <summary>
        /// Called by the renderer with the picked date, or null when the date is cleared.
        /// </summary>
        public void AssignValue(DateTime? value)
        {
            Date = value;
        }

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

        private static void OnDisplayChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MXDatePicker)bindable).DisplayDateAction?.Invoke();
        }
    }
}
