/*
 * Link row tying one assignment, by AssignmentPk, to a Visit by VisitId; Visit.RebuildData
 * creates, compares and deletes these rows, and the status updates look them up by AssignmentPk.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class VisitAssignment : Entity
    {
        [SQLite.PrimaryKey]
        [SQLite.AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>("Id"); }
            set { SetValue("Id", value); }
        }
        /// <summary>
        /// Holds the autoincremented Id of the parent Visit, which RebuildData sets only after that
        /// visit has been written.
        /// </summary>
        public int VisitId
        {
            get { return GetValue<int>("VisitId"); }
            set { SetValue("VisitId", value); }
        }
        /// <summary>
        /// The assignment's position within its visit, counted from 1; RebuildData treats a change
        /// as a changed visit.
        /// </summary>
        public int VisitAssignmentLineNumber
        {
            get { return GetValue<int>("VisitAssignmentLineNumber"); }
            set { SetValue("VisitAssignmentLineNumber", value); }
        }
        public string AssignmentPk
        {
            get { return GetValue<string>("AssignmentPk"); }
            set { SetValue("AssignmentPk", value); }
        }
        public string ServiceEngineerId
        {
            get { return GetValue<string>("ServiceEngineerId"); }
            set { SetValue("ServiceEngineerId", value); }
        }

        public int Write(IDataConnection connection)
        {
            return connection.WriteObject(this);
        }
    }
}
