/*
 * Checks that HoursListItemViewModel.GetDaysItemViewModels turns a flat list of hour entries into
 * one item per local calendar day, with separate normal, overtime and overall totals for each day.
 * The Entry helper builds each entry from a local start, a length in minutes and an overtime code.
 */
using System;
using System.Collections.ObjectModel;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xunit;

namespace DorverenMobileX.Tests
{
    public class TimesheetViewModelTests
    {
        /// <summary>
        /// The start is stored in UTC, as the model holds it. For the day check below to pass, the
        /// grouping has to map it back to the local date.
        /// </summary>
        private static HoursListItemViewModel Entry(DateTime localStart, int minutes, LaborTypeOvertime overtimeCode)
        {
            var model = new HoursListItemModel
            {
                StartTime = localStart.ToUniversalTime(),
                Duration = TimeSpan.FromMinutes(minutes),
                OvertimeCode = overtimeCode
            };
            return new HoursListItemViewModel().Initialize(model);
        }

        [Fact]
        public void EntriesAreGroupedPerLocalDayWithNormalOvertimeAndTotalHours()
        {
            var day1 = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Local);
            // Adding one day to the 08:00 local start puts the third entry on the next local date,
            // so two day items are expected.
            var day2 = day1.AddDays(1);
            var entries = new ObservableCollection<HoursListItemViewModel>
            {
                Entry(day1, 120, LaborTypeOvertime.Normal),
                Entry(day1.AddHours(3), 30, LaborTypeOvertime.Overtime),
                Entry(day2, 60, LaborTypeOvertime.Normal)
            };

            var days = HoursListItemViewModel.GetDaysItemViewModels(entries);

            Assert.Equal(2, days.Count);
            Assert.Equal(day1.Date, days[0].LocalDate);
            Assert.Equal(2, days[0].Hours.Count);
            // Day one holds 120 normal minutes and 30 overtime minutes, giving the 150-minute
            // total below. Day two holds only its 60 normal minutes.
            Assert.Equal(TimeSpan.FromMinutes(120), days[0].TotalNormalHoursPerDay);
            Assert.Equal(TimeSpan.FromMinutes(30), days[0].TotalOvertimeHoursPerDay);
            Assert.Equal(TimeSpan.FromMinutes(150), days[0].TotalHoursPerDay);
            Assert.Equal(TimeSpan.FromMinutes(60), days[1].TotalHoursPerDay);
        }
    }
}
