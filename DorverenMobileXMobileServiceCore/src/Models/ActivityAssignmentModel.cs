/*
 * Loads one assignment row joined with its parent activity into a single flat model that holds
 * both rows' timing and the activity's item, serial number and reference fields.
 * GetActivityAssignment runs the join on the assignment's three-part key and returns the first
 * match. Each property reads or writes a named slot in the base value store, and those names match
 * the column aliases of that query. AssignmentEffectiveStartTime is derived from the two
 * assignment start times and has no setter.
 */
using System;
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
    /// Inherits UpdatableEntity but exposes no Id, so a row is identified only by service order
    /// code, activity line number and assignment line number together.
    /// </summary>
    public class ActivityAssignmentModel : UpdatableEntity
    {
        /// <summary>
        /// This model does not have an Id.
        /// </summary>
        public override int? Id { get { return null; } set { } }

        /// <summary>
        /// ServiceOrderCode, ActivityLineNumber and AssignmentLineNumber together identify the
        /// assignment, and GetActivityAssignment filters on the same three values.
        /// </summary>
        public string ServiceOrderCode
        {
            get { return GetValue<string>("ServiceOrderCode"); }
            set { SetValue("ServiceOrderCode", value); }
        }

        public int ActivityLineNumber
        {
            get { return GetValue<int>("ActivityLineNumber"); }
            set { SetValue("ActivityLineNumber", value); }
        }

        public int AssignmentLineNumber
        {
            get { return GetValue<int>("AssignmentLineNumber"); }
            set { SetValue("AssignmentLineNumber", value); }
        }

        public DateTime? AssignmentPlannedStartTime
        {
            get { return GetValue<DateTime?>("AssignmentPlannedStartTime"); }
            set { SetValue("AssignmentPlannedStartTime", value); }
        }

        /// <summary>
        /// Filled from the Assignment column ActualStartTime, which the query renames to this
        /// property's name.
        /// </summary>
        public DateTime? AssignmentActualStartTime
        {
            get { return GetValue<DateTime?>("AssignmentActualStartTime"); }
            set { SetValue("AssignmentActualStartTime", value); }
        }

        public TimeSpan AssignmentDuration
        {
            get { return GetValue<TimeSpan>("AssignmentDuration"); }
            set { SetValue("AssignmentDuration", value); }
        }

        /// <summary>
        /// Comes from the Activity row, so every assignment of the same activity carries the same
        /// ActivityPlannedStartTime and ActivityDuration.
        /// </summary>
        public DateTime? ActivityPlannedStartTime
        {
            get { return GetValue<DateTime?>("ActivityPlannedStartTime"); }
            set { SetValue("ActivityPlannedStartTime", value); }
        }

        public TimeSpan ActivityDuration
        {
            get { return GetValue<TimeSpan>("ActivityDuration"); }
            set { SetValue("ActivityDuration", value); }
        }

        public string InstallationGroup
        {
            get { return GetValue<string>("InstallationGroup"); }
            set { SetValue("InstallationGroup", value); }
        }

        public string Item
        {
            get { return GetValue<string>("Item"); }
            set { SetValue("Item", value); }
        }

        public string SerialNumber
        {
            get { return GetValue<string>("SerialNumber"); }
            set { SetValue("SerialNumber", value); }
        }

        public string TopItem
        {
            get { return GetValue<string>("TopItem"); }
            set { SetValue("TopItem", value); }
        }

        public string TopSerialNumber
        {
            get { return GetValue<string>("TopSerialNumber"); }
            set { SetValue("TopSerialNumber", value); }
        }

        public string ReferenceActivity
        {
            get { return GetValue<string>("ReferenceActivity"); }
            set { SetValue("ReferenceActivity", value); }
        }
        
        /// <summary>
        /// Prefers the actual start over the planned one. With an actual start of 09:30 and a
        /// planned start of 09:00 it returns 09:30, and with no actual start it returns 09:00. It
        /// is null only when both are null, and it is recomputed on each read.
        /// </summary>
        public DateTime? AssignmentEffectiveStartTime
        {
            get
            {
                return AssignmentActualStartTime ?? AssignmentPlannedStartTime;
            }
        }

        /// <summary>
        /// Load activity and assignment for assignment parameter
        /// </summary>
        /// <param name="assignment"></param>
        /// <returns></returns>
        internal static ActivityAssignmentModel GetActivityAssignment(AssignmentModel assignment)
        {
            // The inner join yields no row for an assignment whose activity row is missing. The
            // three ? placeholders take, in order, the service order code, activity line number
            // and assignment line number passed on the next statement.
            string query = @"
                            SELECT  ASS.ServiceOrderCode, 
                                    ASS.ActivityLineNumber, 
                                    ASS.AssignmentLineNumber,
                                    ASS.AssignmentPlannedStartTime,
                                    ASS.ActualStartTime AS AssignmentActualStartTime,                                      
                                    ASS.AssignmentDuration, 
                                    ACT.ActivityPlannedStartTime,                                     
                                    ACT.ActivityDuration,
                                    ACT.ReferenceActivity,
                                    ACT.InstallationGroup,
                                    ACT.Item,
                                    ACT.SerialNumber,
                                    ACT.TopItem,
                                    ACT.TopSerialNumber
                            FROM Activity AS ACT
                            JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                                                    AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                            WHERE ACT.ServiceOrderCode = ?
                            AND ACT.ActivityLineNumber = ?
                            AND ASS.AssignmentLineNumber = ?
                            ";

            // The assignment argument is read without a null check, so a null assignment throws
            // NullReferenceException here.
            List<ActivityAssignmentModel> resultList = CommonAppCore.DataConnection.Query<ActivityAssignmentModel>(query, assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber);
            // Returns the first row, or null when nothing matches; any further rows are ignored.
            if (resultList.Count > 0)
                return resultList[0];
            else
                return null;
        }
    }
}
