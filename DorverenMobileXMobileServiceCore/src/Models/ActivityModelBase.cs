/*
 * Extends the Activity entity with query, validation and save helpers for models that implement
 * IValidatableActivityModel. GetActivitiesByVisit runs raw SQL over a fixed column list to load
 * all activities of a visit. Update decides whether a write is needed, runs Validate, reloads the
 * stored Activity by Pk and saves only the dirty values onto it. The explicit IValidatableModel
 * members forward to the inherited Activity implementations.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.MobileService.Core.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityModelBase
        : Activity
        , IValidatableActivityModel
    {
        /// <summary>
        /// Plain auto-property, not routed through any inherited member.
        /// </summary>
        public String ActivityDescription { set; get; }

        #region Static Methods

        /// <summary>
        /// Every column carries the ACT alias, so it only fits queries whose FROM clause names
        /// Activity AS ACT, as GetActivitiesByVisit does.
        /// </summary>
        private static String SqlFieldsString()
        {
            return @" ACT.Pk, ACT.ServiceOrderCode, ACT.ActivityLineNumber, ACT.Description, ACT.ActivityStatus, ACT.ReferenceActivity, ACT.ServiceTypeCode, ACT.ActivityLocationAddressCode, ACT.InstallationGroup, ACT.TopItem, ACT.TopSerialNumber, ACT.TopItemDescription, ACT.Item, ACT.SerialNumber, ACT.ItemDescription, ACT.ActivityPlannedStartTime, ACT.ActivityPlannedFinishTime, ACT.EarliestStartTime, ACT.LatestFinishTime, ACT.ActivityDuration, ACT.PricingMethod, ACT.FixedPriceAmountValue, ACT.FixedPriceAmountCurrencyCode, ACT.FixedPriceAmountDisplayFormat, ACT.TaxAmountValue, ACT.TaxAmountCurrencyCode, ACT.TaxAmountDisplayFormat, ACT.ProblemPriorityValue, ACT.CustomerPriorityValue, ACT.SerializedItemPriorityValue, ACT.ReportedProblemCode, ACT.ExpectedProblemCode, ACT.ExpectedSolutionCode, ACT.ActualProblemCode, ACT.ActualSolutionCode, ACT.ActivityText, ACT.ProblemText, ACT.SolutionText, ACT.Call, ACT.CoverageTypeCode";
        }

        /// <summary>
        /// Returns every activity in the same visit as the assignment identified by the three keys.
        /// VASS is that assignment and VVTA its visit links. VTA holds all links with the same
        /// VisitId, and ASS and ACT are the assignments and activities those links point to. The
        /// given assignment's own activity is included.
        /// </summary>
        public static List<ActivityModelBase> GetActivitiesByVisit(IDataConnection connection, 
          String serviceOrderCode, int activityLineNumber, int assignmentLineNumber)
        {
            string sql = "SELECT " + SqlFieldsString() +
              " FROM Activity AS ACT JOIN Assignment AS ASS ON ACT.ServiceOrderCode = ASS.ServiceOrderCode AND ACT.ActivityLineNumber = ASS.ActivityLineNumber JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk JOIN VisitAssignment AS VVTA ON VTA.VisitId = VVTA.VisitId JOIN Assignment AS VASS ON VVTA.AssignmentPk = VASS.Pk WHERE VASS.ServiceOrderCode = ? AND VASS.ActivityLineNumber = ? AND VASS.AssignmentLineNumber = ?";
            return connection.Query<ActivityModelBase>(sql, serviceOrderCode, activityLineNumber, assignmentLineNumber);
        }

        public static WriteResult Update(IDataConnection connection, IValidatableActivityModel validatableModel,
          Activity originalEntityInstance = null, UpdateAction updateAction = UpdateAction.None,
          Boolean forceWrite = false, Boolean onlyValidate = false)
        {
            // Nothing is written when the model is clean, unless forceWrite is set or a delete was
            // requested. In that case the empty WriteResult is returned in its default state.
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Delete)
                return new WriteResult();

            WriteResult result = Validate(connection, validatableModel);
            // When onlyValidate is set, the method stops after validation and returns that result
            // without touching storage.
            if (result.WriteState != WriteState.NotValid && !onlyValidate)
            {
                // The stored row is reloaded so that only the model's dirty values are copied onto
                // it, and all other columns keep their stored values.
                Activity activity = connection.Read<Activity>(validatableModel.Pk);

                if (activity == null)
                {
                    // There is no stored activity for the model's Pk, so nothing is saved.
                    result.WriteState = WriteState.MissingMasterData;
                }
                else
                {
                    activity.UpdateOnlyDirty(validatableModel);
                    result = activity.Save(connection);
                    // Original values are refreshed only after a successful save. After a failed
                    // save the model keeps its earlier original values and can be saved again.
                    if (result.IsSuccessful)
                        validatableModel.UpdateOriginalValues();
                }
            }

            return result;
        }

        /// <summary>
        /// Clears the model's errors first, then reports NotValid only if HasErrors is still true
        /// afterwards; it records no errors of its own.
        /// </summary>
        static private WriteResult Validate(IDataConnection connection, IValidatableActivityModel validatableModel)
        {
            WriteResult result = new WriteResult();
            validatableModel.ClearErrors();
            result.WriteState = validatableModel.HasErrors ? WriteState.NotValid : result.WriteState;
            return result;
        }

        /// <summary>
        /// The IValidatableModel members are implemented explicitly, so they can be reached only
        /// through the interface. Each one forwards to the inherited Activity member of the same
        /// name.
        /// </summary>
        void IValidatableModel.UpdateOriginalValues()
        {
            base.UpdateOriginalValues();
        }

        DateTime? IValidatableModel.LocalChangeTime
        {
            get { return base.LocalChangeTime; }
            set { base.LocalChangeTime = value; }
        }

        void IValidatableModel.AddError(String propertyName, String errorMessageName)
        {
            base.AddError(propertyName, errorMessageName);
        }

        void IValidatableModel.AddError(String propertyName, String errorMessageName, Object replacement1)
        {
            base.AddError(propertyName, errorMessageName, replacement1);
        }

        void IValidatableModel.AddError(String propertyName, String errorMessageName, Object replacement1, Object replacement2)
        {
            base.AddError(propertyName, errorMessageName, replacement1, replacement2);
        }

        void IValidatableModel.AddError(String propertyName, String errorMessageName, Object replacement1, Object replacement2, Object replacement3)
        {
            base.AddError(propertyName, errorMessageName, replacement1, replacement2, replacement3);
        }

        void IValidatableModel.NotifyErrorsChanged(String propertyName)
        {
            base.NotifyErrorsChanged(propertyName);
        }
        #endregion Static Methods
    }
}
