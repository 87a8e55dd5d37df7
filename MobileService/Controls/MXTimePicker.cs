using System;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Controls
{
    /// <summary>
    /// Time picker whose time may be empty when IsNullable is set. The renderer shows Time in
    /// Format and writes the picked time back through AssignValue.
    /// </summary>
    public class MXTimePicker : MXPicker
    {
        public static readonly BindableProperty TimeProperty =
            BindableProperty.Create(nameof(Time), typeof(TimeSpan?), typeof(MXTimePicker), null, BindingMode.TwoWay, propertyChanged: OnDisplayChanged);

        public MXTimePicker()
        {
            // A .NET TimeSpan format string.
            Format = @"hh\:mm";
        }

        public TimeSpan? Time
        {
            get { return (TimeSpan?)GetValue(TimeProperty); }
            set { SetValue(TimeProperty, value); }
        }

        /// <summary>
        /// Set by the renderer; shows the current time again.
        /// </summary>
        public Action DisplayTimeAction { get; set; }

        /// <summary>
        /// Called by the renderer with the picked time, or null when the time is cleared.
        /// </summary>
        public void AssignValue(TimeSpan? value)
        {
            Time = value;
        }

        protected override void Display()
        {
            DisplayTimeAction?.Invoke();
        }
    }
}
