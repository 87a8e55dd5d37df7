/*
 * Supplies the header texts for a Day, Week or Month view. ViewTypes offers the three period types
 * with localized labels. Assigning CurrentPeriodChangeInfo recomputes DayName and DateText from
 * its PeriodType and CurrentDate before announcing the change. Day text uses the culture's long
 * date pattern without the weekday, Week text is a formatted range, and Month uses the year-month
 * pattern. Each text gets its first letter upper-cased.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class HeaderViewModel : ViewModel

    {
        public HeaderViewModel()
        {
            // The keys "Day", "Week" and "Month" must match the PeriodType strings compared in
            // SetDateAndDayText, or no text branch is taken.
            ViewTypes = new ObservableCollection<OptionSetItem>
            {
                new OptionSetItem("Day", CommonAppCore.LabelDictionary["Day"].LabelText),
                new OptionSetItem("Week", CommonAppCore.LabelDictionary["Week"].LabelText),
                new OptionSetItem("Month", CommonAppCore.LabelDictionary["Month"].LabelText)
            };

            // Goes through the property setter, so SetDateAndDayText runs at once on the new
            // instance's PeriodType and CurrentDate.
            CurrentPeriodChangeInfo = new PeriodChangeInfo();
        }

        public ObservableCollection<OptionSetItem> ViewTypes { get; set; }

        private PeriodChangeInfo _CurrentPeriodChangeInfo = null;

        private bool _isRadSliderVisible = true;

        public bool IsRadSliderVisible
        {
            get => _isRadSliderVisible;
            set
            {
                _isRadSliderVisible = value;
                RaisePropertyChanged("IsRadSliderVisible");
            }
        }

        private string _DayName = "Vandaag";
        public string DayName
        {
            get => _DayName;
            set
            {
                // A null value always passes and raises the notification. An equal string is
                // ignored so no redundant change fires.
                if ((value == null) || !value.Equals(_DayName))
                {
                    _DayName = value;
                    RaisePropertyChanged("DayName");
                }
            }
        }

        /// <summary>
        /// Only the Day, Week and Month branches assign DateText, so this initial value stays when
        /// PeriodType matches none of them.
        /// </summary>
        private string _DateText = "Jan 15";
        public string DateText
        {
            get => _DateText;
            set
            {
                if ((value == null) || !value.Equals(_DateText))
                {
                    _DateText = value;
                    RaisePropertyChanged("DateText");
                }
            }
        }

        public PeriodChangeInfo CurrentPeriodChangeInfo
        {
            get => _CurrentPeriodChangeInfo;
            set
            {
                // Null or unequal values pass. The texts are recomputed before the notification,
                // so bound texts are already current when this property is reported.
                if ((value == null) || !value.Equals(_CurrentPeriodChangeInfo))
                {
                    _CurrentPeriodChangeInfo = value;
                    SetDateAndDayText();
                    RaisePropertyChanged("CurrentPeriodChangeInfo");
                }
            }
        }

        /// <summary>
        /// Reads _CurrentPeriodChangeInfo directly, so it must be set first. DayName is assigned on
        /// every call, while DateText is assigned only for the three known period types.
        /// </summary>
        public void SetDateAndDayText()
        {
            if (_CurrentPeriodChangeInfo.PeriodType == "Day")
            {
                var format = String.Format("{0:dddd}", _CurrentPeriodChangeInfo.CurrentDate);
                // Upper-cases the first letter of the weekday name, so "monday" becomes "Monday".
                // Cultures that already capitalize are unchanged.
                format = format.Substring(0, 1).ToUpper() + format.Substring(1);

                // DateTime equality compares ticks, so a CurrentDate carrying a time of day never
                // matches Today, which is midnight.
                if (_CurrentPeriodChangeInfo.CurrentDate == DateTime.Today)
                {
                    format = CommonAppCore.LabelDictionary["Today"].LabelText;
                }

                // The two trailing spaces separate the day name from DateText in the header.
                DayName = format + "  ";
            }
            else
            {
                DayName = "";
            }

            string localFormat = "";

            if (_CurrentPeriodChangeInfo.PeriodType == "Day")
            {
                // Strips the weekday from the pattern: "dddd, MMMM d, yyyy" becomes ", MMMM d,
                // yyyy" after Trim. The leading comma then triggers the trim below, giving
                // "Monday, March 4, 2024".
                localFormat = DateTimeFormatInfo.CurrentInfo.LongDatePattern;
                localFormat = localFormat.Replace("dddd", "").Trim();
                if (localFormat.StartsWith(","))
                {
                    DayName = DayName.Trim();
                }

                // Formats only the date part, with the reduced pattern spliced into a composite
                // format string.
                string WorkDateString = String.Format("{0:" + localFormat + "}", _CurrentPeriodChangeInfo.CurrentDate.Date);
                DateText = WorkDateString.Substring(0, 1).ToUpper() + WorkDateString.Substring(1);
            }

            if (_CurrentPeriodChangeInfo.PeriodType == "Week")
            {
                // From the start of the week for the current culture to six days after it.
                DateTime first = DateTimeUtils.GetFirstDateOfTheWeek(_CurrentPeriodChangeInfo.CurrentDate);
                DateTime last = DateTimeUtils.GetLastDateOfTheWeek(_CurrentPeriodChangeInfo.CurrentDate);

                string periodString = GenericDateFormatter.GetFormattedPeriod(first, last, false);
                DateText = periodString.Substring(0, 1).ToUpper() + periodString.Substring(1);
            }

            if (_CurrentPeriodChangeInfo.PeriodType == "Month")
            {
                // For example, "MMMM yyyy" gives "March 2024". The capitalization below matters
                // for cultures whose month names are lower case.
                localFormat = DateTimeFormatInfo.CurrentInfo.YearMonthPattern;
                string WorkDateString = String.Format("{0:" + localFormat + "}", _CurrentPeriodChangeInfo.CurrentDate.Date);
                DateText = WorkDateString.Substring(0, 1).ToUpper() + WorkDateString.Substring(1);
            }
        }

        /// <summary>
        /// Nothing here subscribes to anything or holds resources, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}
