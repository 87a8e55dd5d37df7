using System;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.App;
using System.Linq;
using Assignment = Dorveren.MobileX.MobileService.Core.Entities.Assignment;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class VisitTravelModel : Model
    {
        /// <summary>
        /// StartTime, Duration and Distance all pass through to the underlying models.
        /// TravelTimeModel, and TravelDistanceModel for Distance, must be set before these are
        /// used.
        /// </summary>
        public DateTime? StartTime
        {
            get { return TravelTimeModel.StartTime; }
            set { TravelTimeModel.StartTime = value; }
        }
        public DateTime? StartDisplayTime
        {
            get { return TravelTimeModel.StartDisplayTime; }
            // This property is read-only in effect. Values assigned to it are discarded.
            set { }
        }
        public TimeSpan Duration
        {
            get { return TravelTimeModel.Duration; }
            set { TravelTimeModel.Duration = value; }
        }
        public double? Distance
        {
            get { return TravelDistanceModel.ActualQuantityValue; }
            set { TravelDistanceModel.ActualQuantityValue = value; }
        }
        public ActivityNewOtherCostModel TravelDistanceModel
        {
            get
            {
                return GetValue<ActivityNewOtherCostModel>();
            }
            set
            {
                SetValue(value);
            }
        }
        public ActivityNewTravelTimeModel TravelTimeModel
        {
            get
            {
                return GetValue<ActivityNewTravelTimeModel>();
            }
            set
            {
                SetValue(value);
            }
        }
        public AssignmentModelBase AssignmentActualTravelTimeModel
        {
            get
            {
                return GetValue<AssignmentModelBase>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// Gets a VisitTravelModel with a new ActivityNewTravelTimeModel that is prepared to be used to track travel
        /// for the specified assignment and visit.
        /// </summary>
        /// <param name="assignment">Assignment to track travel for.</param>
        /// <param name="visit">Visit to track travel for.</param>
        /// <returns></returns>
        public static VisitTravelModel GetNewVisitTravelModel(IDataConnection connection, AssignmentModel assignment, VisitModel visit)
        {
            VisitTravelModel visitTravel = new VisitTravelModel();

            string estimatedTravelLinePK;
            // This branch is also entered when an estimated line is mandatory but none exists. In
            // that case estimatedTravelLinePK stays null before the Read.
            if (HasEstimatedTravelTime(CommonAppCore.DataConnection, assignment.ServiceOrderCode,
                    assignment.ActivityLineNumber, out estimatedTravelLinePK)
                || AppCore.CompanyPreferences.IsEstimatedTravelLineMandatory(assignment.ServiceDepartmentCode))
            {
                // Get the activity new travel time model to start tracking travel
                var estimatedTravelModel =
                    CommonAppCore.DataConnection.Read<OtherCost, ActivityNewTravelTimeModel>(
                        estimatedTravelLinePK);

                // A fresh travel line is created from the assignment. It reuses the estimated
                // line's OtherCostLineNumber as TravelLineNumber and clears Pk, so the insert in
                // StartTravel creates a new record instead of overwriting the estimated one.
                visitTravel.TravelTimeModel = ActivityNewTravelTimeModel.New(assignment);
                visitTravel.TravelTimeModel.TravelLineNumber = estimatedTravelModel.OtherCostLineNumber;
                visitTravel.TravelTimeModel.Pk = null;
            }
            else
            {
                visitTravel.TravelTimeModel = ActivityNewTravelTimeModel.New(assignment);
            }

            // The new line is marked as an open travel start with zero duration, stamped in UTC.
            // GetVisitTravelTime later finds it again by IsTravelStart = 1.
            visitTravel.TravelTimeModel.IsTravelStart = true;
            visitTravel.TravelTimeModel.StartTime = DateTimeUtils.GetUtcNow();
            visitTravel.TravelTimeModel.Duration = default(TimeSpan);
            // The assignment is looked up by its Pk, and the visit is passed along. Its actual
            // travel start and finish times are updated by StartTravel and StopTravel.
            visitTravel.AssignmentActualTravelTimeModel = AssignmentModelBase.GetAssignmentForActualTravelTimes(CommonAppCore.DataConnection, assignment.Pk, visit);

            return visitTravel;
        }

        /// <summary>
        /// Gets a VisitTravelModel that contains a VisitTravelTime for the visit in its VisitTravelTime property, a distance model
        /// for it's Distance property built from the ServiceOrderId of the visit and a distance unit retrieved from the
        /// CFDLP preference by the ServiceEngineerId this app is configured for.
        /// </summary>
        /// <param name="visit">Visit to retrieve a VisitTravelModel for.</param>
        /// <returns></returns>
        public static VisitTravelModel GetVisitTravelModel(IDataConnection connection, VisitModel visit)
        {
            return new VisitTravelModel
            {
                TravelTimeModel = GetVisitTravelTime(connection, visit),
                TravelDistanceModel = GetDistanceModel(visit.ServiceOrderCode, visit.ActivityLineNumber, visit.ServiceDepartmentCode),
                AssignmentActualTravelTimeModel = GetAssignmentActualTravelTimeModel(connection, visit)
            };
        }

        /// <summary>
        /// Indicate that travel has started. This will add a TravelTime to the database. It will also update the AssignmentModel.ActualTravelStartTime with
        /// the formerly set StartTime and put the AssignmentModel status on Started.
        /// </summary>
        /// <returns>Whether or not the database operations were successful.</returns>
        public WriteResult StartTravel()
        {
            // The assignment's start time is only touched after the travel line has been inserted.
            // GPS data is only up-synced once both writes have succeeded.
            WriteResult result = TravelTimeModel.Insert();

            if (result.IsSuccessful)
            {
                result = UpdateAssignmentActualTravelStartTime();
            }

            if (result.IsSuccessful)
            {
                EmployeeGpsDataModel.UpSyncGPSInformation(CommonAppCore.DataConnection);
            }
            return result;
        }

        /// <summary>
        /// Indicate that travel has stopped. This will add a TravelTime to the database. It will also update the distance with the distance
        /// supplied by the TravelDistanceModel (but only if the supplied Distance is greater than 0). This updates different entities based on wheter or not
        /// the travel was a real travel time or was deleted. In the latter case, travel Model properties have to be updated asap, BEFORE being used in this method.
        /// </summary>
        /// <param name="travelTimeDeleted">Whether or not the stop travel flow had to delete the travel model. This is a special case
        /// scenario in which the normal stop travel flow results in the travel times from the past 4 hours to be deleted instead of appended to a visit report.
        /// It is essential to correctly set the StartTime, Duration and Distance values on the class this method is called from.</param>
        /// <returns>Whether or not the database operations were successful.</returns>
        public WriteResult StopTravel(bool travelTimeDeleted = false)
        {
            WriteResult result = new WriteResult();

            // For a normal stop, the open travel line is closed by clearing IsTravelStart and
            // marking it checked. Only after that update succeeds is the assignment finish time
            // written.
            if (!travelTimeDeleted)
            {
                TravelTimeModel.IsTravelStart = false;
                // A loaded line's flag counts as changed only from its default, so false is written
                // only when forced.
                TravelTimeModel.PropertyBag.SetDirty(new System.Collections.Generic.List<string> { nameof(TravelTimeModel.IsTravelStart) });
                TravelTimeModel.IsChecked = true;
                result = TravelTimeModel.Update();

                if (result.IsSuccessful)
                {
                    result = UpdateAssignmentActualTravelFinishTime();
                }
            }
            else
            {
                // When the travel time was deleted, there is no line to close. Instead, the
                // assignment's actual travel start time is undone.
                result = UpdateAssignmentActualTravelStartTime(true);
            }

            // A distance line is only inserted when a positive distance was entered and the
            // earlier writes succeeded. A null or zero distance adds no cost line.
            if (result.IsSuccessful && Distance > 0)
            {
                TravelDistanceModel.IsChecked = true;
                result = TravelDistanceModel.Insert();
            }

            if (result.IsSuccessful)
            {
                EmployeeGpsDataModel.UpSyncGPSInformation(CommonAppCore.DataConnection);
            }

            return result;
        }

        /// <summary>
        /// Deletes the travel time.
        /// </summary>
        /// <returns></returns>
        public DeleteResult DeleteTravelTime()
        {
            // The HoursAccounting record is built from the travel line's Pk alone, and that record
            // is what gets deleted.
            HoursAccounting hoursAccounting = TransactionalEntity.New<HoursAccounting>(TravelTimeModel.Pk);
            
            return HoursAccounting.Delete(CommonAppCore.DataConnection, hoursAccounting);
        }

        private static ActivityNewTravelTimeModel GetVisitTravelTime(IDataConnection connection, VisitModel visit)
        {
            // This only matches the open travel start for this visit, service order and configured
            // engineer. If none exists, it returns null.
            var query = 
                @"SELECT HRA.* FROM HoursAccounting AS HRA " +
                "JOIN Assignment AS ASS ON ASS.ServiceOrderCode = HRA.ServiceOrderCode AND ASS.ActivityLineNumber = HRA.ActivityLineNumber " +
                "JOIN VisitAssignment AS VSA ON VSA.AssignmentPk = ASS.Pk " +
                "WHERE HRA.ServiceOrderCode = ?2 AND HRA.ServiceEngineerId = ?3 AND HRA.IsTravelStart = 1 AND VSA.VisitId = ?1";

            return
                connection.Query<ActivityNewTravelTimeModel>(query, visit.Id, visit.ServiceOrderCode,
                    AppCore.CompanyPreferences.ServiceEngineerId).FirstOrDefault();
        }

        private static bool HasEstimatedTravelTime(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, out string primaryKey)
        {
            primaryKey = null;

            var query = 
                "SELECT * FROM OtherCost AS OTC " +
                "WHERE OTC.ServiceOrderCode = ?1 AND OTC.ActivityLineNumber = ?2 AND OTC.IsEstimated = 1 AND OTC.OtherCostTravelType = 'time'";


            OtherCost estimatedCost = dataConnection.Query<OtherCost>(query, serviceOrderCode, activityLineNumber).FirstOrDefault();

            if (estimatedCost != null)
            {
                primaryKey = estimatedCost.Pk;
            }

            // This is only true when a matching estimated 'time' line exists with a non-blank Pk.
            // When several lines match, the first one returned is used.
            return !String.IsNullOrWhiteSpace(primaryKey);
        }
        
        private static ActivityNewOtherCostModel GetDistanceModel(string serviceOrderCode, int activityLineNumber, string office)
        {
            // The values are set before the model is marked new, so they count as changes and the
            // insert writes them.
            return Model.New<ActivityNewOtherCostModel>(model =>
            {
                model.OtherCostType = OtherCost.CostType.Travel;
                model.OtherCostTravelType = OtherCost.TravelType.Mileage;
                // A new local line number is drawn every time a distance model is built, even if no
                // distance is ever inserted.
                model.OtherCostLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(CommonAppCore.DataConnection);
                model.ServiceOrderCode = serviceOrderCode;
                model.ActivityLineNumber = activityLineNumber;
                model.Office = office;
                // The distance unit and the handling engineer come from company preferences for the
                // visit's department.
                model.ActualQuantityUnitCode = AppCore.CompanyPreferences.GetTravelDistanceUnit(office);
                model.ActualFrequency = 1;
                model.HandledByCode = AppCore.CompanyPreferences.ServiceEngineerId;
            });
        }

        private static AssignmentModelBase GetAssignmentActualTravelTimeModel(IDataConnection connection, VisitModel visit)
        {
            // Only assignments that already have a travel start are returned. For a visit whose
            // travel was never started, this yields an empty AssignmentModelBase.
            var query =
               "SELECT ASS.* FROM Assignment AS ASS" +
               " JOIN VisitAssignment AS VSA ON ASS.Pk = VSA.AssignmentPk" +
               " WHERE VSA.VisitId = ?1 AND VSA.ServiceEngineerId = ?2 AND ASS.ActualTravelStartTime IS NOT NULL";

            var assignmentModels = connection.Query<AssignmentModelBase>(query, visit.Id, AppCore.CompanyPreferences.ServiceEngineerId);

            if (assignmentModels.Count > 0)
            {
                return assignmentModels.FirstOrDefault();
            }
            
            // An empty model is returned instead of null, so the status checks in the update
            // methods never dereference null.
            return new AssignmentModelBase();
        }

        private WriteResult UpdateAssignmentActualTravelStartTime(bool undoActualTravelStartTime = false)
        {
            WriteResult result = new WriteResult();

            // The start time is only written or undone while the assignment is still Accepted. If
            // it is in any other status, nothing is written and the default WriteResult is
            // returned.
            if (AssignmentActualTravelTimeModel.AssignmentStatus == Assignment.Status.Accepted)
            {
                // Once a finish time exists, the start time is left alone. This means an undo
                // after a completed travel cannot clear a start that belongs to a finished leg.
                if (!AssignmentActualTravelTimeModel.ActualTravelFinishTime.HasValue)
                {
                    // When undoing, the start time is cleared to null rather than set. The
                    // deleted-travel path in StopTravel relies on this.
                    AssignmentActualTravelTimeModel.ActualTravelStartTime = !undoActualTravelStartTime ? StartTime : null;

                    result = AssignmentModelBase.Update(CommonAppCore.DataConnection, AssignmentActualTravelTimeModel);
                }
            }

            return result;
        }

        private WriteResult UpdateAssignmentActualTravelFinishTime()
        {
            WriteResult result = new WriteResult();

            // A finish time is recorded for Accepted or Started assignments. It needs an existing
            // start time and no earlier finish time, so a second stop never overwrites the first
            // finish.
            if (AssignmentActualTravelTimeModel.AssignmentStatus == Assignment.Status.Accepted
                || AssignmentActualTravelTimeModel.AssignmentStatus == Assignment.Status.Started)
            {
                if (AssignmentActualTravelTimeModel.ActualTravelStartTime.HasValue)
                {
                    if (!AssignmentActualTravelTimeModel.ActualTravelFinishTime.HasValue)
                    {
                        // Finish time is start plus the tracked duration. For example, a start of
                        // 08:10 UTC with a duration of 0:45 gives 08:55. This requires StartTime
                        // to have a value. The outer checks only prove that the assignment's own
                        // ActualTravelStartTime is set, not this model's StartTime.
                        AssignmentActualTravelTimeModel.ActualTravelFinishTime = StartTime.Value.Add(Duration);

                        result = AssignmentModelBase.Update(CommonAppCore.DataConnection, AssignmentActualTravelTimeModel);
                    }
                }
            }

            return result;
        }
    }
}
