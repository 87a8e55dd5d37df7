/*
 * Holds the pair of local dates that bound the timesheet list. GetHoursPeriod builds a new model
 * through Model.New and sets both dates in its initializer. Both dates are nullable and are stored
 * as given, with no check that the start comes before the end.
 */
using System;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// The period the timesheet list shows, in local dates.
    /// </summary>
    public class HoursListModel : Model
    {
        public DateTime? PeriodLocalStartDate
        {
            get { return GetValue<DateTime?>(nameof(PeriodLocalStartDate)); }
            set { SetValue(nameof(PeriodLocalStartDate), value); }
        }

        public DateTime? PeriodLocalEndDate
        {
            get { return GetValue<DateTime?>(nameof(PeriodLocalEndDate)); }
            set { SetValue(nameof(PeriodLocalEndDate), value); }
        }

        /// <summary>
        /// Either date may be null, and no conversion to UTC happens here, unlike the bounds that
        /// GetSortedHoursItems takes.
        /// </summary>
        public static HoursListModel GetHoursPeriod(DateTime? periodLocalStartDate, DateTime? periodLocalEndDate)
        {
            return Model.New<HoursListModel>(x =>
            {
                x.PeriodLocalStartDate = periodLocalStartDate;
                x.PeriodLocalEndDate = periodLocalEndDate;
            });
        }
    }
}
