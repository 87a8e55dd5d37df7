/*
 * Drives an agenda header: it offers Day, Week and Month view choices with labels from
 * CommonAppCore.LabelDictionary, and turns the current PeriodChangeInfo into the header strings
 * DayName and DateText. Assigning CurrentPeriodChangeInfo recomputes both texts through
 * SetDateAndDayText, which writes them through their own setters so each raises its change notice.
 * Only after that is the CurrentPeriodChangeInfo change itself raised. The option keys in
 * ViewTypes are the same strings SetDateAndDayText compares against PeriodType.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class AgendaHeaderViewModel : ViewModel
    {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private PeriodChangeInfo _CurrentPeriodChangeInfo;

        public AgendaHeaderViewModel()
        {
            // The keys must match the PeriodType strings tested in SetDateAndDayText. Labels are
            // read once here, so a later label change does not reach this list.
            ViewTypes = new ObservableCollection<OptionSetItem>{
                                                                   new OptionSetItem("Day", CommonAppCore.LabelDictionary["Day"].LabelText),
                                                                   new OptionSetItem("Week", CommonAppCore.LabelDictionary["Week"].LabelText),
                                                                   new OptionSetItem("Month", CommonAppCore.LabelDictionary["Month"].LabelText)
                                                               };
            // Goes through the setter rather than the field, so the header texts are computed at
            // once from the new PeriodChangeInfo.
            CurrentPeriodChangeInfo = new PeriodChangeInfo();
        }

        public override void Dispose()
        {
        }

        public ObservableCollection<OptionSetItem> ViewTypes { get; set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isRadSliderVisible = true;

        public bool IsRadSliderVisible
        {
            get { return _isRadSliderVisible; }
            set
            {
                _isRadSliderVisible = value;
                RaisePropertyChanged("IsRadSliderVisible");
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _DayName = "Vandaag";

        public string DayName
        {
            get
            {
                return _DayName;
            }
            set
            {
                // An equal string is ignored so no redundant notice is raised; a null value always
                // passes through and raises DayName.
                if (value != null && value.Equals(_DayName))
                {
                    return;
                }

                _DayName = value;
                RaisePropertyChanged("DayName");
            }
        }

        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _DateText = "Jan 15";

        public string DateText
        {
            get
            {
                return _DateText;
            }
            set
            {
                if (value != null && value.Equals(_DateText))
                {
                    return;
                }

                _DateText = value;
                RaisePropertyChanged("DateText");
            }
        }

        public PeriodChangeInfo CurrentPeriodChangeInfo
        {
            get
            {
                return _CurrentPeriodChangeInfo;
            }
            set
            {
                // An equal object leaves the texts untouched. Any other object is stored and the
                // texts are rebuilt before the change is announced, so listeners of this notice
                // already see the new DayName and DateText.
                if (value != null && value.Equals(_CurrentPeriodChangeInfo))
                {
                    return;
                }

                _CurrentPeriodChangeInfo = value;
                SetDateAndDayText();

                RaisePropertyChanged("CurrentPeriodChangeInfo");
            }
        }

        public bool IsAddVisitAllowed
        {
            get 
            {
                return AppCore.CompanyPreferences.IsCreateOrderAllowed;
            }         
        }

        /// <summary>
        /// Rebuilds DayName and DateText from PeriodType and CurrentDate using the current
        /// culture's patterns. A PeriodType other than Day, Week or Month clears DayName and leaves
        /// DateText as it was.
        /// </summary>
        public void SetDateAndDayText()
        {
            if (_CurrentPeriodChangeInfo.PeriodType == "Day")
            {

                string currentDayName = string.Format("{0:dddd}", _CurrentPeriodChangeInfo.CurrentDate);
                // Capitalises the first letter of the weekday name, which some cultures write in
                // lower case; the name must not be empty.
                currentDayName = currentDayName.Substring(0, 1).ToUpper() + currentDayName.Substring(1);

                // Only an exact match with midnight today shows the Today label, so a CurrentDate
                // that carries a time of day keeps the weekday name.
                if (_CurrentPeriodChangeInfo.CurrentDate == DateTime.Today)
                {
                    currentDayName = CommonAppCore.LabelDictionary["Today"].LabelText;
                }

                // The two trailing spaces are the gap before DateText unless the date pattern
                // starts with a comma.
                DayName = currentDayName + "  ";

            }
            else
            {
                DayName = "";
            }

            string datePattern = "";

            if (_CurrentPeriodChangeInfo.PeriodType == "Day")
            {
                datePattern = System.Globalization.DateTimeFormatInfo.CurrentInfo.LongDatePattern;
                // The weekday is removed because DayName already shows it. For example, "dddd,
                // MMMM d, yyyy" becomes ", MMMM d, yyyy".
                datePattern = datePattern.Replace("dddd", "").Trim();

                // DateText will then begin with that comma, so DayName drops its trailing spaces
                // and sits directly before it.
                if (datePattern.StartsWith(","))
                {
                    DayName = DayName.Trim();
                }

                string currentFormattedDate = string.Format("{0:" + datePattern + "}", _CurrentPeriodChangeInfo.CurrentDate.Date);
                DateText = currentFormattedDate.Substring(0, 1).ToUpper() + currentFormattedDate.Substring(1);
            }


            if (_CurrentPeriodChangeInfo.PeriodType == "Week")
            {

                // From the culture's first day of the week to six days after it.
                DateTime weekStart = DateTimeUtils.GetFirstDateOfTheWeek(_CurrentPeriodChangeInfo.CurrentDate);
                DateTime weekEnd = DateTimeUtils.GetLastDateOfTheWeek(_CurrentPeriodChangeInfo.CurrentDate);
                // The week range text comes from GenericDateFormatter.GetFormattedPeriod and is
                // capitalised like the other cases; DayName was already cleared above.
                string weekText = GenericDateFormatter.GetFormattedPeriod(weekStart, weekEnd, false);
                DateText = weekText.Substring(0, 1).ToUpper() + weekText.Substring(1);

            }

            if (_CurrentPeriodChangeInfo.PeriodType == "Month")
            {
                // YearMonthPattern holds only month and year, such as "MMMM yyyy" in en-US, so the
                // day of CurrentDate does not show.
                datePattern = System.Globalization.DateTimeFormatInfo.CurrentInfo.YearMonthPattern;
                string currentFormattedDate = string.Format("{0:" + datePattern + "}", _CurrentPeriodChangeInfo.CurrentDate.Date);
                DateText = currentFormattedDate.Substring(0, 1).ToUpper() + currentFormattedDate.Substring(1);
            }
        }         
    }
}
