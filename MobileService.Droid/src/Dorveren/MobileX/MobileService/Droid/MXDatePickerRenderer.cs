/*
 * Renders the shared MXDatePicker as a read-only EditText that opens an Android DatePickerDialog.
 * OnElementChanged hooks click and focus events and gives the Forms element two callbacks,
 * DisplayDateAction and SetFontSizeAction, so shared code can refresh the text and font size. A
 * tap or gained focus runs ShowDatePicker, which builds a fresh dialog kept in _dialog. The
 * dialog's buttons write the chosen date back through the element's AssignValue, or null for
 * Clear, and SetColors makes the text colour follow IsEnabled.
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

[assembly: ExportRenderer(typeof(MXDatePicker), typeof(Dorveren.MobileX.MobileService.Droid.MXDatePickerRenderer))]
namespace Dorveren.MobileX.MobileService.Droid
{
    public class MXDatePickerRenderer : ViewRenderer<MXDatePicker, EditText>
    {
        private DatePickerDialog _dialog;

        public MXDatePickerRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<MXDatePicker> e)
        {
            base.OnElementChanged(e);
            SetNativeControl(new EditText(Context));
            // Unhooks the handlers and closes any open dialog belonging to the previous element,
            // so events from it stop reaching this renderer.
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

                Element.DisplayDateAction = SetDate;

                Element.SetFontSizeAction = (size) => { Control.TextSize = FormsFontSizeToTextSize(size); };

                Control.Click += OnPickerClick;
                // With no key listener the field accepts no typed input, and its text changes only
                // through SetDate.
                Control.KeyListener = null;
                Control.FocusChange += OnPickerFocusChange;
                Control.Enabled = Element.IsEnabled;
                Control.TextSize = FormsFontSizeToTextSize(Element.FontSize);

                SetDate();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(sender, args);
            if (args.PropertyName == MXDatePicker.IsEnabledProperty.PropertyName)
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
            // The Forms font size is passed through unchanged as the Android text size.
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

        private void SetDate()
        {
            // A null date shows an empty field when nullable; otherwise DateTime.MinValue is
            // formatted, which ShowDatePicker later treats as unset.
            if (Element.Date != null)
            {
                Control.Text = Element.Date.Value.ToString(Element.Format);
            }
            else
            {
                if (Element.IsNullable)
                {
                    Control.Text = "";
                }
                else
                {
                    Control.Text = DateTime.MinValue.ToString(Element.Format);
                }
            }
        }

        private void ShowDatePicker()
        {
            DateTime currentDate;
            // An unset date opens the dialog on today: a null Date, or MinValue on a non-nullable
            // picker, both start at DateTime.Now.Date.
            if (Element.Date == null || (!Element.IsNullable && Element.Date == DateTime.MinValue))
            {
                currentDate = DateTime.Now.Date;
            }
            else
            {
                currentDate = Element.Date.Value;
            }
            // Android dialog months are zero-based, so a date in March is passed as month 3 - 1 =
            // 2.
            CreateDatePickerDialog(currentDate.Date.Year, currentDate.Date.Month - 1, currentDate.Date.Day, Element.IsNullable);


            _dialog.Show();
        }

        private void CreateDatePickerDialog(int year, int month, int day, bool clearOption)
        {
            MXDatePicker view = Element;

            // The date-set callback clears focus on both the Forms element and the EditText, so
            // the next gained focus can open the picker again, and it drops the dialog reference.
            _dialog = new DatePickerDialog(Context, (o, e) =>
            {
                ((IElementController)view).SetValueFromRenderer(VisualElement.IsFocusedProperty, false);
                Control.ClearFocus();
                _dialog = null;
            }, year, month, day);

            _dialog.SetButton(Element.GetOkLabelString(), (sender, e) =>
            {
                Element.AssignValue(_dialog.DatePicker.DateTime);
            });

            _dialog.SetButton2(Element.GetCancelLabelString(), (sender, e) =>
            {
                //dialog dismisses itself
            });

            // Only nullable pickers get a third, Clear button, and it assigns null.
            if (clearOption)
            {
                _dialog.SetButton3(Element.GetClearLabelString(), (sender, e) =>
                {
                    Element.AssignValue(null);
                });
            }
        }
    }
}
