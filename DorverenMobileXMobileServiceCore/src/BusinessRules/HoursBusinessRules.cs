using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using static Dorveren.MobileX.MobileService.Core.Entities.Hours;
using Dorveren.MobileX.MobileService.Core.Models;

// ReSharper disable once CheckNamespace

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    /// <summary>
    /// Static rules for hour entries and for the date window in which hours are shown.
    /// </summary>
    public static class HoursBusinessRules
    {
        /// <summary>
        /// Determines if a Hours object can be deleted.
        /// </summary>
        /// <param name="hoursModel">HoursModel object</param>
        /// <returns>True if it can be deleted, false if not</returns>
        public static bool CanDelete(HoursModel hoursModel)
        {
            var canBeDeleted = true;

            // Hours booked on a service order, and hours already approved or processed, cannot be
            // deleted. CanEdit applies the same rule.
            if (hoursModel.TransactionType == TransactionType.ServOrder || hoursModel.Approved || hoursModel.Processed)
            {
                canBeDeleted = false;
            }

            return canBeDeleted;
        }

        /// <summary>
        /// Determines if an Hours object can be edited.
        /// </summary>
        /// <param name="hoursModel">HoursModel object</param>
        /// <returns>True if it can be edited, false if not</returns>
        public static bool CanEdit(HoursModel hoursModel)
        {
            var canBeEdited = true;

            if (hoursModel.TransactionType == TransactionType.ServOrder || hoursModel.Approved || hoursModel.Processed)
            {
                canBeEdited = false;
            }

            return canBeEdited;
        }

        /// <summary>
        /// Gets the start date of viewing
        /// </summary>
        /// <returns>Start date of viewing period</returns>     
        public static DateTime GetViewingPeriodStartDate()
        {
            return GetViewingPeriodStartDate(DateTimeUtils.GetUtcToday());
        }

        /// <summary>
        /// Gets the start date of viewing using the passed-in date as reference
        /// </summary>
        /// <param name="referenceDate">Reference date for the end date calculation</param>
        /// <returns>Start date of viewing</returns>
        public static DateTime GetViewingPeriodStartDate(DateTime referenceDate)
        {
            // Calculate the first date of the week using the referenceDate, subtract the number of weeksBefore in days.
            var firstDateOfTheWeek = DateTimeUtils.GetFirstDateOfTheWeek(referenceDate);
            // The window starts HoursWeeksBefore whole weeks before the week of the reference
            // date. Example: 2 weeks back from a Monday gives the Monday 14 days earlier. Throws
            // when the setting has no value.
            return firstDateOfTheWeek.AddDays(-AppCore.ProfileEnvironmentSettings.HoursWeeksBefore.Value*7);
        }

        /// <summary>
        /// Gets the end date of viewing
        /// </summary>
        /// <returns>End date of viewing period</returns>     
        public static DateTime GetViewingPeriodEndDate()
        {
            return GetViewingPeriodEndDate(DateTimeUtils.GetUtcToday());
        }

        /// <summary>
        /// Gets the end date of viewing using the passed-in date as reference
        /// </summary>
        /// <param name="referenceDate">Reference date for the end date calculation</param>
        /// <returns>End date of viewing</returns>
        public static DateTime GetViewingPeriodEndDate(DateTime referenceDate)
        {
            // Calculate the last date of the week using the referenceDate, add the number of weeksAfter in days.
            var lastDateOfTheWeek = DateTimeUtils.GetLastDateOfTheWeek(referenceDate);
            // The window ends HoursWeeksAfter whole weeks after the last day of the reference
            // week. Throws when the setting has no value.
            return lastDateOfTheWeek.AddDays(AppCore.ProfileEnvironmentSettings.HoursWeeksAfter.Value*7);
        }
    }
}
