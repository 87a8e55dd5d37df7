/*
 * Renders the shared MXTimePicker as a read-only EditText that opens a 24-hour TimePickerDialog.
 * The element callbacks, click and focus hooks and colour handling follow the same pattern as the
 * date picker renderer. A tap or gained focus runs ShowDatePicker, which builds a new
 * MXTimePickerDialog in _dialog. The renderer is itself the time-set listener, and OnTimeSet
 * copies the time the dialog has tracked into the element through AssignValue; the optional Clear
 * button assigns null.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Theme;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using MXTimePicker = Dorveren.MobileX.MobileService.Controls.MXTimePicker;

[assembly: ExportRenderer(typeof(MXTimePicker), typeof(Dorveren.MobileX.MobileService.Droid.MXTimePickerRenderer))]

namespace Dorveren.MobileX.MobileService.Droid
{
    /// <summary>
    /// Implements IOnTimeSetListener, so the dialog reports the confirmed time directly to this
    /// renderer.
    /// </summary>
    public class MXTimePickerRenderer : ViewRenderer<MXTimePicker, EditText>, TimePickerDialog.IOnTimeSetListener
    {
        private MXTimePickerDialog _dialog;

        public MXTimePickerRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<MXTimePicker> e)
        {
            base.OnElementChanged(e);
            SetNativeControl(new EditText(Context));
            if (e.OldElement != null && Control != null)
            {
                Control.Click -= OnPickerClick;
                Control.FocusChange -= OnPickerFocusChange;

                if (_dialog != null)
                {
                    _dialog.Hide();
                    _dialog.Dispose();
                    _dialog = null;
                }
            }

            if (e.NewElement != null && Control != null)
            {
                SetColors();

                Element.DisplayTimeAction = SetTime;

                Element.SetFontSizeAction = (size) => { Control.TextSize = FormsFontSizeToTextSize(size); };

                Control.Click += OnPickerClick;
                // Without a key listener the text cannot be typed; only SetTime writes it.
                Control.KeyListener = null;
                Control.FocusChange += OnPickerFocusChange;
                Control.Enabled = Element.IsEnabled;
                Control.TextSize = FormsFontSizeToTextSize(Element.FontSize);

                SetTime();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(sender, args);
            if (args.PropertyName == MXTimePicker.IsEnabledProperty.PropertyName)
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
                Control.SetTextColor(ColorDefinitions.TextColors.DisabledInputColor.ToAndroid());
            }
        }

        private float FormsFontSizeToTextSize(double fontSize)
        {
            return (float)fontSize;
        }

        private void OnPickerFocusChange(object sender, FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                ShowDatePicker();
            }
        }

        private void OnPickerClick(object sender, EventArgs e)
        {
            ShowDatePicker();
        }

        private void SetTime()
        {
            if (Element.Time != null)
            {
                Control.Text = Element.Time.Value.ToString(Element.Format);
            }
            else
            {
                if (Element.IsNullable)
                {
                    Control.Text = "";
                }
                else
                {
                    // A non-nullable picker with no time shows TimeSpan.MinValue formatted with
                    // Element.Format, and ShowDatePicker treats that value as unset.
                    Control.Text = TimeSpan.MinValue.ToString(Element.Format);
                }
            }
        }

        private void ShowDatePicker()
        {
            TimeSpan currentTimeSpan;
            // An unset time opens on the current time of day; for example, 14:35:20 becomes hour
            // 14 and minute 35, with the seconds dropped.
            if (Element.Time == null || (!Element.IsNullable && Element.Time == TimeSpan.MinValue))
            {
                currentTimeSpan = DateTime.Now.TimeOfDay;
            }
            else
            {
                currentTimeSpan = Element.Time.Value;
            }
            CreateDatePickerDialog(currentTimeSpan.Hours, currentTimeSpan.Minutes, Element.IsNullable);


            _dialog.Show();
        }

        private void CreateDatePickerDialog(int hour, int minute, bool clearOption)
        {
            // The final true requests a 24-hour view whatever the device setting.
            _dialog = new MXTimePickerDialog(Context, this, hour, minute, true);

            if (clearOption)
            {
                // Neutral is the dialog's third button slot. Only nullable pickers get it, and it
                // assigns null.
                _dialog.SetButton((int)DialogButtonType.Neutral, Element.GetClearLabelString(), (sender, e) =>
                {
                    Element.AssignValue(null);
                });
            }
        }

        public void OnTimeSet(Android.Widget.TimePicker view, int hourOfDay, int minute)
        {
            // Uses the dialog's tracked Time, built from the last OnTimeChanged values, rather
            // than the callback's hourOfDay and minute arguments.
            Element.AssignValue(_dialog.Time);
        }

        /// <summary>
        /// Holds the picker's current hour and minute as a TimeSpan with zero seconds. It starts
        /// from the constructor arguments and is updated on each change.
        /// </summary>
        private class MXTimePickerDialog : TimePickerDialog
        {
            TimeSpan _time;

            public TimeSpan Time { get { return _time; } }
            public MXTimePickerDialog(Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context, listener, hourOfDay, minute, is24HourView)
            {
                _time = new TimeSpan(hourOfDay, minute, 0);
            }

            /// <summary>
            /// For example, changing to hour 9 and minute 5 stores 09:05:00.
            /// </summary>
            public override void OnTimeChanged(Android.Widget.TimePicker view, int hourOfDay, int minute)
            {
                _time = new TimeSpan(hourOfDay, minute, 0);
            }
        }
    }
}
