namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
	using System;
	using System.Collections.Generic;
	using Dorveren.MobileX.MobileService.Core.App;
	using Dorveren.MobileX.MobileService.Core.Models;

	/// <summary>
	/// This class contains all business logic for travel time
	/// </summary>
	public static class TravelTimeBusinessRules
	{
		/// <summary>
		/// Gets Travel start date time.
		/// </summary>
		/// <param name="travelTimeModel">Travel time model.</param>
		/// <returns>The travel start date time.</returns>
		public static DateTime? GetTravelStartDateTime(ActivityTravelTimeItemModel travelTimeModel)
		{
			DateTime? startTime = null;

			if (travelTimeModel != null)
			{
				// A default start time is used only for lines not yet handled by anyone; once
				// HandledByCode is set, the recorded display time wins.
				if (GetDefaultStartTime(travelTimeModel).HasValue && string.IsNullOrWhiteSpace(travelTimeModel.HandledByCode))
				{
					startTime = GetDefaultStartTime(travelTimeModel);
				}
				else
				{
					startTime = travelTimeModel.StartDisplayTime;
				}
			}

			return startTime;
		}

		/// <summary>
		/// Gets Travel finish date time.
		/// </summary>
		/// <param name="travelTime">Travel time model.</param>
		/// <returns>The travel finish date time.</returns>
		public static DateTime? GetTravelFinishDateTime(ActivityTravelTimeItemModel travelTime)
		{
			DateTime? finishTime = null;

			if (travelTime != null && travelTime.StartTime != null && travelTime.Duration != null)
			{
				// StartDisplayTime is dereferenced although only StartTime was null-checked, so
				// this assumes StartDisplayTime is set whenever StartTime is.
				finishTime = travelTime.StartDisplayTime.Value.Add(travelTime.Duration);
			}
			else if (travelTime != null)
			{
				// Reached when a start time or duration is missing; GetDefaultStartTime reads
				// HoursAccountingPk, so the model is non-null here.
				if (GetDefaultStartTime(travelTime) != null)
				{
					if (GetDefaultTravelTimeDuration(travelTime).HasValue)
					{
						// Example: a default start of 08:00 plus an estimate of 1.5 hours gives a
						// finish of 09:30.
						finishTime = GetDefaultStartTime(travelTime).Value.Add((TimeSpan)GetDefaultTravelTimeDuration(travelTime));
					}
				}
			}

			return finishTime;
		}

		/// <summary>
		/// Gets Default Travel Time duration.
		/// </summary>
		/// <param name="travelTimeModel">Travel time model.</param>
		/// <returns>The total time duration.</returns>
		public static TimeSpan? GetDefaultTravelTimeDuration(ActivityTravelTimeItemModel travelTimeModel)
		{
			TimeSpan? startTime = null;

			if (!IsHoursAccountingLine(travelTimeModel))
			{
				if (IsEstimateLine(travelTimeModel))
				{
					// A missing estimate counts as zero hours, so an estimate line always yields a
					// duration, possibly zero.
					startTime = TimeSpan.FromHours(travelTimeModel.EstimatedTravelTimeInHours.GetValueOrDefault());
				}
				else
				{
					// A zero assignment duration means no default, so null is returned instead of
					// a zero span.
					if (travelTimeModel.AssignmentTravelDuration != new TimeSpan())
					{
						startTime = travelTimeModel.AssignmentTravelDuration;
					}
				}
			}

			return startTime;
		}

		/// <summary>
		/// Gets Default Travel start time.
		/// </summary>
		/// <param name="travelTimeModel">Travel time model.</param>
		/// <returns>The default travel start time.</returns>
		static DateTime? GetDefaultStartTime(ActivityTravelTimeItemModel travelTimeModel)
		{
			DateTime? startTime = null;

			// Hours accounting lines are recorded entries and never get a default start time.
			if (!IsHoursAccountingLine(travelTimeModel))
			{
				if (IsEstimateLine(travelTimeModel))
				{
					startTime = travelTimeModel.AssignmentPlannedTravelStartDisplayTime;
				}
				else
				{
					if (travelTimeModel.StartTime != null)
					{
						// An unset DateTime is treated the same as no start time.
						if (travelTimeModel.StartTime != default(DateTime))
						{
							startTime = travelTimeModel.StartTime;
						}
					}
				}
			}

			return startTime;
		}

		static bool IsHoursAccountingLine(ActivityTravelTimeItemModel travelTimeModel)
		{
			return travelTimeModel.HoursAccountingPk != null;
		}

		static bool IsEstimateLine(ActivityTravelTimeItemModel travelTimeModel)
		{
			var isEstimate = false;

			if (travelTimeModel.IsEstimated && !IsHoursAccountingLine(travelTimeModel))
			{
				// An estimate stays an estimate unless it is handled by this device's own service
				// engineer.
				if (string.IsNullOrWhiteSpace(travelTimeModel.HandledByCode) || travelTimeModel.HandledByCode != AppCore.CompanyPreferences.ServiceEngineerId)
				{
					isEstimate = true;
				}
			}

			return isEstimate;
		}

		/// <summary>
		/// Determines if Travel Time can be edited.
		/// </summary>
		/// <param name="assignment">Assignment.</param>
		/// <param name="travelTime">Travel Time.</param>
		/// <returns>Returns true if Travel Time can be edited, otherwise false.</returns>
		public static bool CanTravelTimeBeEdited(AssignmentModel assignment, ActivityNewTravelTimeModel travelTime)
		{
			var canBeEdited = false;

			// Editing needs a line that is neither approved nor processed, on an assignment that
			// can itself be edited.
			if (travelTime != null)
			{
				// Is False
				if (!travelTime.Approved)
				{
					// Is False
					if (!travelTime.Processed)
					{
						// Is True
						if (AssignmentBusinessRules.CanAssignmentBeEdited(assignment))
						{
							canBeEdited = true;
						}
					}
				}
			}

			return canBeEdited;
		}

		/// <summary>
		/// Determines if Travel Time can be deleted.
		/// </summary>
		/// <param name="assignment">Assignment.</param>
		/// <param name="travelTime">Travel Time.</param>
		/// <returns>Returns true if Travel Time can be deleted, otherwise false.</returns>
		public static bool CanTravelTimeBeDeleted(AssignmentModel assignment, ActivityTravelTimeItemModel travelTime)
		{
			// Only hours accounting lines can be deleted, and only while unapproved, unprocessed
			// and on an editable assignment.
			if (travelTime.IsHoursAccountingLine && AssignmentBusinessRules.CanAssignmentBeEdited(assignment) && !travelTime.IsApprovedHoursAccountingLine && !travelTime.IsProcessedHoursAccountingLine)
			{
				return true;
			}

			return false;
		}
	}
}
