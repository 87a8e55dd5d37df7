using System;
using Dorveren.MobileX.Common.Lib;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Controls
{
    /// <summary>
    /// Time picker whose time may be empty when IsNullable is set. The renderer shows Time in
    /// Format and writes the picked time back through AssignValue.
    /// </summary>
    public class MXTimePicker : View
    {
        public static readonly BindableProperty TimeProperty =
            BindableProperty.Create(nameof(Time), typeof(TimeSpan?), typeof(MXTimePicker), null, BindingMode.TwoWay, propertyChanged: OnDisplayChanged);

        public static readonly BindableProperty FormatProperty =
            BindableProperty.Create(nameof(Format), typeof(string), typeof(MXTimePicker), @"hh\:mm", propertyChanged: OnDisplayChanged);

        public static readonly BindableProperty IsNullableProperty =
            BindableProperty.Create(nameof(IsNullable), typeof(bool), typeof(MXTimePicker), false, propertyChanged: OnDisplayChanged);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(MXTimePicker), Color.Black);

        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(MXTimePicker), 14d,
                propertyChanged: (bindable, oldValue, newValue) => ((MXTimePicker)bindable).SetFontSizeAction?.Invoke((double)newValue));

        public TimeSpan? Time
        {
            get { return (TimeSpan?)GetValue(TimeProperty); }
            set { SetValue(TimeProperty, value); }
        }

        /// <summary>
        /// A .NET TimeSpan format string, such as hh\:mm.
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
        /// Set by the renderer; shows the current time again.
        /// </summary>
        public Action DisplayTimeAction { get; set; }

        /// <summary>
        /// Set by the renderer; applies a new font size.
        /// </summary>
        public Action<double> SetFontSizeAction { get; set; }

        /// <summary>
        /// Called by the renderer with the picked time, or null when the time is cleared.
        /// </summary>
        public void AssignValue(TimeSpan? value)
        {
            Time = value;
        }

        public string GetClearLabelString()
        {
            return CommonAppCore.LabelDictionary["Clear"].LabelText;
        }

        private static void OnDisplayChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MXTimePicker)bindable).DisplayTimeAction?.Invoke();
        }
    }
}
