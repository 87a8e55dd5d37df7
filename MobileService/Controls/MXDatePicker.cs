using System;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Controls
{
    /// <summary>
    /// Date picker whose date may be empty when IsNullable is set. The renderer shows Date in
    /// Format and writes the picked date back through AssignValue.
    /// </summary>
    public class MXDatePicker : MXPicker
    {
        public static readonly BindableProperty DateProperty =
            BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(MXDatePicker), null, BindingMode.TwoWay, propertyChanged: OnDisplayChanged);

        public MXDatePicker()
        {
            Format = "d";
        }

        public DateTime? Date
        {
            get { return (DateTime?)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        /// <summary>
        /// Set by the renderer; shows the current date again.
        /// </summary>
        public Action DisplayDateAction { get; set; }

        /// <summary>
        /// Called by the renderer with the picked date, or null when the date is cleared.
        /// </summary>
        public void AssignValue(DateTime? value)
        {
            Date = value;
        }

        protected override void Display()
        {
            DisplayDateAction?.Invoke();
        }
    }
}
