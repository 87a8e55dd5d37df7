/*
 * Reads assignment rows with SQL queries that share one column list, and writes edited assignment
 * models back after validating them. Each query builds its SELECT from SqlFieldsString and passes
 * its arguments to connection.Query as positional parameters, so argument order must match the
 * order of the ? placeholders. Update is the write path: it skips unchanged models, runs Validate,
 * then applies the model's changes to the stored row and saves it. Validate only records errors on
 * the model, and the explicit interface members route those calls to the Assignment base.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Attributes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class AssignmentModelBase : Assignment, IValidatableAssignmentModel
    {
        [KeepablePropertyMethod]
        private static string SqlFieldsString()
        {
            // This column list is shared by every SELECT in this class and uses the ASS alias, so
            // each query must alias the Assignment table it reads as ASS.
            return (
                " ASS.Pk" +                             // 0
                ", ASS.ServiceOrderCode" +             // 1
                ", ASS.ActivityLineNumber" +           // 2
                ", ASS.AssignmentLineNumber" +         // 3
                ", ASS.ServiceEngineerId" +            // 4
                ", ASS.AssignmentStatus" +             // 5
                ", ASS.PlannedTravelStartTime" +       // 6
                ", ASS.PlannedTravelFinishTime" +      // 7
                ", ASS.ActualTravelStartTime" +        // 8
                ", ASS.ActualTravelFinishTime" +       // 9
                ", ASS.AssignmentPlannedStartTime" +   // 10
                ", ASS.AssignmentPlannedFinishTime" +  // 11
                ", ASS.TravelDuration" +               // 12
                ", ASS.TravelDistanceValue" +          // 13
                ", ASS.TravelDistanceUnit" +           // 14
                ", ASS.TravelDistanceDisplayFormat" +  // 15
                ", ASS.AssignmentDuration" +           // 16
                ", ASS.ActualStartTime" +              // 17
                ", ASS.ActualFinishTime" +             // 18
                ", ASS.AcceptTime" +                   // 19
                ", ASS.CompletionTime" +               // 20
                ", ASS.AssignmentText" +               // 21
                ", ASS.RejectTime" +                   // 22
                ", ASS.RejectReasonCode" +             // 23
                ", ASS.AssignmentText" +               // 24
                ", ASS.TransactionId" +                // 25
                ", ASS.LocalChangeTime" +              // 26
                ", ASS.UpSyncQueueId"                  // 27
            );
        }
        
        /// <summary>
        /// Finds the visits that hold the assignment keyed by order code, activity line and
        /// assignment line (VASS). It then returns the assignments in those visits (ASS) that
        /// belong to the given engineer. VisitAssignment is joined twice: VTA links each candidate
        /// to its visit, and VVTA links that same visit back to the keyed assignment.
        /// </summary>
        public static List<AssignmentModelBase> GetAssignmentsByVisit(IDataConnection connection, string serviceOrderCode, int activityLineNumber, int assignmentLineNumber, string serviceEngineerId)
        {
            string sql = $"SELECT {SqlFieldsString()}" +
                " FROM Assignment AS ASS" +
                " JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk" +
                $" JOIN VisitAssignment AS VVTA ON VTA.{VisitAssignment_.VisitId} = VVTA.{VisitAssignment_.VisitId}" +
                $" JOIN Assignment AS VASS ON VVTA.{VisitAssignment_.AssignmentPk} = VASS.{Assignment_.Pk}" +
                $" WHERE VASS.{Assignment_.ServiceOrderCode} = ?" +
                $" AND VASS.{Assignment_.ActivityLineNumber} = ?" +
                $" AND VASS.{Assignment_.AssignmentLineNumber} = ?" +
                $" AND ASS.{Assignment_.ServiceEngineerId} = ?";

            // Arguments bind in placeholder order: order code, activity line, assignment line,
            // engineer. An assignment that shares more than one visit with the keyed assignment
            // comes back once per shared visit.
            return connection.Query<AssignmentModelBase>(sql, serviceOrderCode, activityLineNumber, assignmentLineNumber, serviceEngineerId);
        }

        /// <summary>
        /// This is used for bundle activity case. #1107938
        /// When perform travel, there might be situation that multiple Assignment assigned to one visit that has multiple Assignment that had been assigned to multiple Assignment.
        /// To record the actual travel times correctly, we need to query these all Assignment Pk and calculate travel duration from one Visit to an other Visit.
        /// </summary>
        public static List<AssignmentModelBase> GetAssignmentsByActivity(IDataConnection connection, ActivityModelBase activity)
        {
            // The inner join drops the activity's assignments that have no visit link, and returns
            // an assignment once per visit link.
            string sql = $"SELECT {SqlFieldsString()}" +
                " FROM Assignment AS ASS" +
                " JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk" +
                " WHERE ASS.ServiceOrderCode = ?" +
                " AND ASS.ActivityLineNumber = ?";

            // Only the order code and activity line filter the rows, so assignments of all
            // engineers are included.
            return connection.Query<AssignmentModelBase>(sql, activity.ServiceOrderCode, activity.ActivityLineNumber);
        }

        /// <summary>
        /// Getting Assignment model for performing assignment travel times.
        /// #1110233 - For Multiple Assignment case, the travel time should be read by Visit.
        ///            It means that in this case there might be two Assignment in the Visit, but there is only one Assignment will be returned, that should be the first Assignment in the Visit.
        /// </summary>
        public static AssignmentModelBase GetAssignmentForActualTravelTimes(IDataConnection connection, string assignmentPk, VisitModel visit)
        {
            // For any visit whose MaxStatusCode is not Accepted, an empty model is returned
            // instead of null.
            if (visit.MaxStatusCode != VisitStatus.Accepted)
            {
                return new AssignmentModelBase();
            }

            // ?1 binds assignmentPk. The status is an inline literal built from the enum, so a row
            // in any other status yields no result.
            string sql = $"SELECT {SqlFieldsString()}" +
                " FROM Assignment AS ASS" +
                $" WHERE ASS.{Assignment_.Pk} = ?1" +
                $" AND ASS.{Assignment_.AssignmentStatus} = '{Common.Utils.EnumToLnString(Entities.Assignment.Status.Accepted)}'";    // actual travelling only can be started when AB is accepted.

            // FirstOrDefault gives null when no row matches, so callers can receive either an
            // empty model or null.
            return connection.Query<AssignmentModelBase>(sql, assignmentPk).FirstOrDefault();
        }

        /// <summary>
        /// Example: a model with only AssignmentPlannedFinishTime changed passes the dirty check
        /// and is validated. If it is valid, that change is applied to the row read by Pk and
        /// saved. With onlyValidate true, the call stops after Validate and returns its result.
        /// </summary>
        public static WriteResult Update(IDataConnection connection, IValidatableAssignmentModel validatableModel, Activity originalEntityInstance = null, UpdateAction updateAction = UpdateAction.None, bool forceWrite = false, int? transactionId = null, bool onlyValidate = false)
        {
            var result = new WriteResult();

            // Allow identney operations to pass through with no action required
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
            {
                return result;
            }

            // Validation runs before any read, so an invalid model never reaches the stored row,
            // and its errors stay on the model.
            result = Validate(connection, validatableModel);
            if (result.WriteState != WriteState.NotValid && !onlyValidate)
            {
                Assignment assignment = connection.Read<Assignment>(validatableModel.Pk);
                if (assignment != null)
                {
                    assignment.UpdateOnlyDirty(validatableModel);
                    result = assignment.Save(connection);
                    if (result.IsSuccessful)
                    {
                        // Original values are reset only after a successful save, so a failed save
                        // leaves the model dirty and the call can be repeated.
                        validatableModel.UpdateOriginalValues();
                    }
                }
                else
                {
                    // No stored row has this Pk, so nothing is written.
                    result.WriteState = WriteState.NoUpdatableRecordFound;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks only the planned start and finish times, and only when one of them changed.
        /// Failures are recorded through AddError, not thrown.
        /// </summary>
        private static WriteResult Validate(IDataConnection connection, IValidatableAssignmentModel validatableModel)
        {
            var result = new WriteResult();

            // Clearing first makes HasErrors at the end reflect this run only.
            validatableModel.ClearErrors();

            #region Field Validation
            if (validatableModel.IsDirty(Assignment_.AssignmentPlannedStartTime))
            {
                if (!validatableModel.AssignmentPlannedStartTime.HasValue)
                {
                    validatableModel.AddError(Assignment_.AssignmentPlannedStartTime, ExceptionMessages.ValidationFieldCannotBeEmpty,
                        CommonAppCore.LabelDictionary[MobileService.Core.Labels.PlannedStartDateTime].LabelText);
                }

                // The change is rejected only when both rules refuse: moving is not allowed for
                // the status and the activity rules do not allow editing.
                if (!AssignmentBusinessRules.MoveAssignmentAllowed(validatableModel.AssignmentStatus)
                    && !ActivityBusinessRules.CanEdit(validatableModel))
                {
                    validatableModel.AddError(Assignment_.AssignmentPlannedStartTime, ExceptionMessages.ValidationFieldCannotBeChanged,
                        CommonAppCore.LabelDictionary[MobileService.Core.Labels.PlannedStartDateTime].LabelText);
                }
            }

            if (validatableModel.IsDirty(Assignment_.AssignmentPlannedFinishTime))
            {
                if (!validatableModel.AssignmentPlannedFinishTime.HasValue)
                {
                    validatableModel.AddError(Assignment_.AssignmentPlannedFinishTime, ExceptionMessages.ValidationFieldCannotBeEmpty,
                        CommonAppCore.LabelDictionary[MobileService.Core.Labels.PlannedFinishDateTime].LabelText);
                }

                if (!AssignmentBusinessRules.MoveAssignmentAllowed(validatableModel.AssignmentStatus)
                    && !ActivityBusinessRules.CanEdit(validatableModel))
                {
                    validatableModel.AddError(Assignment_.AssignmentPlannedFinishTime, ExceptionMessages.ValidationFieldCannotBeChanged,
                        CommonAppCore.LabelDictionary[MobileService.Core.Labels.PlannedFinishDateTime].LabelText);
                }
            }

            // The order check needs both times. A missing time was already reported above.
            // Example: start 10:00 and finish 09:30 compare greater than zero, so the error goes
            // on the finish field; equal times pass.
            if (validatableModel.IsDirty(Assignment_.AssignmentPlannedStartTime) || validatableModel.IsDirty(Assignment_.AssignmentPlannedFinishTime))
            {
                if (validatableModel.AssignmentPlannedStartTime.HasValue)
                {
                    if (validatableModel.AssignmentPlannedFinishTime.HasValue)
                    {
                        if (DateTime.Compare(validatableModel.AssignmentPlannedStartTime.Value, validatableModel.AssignmentPlannedFinishTime.Value) > 0)
                        {
                            validatableModel.AddError(Assignment_.AssignmentPlannedFinishTime, ExceptionMessages.ValidationFieldMustBeLaterThanOrEqualToOtherField,
                                CommonAppCore.LabelDictionary[MobileService.Core.Labels.PlannedFinishDateTime].LabelText,
                                CommonAppCore.LabelDictionary[MobileService.Core.Labels.PlannedStartDateTime].LabelText);
                        }
                    }
                }
            }
            #endregion

            // Without errors, WriteState keeps the value a new WriteResult starts with, which
            // Update treats as valid because it only tests for NotValid.
            result.WriteState = validatableModel.HasErrors ? WriteState.NotValid : result.WriteState;

            return result;

        }

        /// <summary>
        /// These explicit members forward to the Assignment base, so state, original values and
        /// errors set through the interface live on the entity itself.
        /// </summary>
        Common.UpdatableEntityState IValidatableAssignmentModel.State { get => base.State; set => base.State = value; }

        void IValidatableModel.UpdateOriginalValues()
        {
            base.UpdateOriginalValues();
        }

        DateTime? IValidatableModel.LocalChangeTime { get => base.LocalChangeTime; set => base.LocalChangeTime = value; }

        void IValidatableModel.AddError(string propertyName, string errorMessageName)
        {
            base.AddError(propertyName, errorMessageName);
        }

        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1)
        {
            base.AddError(propertyName, errorMessageName, replacement1);
        }

        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2)
        {
            base.AddError(propertyName, errorMessageName, replacement1, replacement2);
        }

        void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2, object replacement3)
        {
            base.AddError(propertyName, errorMessageName, replacement1, replacement2, replacement3);
        }

        void IValidatableModel.NotifyErrorsChanged(string propertyName)
        {
            base.NotifyErrorsChanged(propertyName);
        }
    }
}
