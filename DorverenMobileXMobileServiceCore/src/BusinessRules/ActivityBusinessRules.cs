using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using JetBrains.Annotations;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using static Dorveren.MobileX.MobileService.Core.Entities.Activity;
using static Dorveren.MobileX.MobileService.Core.Entities.Assignment;
using static Dorveren.MobileX.MobileService.Core.Entities.ServiceOrder;
using Dorveren.MobileX.MobileService.Core.Models;

// ReSharper disable once CheckNamespace
namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    /// <summary>
    /// Static edit, delete, change-item and priority rules for activities and their assignments;
    /// several rules query the local database through the shared data connection.
    /// </summary>
    public static class ActivityBusinessRules
    {
        const int DefaultAddressValueForNullValues = 100;

        /// <summary>
        /// Determines the actividy address code.
        /// </summary>
        /// <param name="assignment">The assignment</param>
        /// <returns>Activity location address code</returns>
        static string DetermineLocationAddressCode(AssignmentModel assignment)
        {
            // The activity's own location wins; the service order location is used only when the
            // activity code is null, empty or whitespace.
            string address = assignment.ActivityLocationAddressCode;
            if (string.IsNullOrWhiteSpace(address))
            {
                address = assignment.ServiceOrderLocationAddressCode;
            }
            return address;
        }

        /// <summary>
        /// Determines the activity priority value based on the priorities
        /// of the problem code, customer, and serialized item.
        /// </summary>
        /// <param name="problemPriorityValue">Problem priority value</param>
        /// <param name="customerPriorityValue">Customer priority value</param>
        /// <param name="serializedItemPriorityValue">Serialized Item priority value</param>
        /// <returns>The non-zero activity priority value</returns>
        public static int DetermineActivityPriority([CanBeNull] int? problemPriorityValue, [CanBeNull] int? customerPriorityValue, [CanBeNull] int? serializedItemPriorityValue)
        {
            // Null and zero inputs are replaced by 100 so they never win the minimum below.
            int? activityPriority = DefaultAddressValueForNullValues;

            int? setOfActivities = (problemPriorityValue.GetValueOrDefault() == 0 ? activityPriority : problemPriorityValue);
            int? customerPriority = (customerPriorityValue.GetValueOrDefault() == 0 ? activityPriority : customerPriorityValue);
            serializedItemPriorityValue = (serializedItemPriorityValue.GetValueOrDefault() == 0 ? activityPriority : serializedItemPriorityValue);

            // The lowest value wins. Example: problem 0, customer 30, item null gives min(100, 30,
            // 100) = 30.
            int minPriority = (new int[] { setOfActivities.Value, customerPriority.Value, serializedItemPriorityValue.Value }).Min();
            // When all three are null or zero the minimum is 100 and the result is 0. A real
            // minimum of exactly 100 also gives 0.
            return minPriority != DefaultAddressValueForNullValues ? minPriority : 0;
        }

        /// <summary>
        /// Move Activity methods.
        /// </summary>
        /// <param name="activityStatus">Current Activity Status</param>
        /// <param name="isRental">Is rental</param>
        /// <returns>Bool, returns false if move is not allowed.</returns>
        public static bool MoveActivityAllowed(Entities.Activity.Status activityStatus, bool isRental)
        {
            // The company preference is checked first, so no status or rental state can allow a
            // move once rescheduling is off.
            if (!AppCore.CompanyPreferences.CanRescheduleVisits)
                return false;
            if (activityStatus != Entities.Activity.Status.Released)
                return false;
            if (isRental)
                return false;
            return true;
        }

        /// <summary>
        /// Check if the Serial Number is editable.
        /// </summary>
        /// <param name="model">The Assignment being edited</param>
        /// <param name="isItemEditable">The Item is editable for this activity</param>
        /// <returns>True if the Serial number is editable</returns>
        public static bool IsSerialNumberEditable(VisitNewActivityModel model, bool isItemEditable)
        {
            bool isEditable = false;

            if (model != null)
            {
                // An unserialized item blocks serial number editing; with no item chosen yet, the
                // serial number may still be edited.
                if (model.IsItemSerialized || String.IsNullOrWhiteSpace(model.Item))
                {
                    if (isItemEditable)
                    {
                        isEditable = true;
                    }
                    else if (CanEdit(model))
                    {
                        isEditable = true;
                    }
                }
            }

            return isEditable;
        }

        /// <summary>
        /// Determines if the Assignment object can be edited.
        /// </summary>
        /// <param name="assignmentModel">The Assignment model</param>
        /// <returns>True if yes, false if not</returns>
        public static bool CanEdit(AssignmentModel assignmentModel)
        {
            // Editing follows exactly the deletion rule, so any change to CanDelete also changes
            // what can be edited.
            return CanDelete(assignmentModel);
        }

        /// <summary>
        /// Determines if the IValidatableAssignmentModel object can be edited.
        /// </summary>
        /// <param name="validatableModel">The IValidatableAssignmentModel model</param>
        /// <returns>True if yes, false if not</returns>
        public static bool CanEdit(IValidatableAssignmentModel validatableModel)
        {
            // Copies the model into an AssignmentModel so the same deletion rule applies. Pk and
            // State are set separately after Fill.
            AssignmentModel assignment = new AssignmentModel();
            assignment.Fill(validatableModel);
            assignment.Pk = validatableModel.Pk;
            assignment.State = validatableModel.State;
            return CanDelete(assignment);
        }

        /// <summary>
        /// Determines if the VisitNewActivityModel object can be edited.
        /// </summary>
        /// <param name="visitNewActivityModel">The VisitNewActivityModel model</param>
        /// <returns>True if yes, false if not</returns>
        public static bool CanEdit(VisitNewActivityModel visitNewActivityModel)
        {
            AssignmentModel assignment = new AssignmentModel();
            assignment.Fill(visitNewActivityModel);
            assignment.Pk = visitNewActivityModel.Pk;
            assignment.State = visitNewActivityModel.State;
            return CanDelete(assignment);
        }

        /// <summary>
        /// Determines if the Assignment object can be deleted.
        /// </summary>
        /// <param name="assignmentModel">The Assignment model</param>
        /// <returns>True if yes, false if not</returns>
        public static bool CanDelete(AssignmentModel assignmentModel)
        {
            // Only records created locally (state New) that are not rentals can be deleted, and
            // only while no deletion record for the same Pk has been synced yet.
            bool canBeDeleted = true;

            // If the state is something different than Local, the record can't be deleted
            if (assignmentModel.State != UpdatableEntityState.New || assignmentModel.IsRental)
            {
                canBeDeleted = false;
            }
            else
            {
                // Only the first deletion record of each kind for this Pk is looked at; either one
                // being synced blocks deletion.
                ActivityDeleteModel activityDeleteModel = ActivityDeleteModel.GetLocalDeletionList(CommonAppCore.DataConnection, assignmentModel.Pk).FirstOrDefault();
                AssignmentDeleteModel assignmentDeleteModel = AssignmentDeleteModel.GetLocalDeletionList(CommonAppCore.DataConnection, assignmentModel.Pk).FirstOrDefault();

                if (activityDeleteModel?.HasBeenSynced == true || assignmentDeleteModel?.HasBeenSynced == true)
                {
                    canBeDeleted = false;
                }
            }

            return canBeDeleted;
        }

        /// <summary>
        /// The item may not change once the work is done, the assignment is rental or not editable,
        /// or any actual cost or measured inspection is recorded for the activity.
        /// </summary>
        internal static bool IsChangingItemAllowed(AssignmentModel assignmentModel)
        {
            bool isAllowed = true;

            // Activity statuses at or above Completed block, as in CanAssignmentBeEdited.
            if ((assignmentModel.AssignmentStatus == Entities.Assignment.Status.Completed) ||
                (assignmentModel.ActivityStatus >= Entities.Activity.Status.Completed))
            {
                isAllowed = false;
            }
            else if (assignmentModel.IsRental)
            {
                return false;
            }
            else if (!AssignmentBusinessRules.CanAssignmentBeEdited(assignmentModel))
            {
                isAllowed = false;
            }
            else if (ActualOtherCostExists(assignmentModel) || 
                     ActualLaborCostExists(assignmentModel) ||
                     ActualMaterialCostExists(assignmentModel) || 
                     MeasuredInspectionsExists(assignmentModel))
            {
                isAllowed = false;
            }

            return isAllowed;
        }

        /// <summary>
        /// A row counts as actual when it is not estimated, has a nonzero quantity, is checked or
        /// has a handler. Travel rows are excluded, and LIMIT 1 is enough because only existence is
        /// tested.
        /// </summary>
        static bool ActualOtherCostExists(AssignmentModel assignmentModel)
        {
            bool actualIsPresent = false;

            // Check if there is at least one row with an actual value (See option 'Use Always Enter/Require Fields at the final Handling')
            string query = @"SELECT OTC.Pk,
                                     OTC.IsEstimated,
                                     OTC.ActualQuantityValue, 
                                     OTC.IsChecked, 
                                     OTC.HandledByCode
                              FROM OtherCost AS OTC
                              WHERE OTC.ServiceOrderCode = ?1 AND
                                    OTC.ActivityLineNumber = ?2 AND
                                    (OTC.IsEstimated = 0                                    OR  
                                     OTC.ActualQuantityValue <> 0                           OR  
                                     OTC.IsChecked = 1                                      OR 
                                     COALESCE(OTC.HandledByCode, '') <> '' )                AND
                                     OTC.OtherCostType <> 'travel'
                              LIMIT 1"; // Travelcost are also linked to the otherCost, but should be ignored!

            List<OtherCost> otherCostSet = CommonAppCore.DataConnection.Query<OtherCost>(query, assignmentModel.ServiceOrderCode, assignmentModel.ActivityLineNumber);
            if (otherCostSet.Count > 0)
            {
                actualIsPresent = true;
            }
            return actualIsPresent;
        }

        /// <summary>
        /// For labor, only a nonzero actual duration counts. The estimated, checked and handler
        /// columns are selected but not filtered on.
        /// </summary>
        static bool ActualLaborCostExists(AssignmentModel assignmentModel)
        {
            bool actualIsPresent = false;

            // Check if there is at least one row with an actual value (See option 'Use Always Enter/Require Fields at the final Handling')
            string query = @"SELECT LBC.Pk,
                                     LBC.IsEstimated,
                                     LBC.ActualDuration, 
                                     LBC.IsChecked, 
                                     LBC.HandledByCode
                              FROM LaborCost AS LBC
                              WHERE LBC.ServiceOrderCode = ?1 AND
                                    LBC.ActivityLineNumber = ?2 AND
                                    LBC.ActualDuration <> 0                          
                              LIMIT 1";

            List<LaborCost> laborCostSet = CommonAppCore.DataConnection.Query<LaborCost>(query, assignmentModel.ServiceOrderCode, assignmentModel.ActivityLineNumber);
            if (laborCostSet.Count > 0)
            {
                actualIsPresent = true;
            }
            return actualIsPresent;
        }

        /// <summary>
        /// Same rule as other cost, but material rows whose source is 'on.order' are ignored
        /// instead of travel rows.
        /// </summary>
        static bool ActualMaterialCostExists(AssignmentModel assignmentModel)
        {
            bool actualIsPresent = false;

            // Check if there is at least one row with an actual value (See option 'Use Always Enter/Require Fields at the final Handling')
            string query = @"SELECT MTC.Pk,
                                     MTC.IsEstimated,
                                     MTC.ActualQuantityValue
                              FROM MaterialCost AS MTC
                              WHERE MTC.ServiceOrderCode = ?1 AND
                                    MTC.ActivityLineNumber = ?2 AND
                                    (MTC.IsEstimated = 0                               OR  
                                     MTC.ActualQuantityValue <> 0                      OR  
                                     MTC.IsChecked = 1                                 OR 
                                     COALESCE(MTC.HandledByCode, '') <> '' )           AND
                                     MTC.Source <> 'on.order'
                              LIMIT 1";

            List<MaterialCost> materialCostSet = CommonAppCore.DataConnection.Query<MaterialCost>(query, assignmentModel.ServiceOrderCode, assignmentModel.ActivityLineNumber);
            if (materialCostSet.Count > 0)
            {
                actualIsPresent = true;
            }
            return actualIsPresent;
        }

        /// <summary>
        /// Only inspections for this exact item and serial number count, in either measured state.
        /// </summary>
        static bool MeasuredInspectionsExists(AssignmentModel assignmentModel)
        {
            bool actualIsPresent = false;

            // Check if there is at least one row with an measured value
            string query = @"SELECT INS.Pk,
                                     INS.InspectionStatus
                              FROM Inspection AS INS
                              WHERE INS.ServiceOrderCode = ?1 AND
                                    INS.ActivityLineNumber = ?2 AND
                                    INS.ItemCode = ?3 AND
                                    INS.SerialNumber = ?4 AND
                                    ( INS.InspectionStatus = 'measured' OR INS.InspectionStatus = 'measured.local' )
                              LIMIT 1";

            List<MaterialCost> materialCostSet = CommonAppCore.DataConnection.Query<MaterialCost>(query, assignmentModel.ServiceOrderCode, assignmentModel.ActivityLineNumber, assignmentModel.Item, assignmentModel.SerialNumber);
            if (materialCostSet.Count > 0)
            {
                actualIsPresent = true;
            }
            return actualIsPresent;
        }

        /// <summary>
        /// Method checks for records which are not completed yet.
        /// </summary>
        /// <param name="dataConnection"></param>
        /// <param name="serviceOrderCode"></param>
        /// <param name="activityLineNumber"></param>
        /// <returns>Boolean, true if uncompleted records.</returns>
        public static bool UncompletedInspectionsExists(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber)
        {
            // An inspection is complete only when it is 'measured', or 'measured.local' with
            // IsChecked set; every other status counts as uncompleted.
            bool uncompletedInspectionsExists = false;

            // Check if there is at least one row that is not measured yet
            string query = @"SELECT INS.Pk,
                                    INS.InspectionStatus
                              FROM Inspection AS INS
                              WHERE INS.ServiceOrderCode = ?1 AND
                                    INS.ActivityLineNumber = ?2 AND
                                    NOT (INS.InspectionStatus = 'measured' OR (INS.InspectionStatus = 'measured.local' AND INS.IsChecked))
                              LIMIT 1";

            List<MaterialCost> inspectionSet = dataConnection.Query<MaterialCost>(query, serviceOrderCode, activityLineNumber);
            if (inspectionSet.Count > 0)
            {
                uncompletedInspectionsExists = true;
            }

            return uncompletedInspectionsExists;
        }
    }
}
