/*
 * Reads the activity description, activity text and assignment text for one assignment in a single
 * joined query, to be shown alongside a material cost.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityMaterialCostModel : MaterialCostModel
    {
        #region Properties

        public string ActivityDescription
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string ActivityText
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string AssignmentText
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null when the activity has no matching assignment. The assignment line is
        /// filtered too, so the row holds this assignment's text.
        /// </summary>
        internal static ActivityMaterialCostModel GetActivityDescription(AssignmentModel assignment)
        {
            List<ActivityMaterialCostModel> returnValue;
            // The join matches service order code and activity line, and the WHERE clause fixes
            // the assignment line, so only rows of that one assignment come back.
            var sql = "SELECT "
                + " ACT.Description AS ActivityDescription, ACT.ActivityText AS ActivityText, ASS.AssignmentText AS AssignmentText "
                + "FROM Activity AS ACT "
                + "JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode "
                + "     AND ASS.ActivityLineNumber = ACT.ActivityLineNumber "
                + "WHERE ACT.ServiceOrderCode = ? AND ACT.ActivityLineNumber = ? AND ASS.AssignmentLineNumber = ?";
            // Arguments follow the placeholder order: service order code, activity line number,
            // assignment line number.
            returnValue = CommonAppCore.DataConnection.Query<ActivityMaterialCostModel>(sql, assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber);
            // When more than one row matches, only the first is kept.
            return returnValue.Count > 0 ? returnValue[0] : null;
        }

        #endregion
    }
}
