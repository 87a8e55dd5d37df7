/*
 * Presents an activity as a model built on ServiceOrderModel. Every property reads and writes a
 * named value through the inherited GetValue/SetValue family, so several properties can act as
 * views over one stored key. The status is stored once as a string column and exposed again as an
 * enum. The earliest-start and latest-finish times are also exposed through display and UTC
 * conversion helpers. Two static helpers build a key-only assignment and pass deletion to the
 * Activity entity.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using SQLite;
using System;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// IPrimaryKey is satisfied by Pk below, which resolves to the activity's own key rather than
    /// to any key held by the service-order base.
    /// </summary>
    public class ActivityModel : ServiceOrderModel, IPrimaryKey
    {
        #region Activity

        public Int32 ActivityId
        {
            get { return GetValue<Int32>("ActivityId"); }
            set { SetValue("ActivityId", value); }
        }

        /// <summary>
        /// Pk is backed by the "ActivityPk" key, so the interface name and the stored key differ;
        /// code that reads the value by key must use "ActivityPk".
        /// </summary>
        public String Pk
        {
            get { return GetValue<String>("ActivityPk"); }
            set { SetValue("ActivityPk", value); }
        }

        public Int32 ActivityLineNumber
        {
            get { return GetValue<Int32>("ActivityLineNumber"); }
            set { SetValue("ActivityLineNumber", value); }
        }

        public String ActivityDescription
        {
            get { return GetValue<String>("ActivityDescription"); }
            set { SetValue("ActivityDescription", value); }
        }


        /// <summary>
        /// Stored form of the status: SQLite maps this property to the ActivityStatus column,
        /// capped at 10 characters. It shares the "ActivityStatus" key with the enum property
        /// below.
        /// </summary>
        [Column("ActivityStatus"), MaxLength(10)]
        public String ActivityStatusString
        {
            get { return GetValue<String>("ActivityStatus"); }
            set { SetValue("ActivityStatus", value); }
        }

        /// <summary>
        /// SQLite ignores this property, so the column is mapped only once. It reads and writes the
        /// same "ActivityStatus" value as an enum through GetEnum/SetEnum, so setting either
        /// property changes what both return.
        /// </summary>
        [Ignore]
        public Activity.Status ActivityStatus
        {
            get { return GetEnum<Activity.Status>("ActivityStatus"); }
            set { SetEnum("ActivityStatus", value); }
        }
        

        public String ActivityLocationAddressCode
        {
            get { return GetValue<String>("ActivityLocationAddressCode"); }
            set { SetValue("ActivityLocationAddressCode", value); }
        }

        public String EffectiveActivityLocationAddressCode
        {
            get { return GetValue<String>("EffectiveActivityLocationAddressCode"); }
            set { SetValue("EffectiveActivityLocationAddressCode", value); }
        }

        public String SerialNumber
        {
            get { return GetValue<String>("SerialNumber"); }
            set { SetValue("SerialNumber", value); }
        }


        public DateTime? InstallationTime
        {
            get { return GetValue<DateTime?>("InstallationTime"); }
            set { SetValue("InstallationTime", value); }
        }

        public String Item
        {
            get { return GetValue<String>("Item"); }
            set { SetValue("Item", value); }
        }

        public AssignedActivityStates VisitActivityStates
        {
            get { return GetValue<AssignedActivityStates>("VisitActivityStates"); }
            set { SetValue("VisitActivityStates", value); }
        }


        public DateTime? ActivityPlannedStartTime
        {
            get { return GetValue<DateTime?>("ActivityPlannedStartTime"); }
            set { SetValue("ActivityPlannedStartTime", value); }
        }

        public DateTime? ActivityPlannedFinishTime
        {
            get { return GetValue<DateTime?>("ActivityPlannedFinishTime"); }
            set { SetValue("ActivityPlannedFinishTime", value); }
        }


        public DateTime? EarliestStartTime
        {
            get { return GetValue<DateTime?>("EarliestStartTime"); }
            set { SetValue("EarliestStartTime", value); }
        }

        public DateTime? LatestFinishTime
        {
            get { return GetValue<DateTime?>("LatestFinishTime"); }
            set { SetValue("LatestFinishTime", value); }
        }


        public Int32? ProblemPriorityValue
        {
            get { return GetValue<Int32?>("ProblemPriorityValue"); }
            set { SetValue("ProblemPriorityValue", value); }
        }

        public Int32? CustomerPriorityValue
        {
            get { return GetValue<Int32?>("CustomerPriorityValue"); }
            set { SetValue("CustomerPriorityValue", value); }
        }

        public Int32? SerializedItemPriorityValue
        {
            get { return GetValue<Int32?>("SerializedItemPriorityValue"); }
            set { SetValue("SerializedItemPriorityValue", value); }
        }

        /// <summary>
        /// Unlike the other properties, the two boolean flags write through SetNewValue, with the
        /// value first and the key second.
        /// </summary>
        public Boolean Appointment
        {
            get { return GetValue<Boolean>("Appointment"); }
            set { SetNewValue(value, "Appointment"); }
        }

        public Boolean IsRental
        {
            get { return GetValue<Boolean>("IsRental"); }
            set { SetNewValue(value, "IsRental"); }
        }


        /// <summary>
        /// Shares the "EarliestStartTime" key with EarliestStartTime. The getter passes the value
        /// through GetDisplayDateTime and the setter through SetUtcDateTime, so both properties see
        /// one stored value.
        /// </summary>
        public DateTime? EarliestStartDisplayTime
        {
            get { return GetDisplayDateTime("EarliestStartTime"); }
            set { SetUtcDateTime("EarliestStartTime", value) ; }
        }

        /// <summary>
        /// Same pairing as the property above, over the "LatestFinishTime" key.
        /// </summary>
        public DateTime? LatestFinishDisplayTime
        {
            get { return GetDisplayDateTime("LatestFinishTime"); }
            set { SetUtcDateTime("LatestFinishTime", value); }
        }


        public String CoverageTypeCode
        {
            get { return GetValue<String>("CoverageTypeCode"); }
            set { SetValue("CoverageTypeCode", value); }
        }


        public String CoverageTypeDescription
        {
            get { return GetValue<String>("CoverageTypeDescription"); }
            set { SetValue("CoverageTypeDescription", value); }
        }

        #endregion Activity
        
        #region static methods

        /// <summary>
        /// Builds a new AssignmentModel that carries only the given assignment's Pk; every other
        /// property keeps its default.
        /// </summary>
        public static AssignmentModel GetActivityContainerData(AssignmentModel assignment)
        {
            return new AssignmentModel()
            {
                Pk = assignment.Pk,
            };
        }

        /// <summary>
        /// Deletion is handed to Activity.Delete. The WriteResult returned is the one constructed
        /// before that call, still in its default state.
        /// </summary>
        public static WriteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
        {
            WriteResult result = new WriteResult();
            Activity.Delete(connection, objectKey);
            return result;
        }

        #endregion static methods
    }
}
