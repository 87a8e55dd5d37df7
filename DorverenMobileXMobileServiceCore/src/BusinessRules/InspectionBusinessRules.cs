using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Models;

// ReSharper disable once CheckNamespace
namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    using Entities;

    /// <summary>
    /// Contains the business rules related to the Inspection entity.
    /// </summary>
    public static class InspectionBusinessRules
    {
        #region Public Methods

        /// <summary>
        /// Determines if the passed-in Inspection model can be changed.
        /// </summary>
        /// <param name="inspectionModel">The InspectionModel object</param>
        /// <param name="assignmentModel">The AssignmentModel object</param>
        /// <returns>True if it can be changed, false if not</returns>
        public static bool CanInspectionBeChanged(InspectionModel inspectionModel, AssignmentModel assignmentModel)
        {
            var canBeChanged = false;

            if (IsAllowedToChange(inspectionModel, assignmentModel))
            {
                canBeChanged = true;
            }

            return canBeChanged;
        }

        /// <summary>
        /// Determines if the passed-in Inspection model can be deleted.
        /// </summary>
        /// <param name="inspectionModel">Inspection model to validate</param>
        /// <param name="assignmentModel">The AssignmentModel object</param>
        /// <returns>True if it can be changed, false if not</returns>
        public static bool CanInspectionBeDeleted(InspectionModel inspectionModel, AssignmentModel assignmentModel)
        {
            var canBeDeleted = false;

            if (IsAllowedToChange(inspectionModel, assignmentModel))
            {
                canBeDeleted = true;
            }

            return canBeDeleted;
        }

        /// <summary>
        /// Determines if the passed-in Inspection model can be undone.
        /// </summary>
        /// <param name="inspectionModel">Inspection model to validate</param>
        /// <param name="assignmentModel">The AssignmentModel object</param>
        /// <returns>True if it can be changed, false if not</returns>
        public static bool CanInspectionBeUndone(IDataConnection dataconnection,InspectionModel inspectionModel, AssignmentModel assignmentModel)
        {
            var canBeUndone = false;
            
            // Undo also needs a MeasuredLocal status, a sort line number below 900000 and an
            // existing history entry for this inspection.
            if (IsAllowedToChange(inspectionModel, assignmentModel) && CanbeUndone(dataconnection,inspectionModel))
            {
                canBeUndone = true;
            }

            return canBeUndone;
        }

        static bool CanbeUndone(IDataConnection dataconnection, InspectionModel inspectionModel)
        {
            if (inspectionModel.InspectionStatus == Entities.Inspection.Status.MeasuredLocal &&
                inspectionModel.SortLineNumber < CommonAppCore.LOCAL_KEY_OFFSET &&
                BaseClassInstances.GetEntityHistoryIdentifyingInfo(dataconnection, "Inspection", inspectionModel.Pk) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if the passed-in Inspection model is item editable.
        /// </summary>
        /// <param name="inspectionModel">Inspection model to validate</param>
        /// <returns>True if it is item editable, false if not</returns>
        public static bool IsItemEditable(InspectionModel inspectionModel)
        {
            var isEditable = false;

            if (IsInspectionStatusFreeOrMeasuredLocal(inspectionModel))
            {
                isEditable = true;
            }

            return isEditable;
        }

        /// <summary>
        /// Determines if the passed-in Inspection model is serial number editable.
        /// </summary>
        /// <param name="inspectionModel">Inspection model to validate</param>
        /// <returns>True if it is serial number editable, false if not</returns>
        public static bool IsSerialNumberEditable(InspectionModel inspectionModel)
        {
            var isEditable = false;

            if (IsInspectionStatusFreeOrMeasuredLocal(inspectionModel))
            {
                isEditable = true;
            }
            
            return isEditable;
        }

        /// <summary>
        /// Determines if the passed-in Inspection model is measurement type editable.
        /// </summary>
        /// <param name="inspectionModel">Inspection model to validate</param>
        /// <returns>True if it is measurement type editable, false if not</returns>
        public static bool IsMeasurementTypeEditable(InspectionModel inspectionModel)
        {
            var isEditable = false;

            if (IsInspectionStatusFreeOrMeasuredLocal(inspectionModel))
            {
                isEditable = true;
            }

            return isEditable;
        }

        /// <summary>
        /// Determines if the passed-in Inspection model is position editable.
        /// </summary>
        /// <param name="inspectionModel">Inspection model to validate</param>
        /// <returns>True if it is position editable, false if not</returns>
        public static bool IsPositionEditable(InspectionModel inspectionModel)
        {
            var isEditable = false;

            if (IsInspectionStatusFreeOrMeasuredLocal(inspectionModel))
            {
                isEditable = true;
            }

            return isEditable;
        }

        /// <summary>
        /// Determines if the passed-in Inspection model is the inspection text editable.
        /// </summary>
        /// <param name="inspectionModel">Inspection model to validate</param>
        /// <param name="assignmentModel">The AssignmentModel object</param>
        /// <returns>True if it is the inspection text editable, false if not</returns>
        public static bool IsInspectionTextEditable(InspectionModel inspectionModel, AssignmentModel assignmentModel)
        {
            var isEditable = false;

            if (IsAllowedToChange(inspectionModel, assignmentModel))
            {
                isEditable = true;
            }

            return isEditable;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Method returns whether the inspection record is allowed to be changed by the user.
        /// </summary>
        /// <param name="inspectionModel">InspectionModel object</param>
        /// <param name="assignmentModel">The AssignmentModel object</param>
        /// <returns>Returns true when it is allowed, false when not</returns>
        static bool IsAllowedToChange(InspectionModel inspectionModel, AssignmentModel assignmentModel)
        {
            // Requires a non-null inspection with IsAllowedToChange set and an editable
            // assignment; inspection change, delete, undo and text edits all depend on this.
            return inspectionModel != null && inspectionModel.IsAllowedToChange && AssignmentBusinessRules.CanAssignmentBeEdited(assignmentModel);
        }

        static bool IsInspectionStatusFreeOrMeasuredLocal(InspectionModel inspectionModel)
        {
            // Item, serial number, measurement type and position can be edited only while the
            // status is Free or MeasuredLocal. A null inspection gives false.
            return inspectionModel != null && (
                inspectionModel.InspectionStatus == Entities.Inspection.Status.Free || 
                inspectionModel.InspectionStatus == Entities.Inspection.Status.MeasuredLocal);
        }
        #endregion
    }
}
