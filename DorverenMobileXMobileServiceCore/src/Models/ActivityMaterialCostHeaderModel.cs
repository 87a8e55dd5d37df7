/*
 * Loads the header texts for one assignment: the service order code, activity line number,
 * activity description and text, and the assignment text. GetActivityDescriptions queries Activity
 * joined with Assignment on the assignment's three-part key and returns the first row or null. The
 * model has no write path of its own.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Utils = Dorveren.MobileX.Common.Utils;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.Common.Sync;
using DateTimeUtils = Dorveren.MobileX.Common.DateTimeUtils;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// A read-only holder for the query result; it derives from Model, and nothing in this class
    /// saves it.
    /// </summary>
    public class ActivityMaterialCostHeaderModel : Model
    {
        public string ActivityDescription
        {
            get { return GetValue<string>("ActivityDescription"); }
            set { SetValue("ActivityDescription", value); }
        }

        public string ActivityText
        {
            get { return GetValue<string>("ActivityText"); }
            set { SetValue("ActivityText", value); }
        }

        public string ServiceOrderCode
        {
            get { return GetValue<string>("ServiceOrderCode"); }
            set { SetValue("ServiceOrderCode", value); }
        }

        /// <summary>
        /// Declared as string, unlike the int ActivityLineNumber of ActivityAssignmentModel and
        /// ActivityDiagnosisModel, though it is read from the same Activity column.
        /// </summary>
        public string ActivityLineNumber
        {
            get { return GetValue<string>("ActivityLineNumber"); }
            set { SetValue("ActivityLineNumber", value); }
        }

        /// <summary>
        /// Comes from the Assignment row, so two assignments of the same activity share the
        /// activity texts but differ in AssignmentText.
        /// </summary>
        public string AssignmentText
        {
            get { return GetValue<string>("AssignmentText"); }
            set { SetValue("AssignmentText", value); }
        }

        /// <summary>
        /// Load service order, activity and assignment for parameter
        /// </summary>
        /// <param name="assignment"></param>
        /// <returns></returns>
        internal static ActivityMaterialCostHeaderModel GetActivityDescriptions(AssignmentModel assignment)
        {
            // The inner join returns nothing for an activity without an assignment. The
            // assignment line is filtered too, so the row holds this assignment's text.
            string query = @"SELECT ACT.ServiceOrderCode     AS   ServiceOrderCode,
                                    ACT.ActivityLineNumber   AS   ActivityLineNumber,
                                    ACT.Description          AS   ActivityDescription,
                                    ACT.ActivityText         AS   ActivityText,
                                    ASS.AssignmentText       AS   AssignmentText
                             FROM        Activity    AS  ACT
                             JOIN        Assignment  AS  ASS    ON   ASS.ServiceOrderCode     =  ACT.ServiceOrderCode
                                                                 AND  ASS.ActivityLineNumber   =  ACT.ActivityLineNumber                                                                                   
                             WHERE       ACT.ServiceOrderCode  =  ?
                             AND         ACT.ActivityLineNumber =  ?
                             AND         ASS.AssignmentLineNumber = ?";

          

            // Unlike ActivityInspectionModel, this method has no null guard, so a null assignment
            // throws NullReferenceException when its fields are read. The three values fill the ?
            // placeholders in order.
            List<ActivityMaterialCostHeaderModel> resultList = CommonAppCore.DataConnection.Query<ActivityMaterialCostHeaderModel>(query, assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber);
            // No match gives null. Otherwise the one row of the assignment's key is used.
            if (resultList.Count > 0)
                return resultList[0];
            else
                return null;
        }
    }
}
