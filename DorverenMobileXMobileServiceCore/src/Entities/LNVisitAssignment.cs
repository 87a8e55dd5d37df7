using Dorveren.MobileX.Common;
using static Dorveren.MobileX.Common.BaseClassInstances;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Logging;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Dorveren.MobileX.Common.Entity;
using static Dorveren.MobileX.Common.Model;
using static Dorveren.MobileX.Common.Utils;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class LNVisitAssignment : SubmittableEntity
    {
        #region Properties

        /// <summary>
        /// As in LNVisit, there is no integer identity, and the string Pk is the only key.
        /// </summary>
        public override int? Id { get => null; set { } }

        [PrimaryKey, MaxLength(255)]
        public override string Pk
        {
            // When no Pk is stored, it is derived: service order "SO1", visit 2, assignment 5 give
            // "SO1", PKS, "2", PKS, "5". A derived Pk therefore begins with the service order
            // code.
            get { return GetValue<string>("Pk") ?? $"{ServiceOrderCode}{PKS}{VisitLineNumber}{PKS}{AssignmentLineNumber}"; }
            set { SetValue<string, ServiceOrder>("Pk", value); }
        }

        /// <summary>
        /// With VisitLineNumber and AssignmentLineNumber (Orders 2 and 3), this forms a unique
        /// index, so the same assignment line can be linked to a given visit only once.
        /// </summary>
        [Indexed(Name = "LNVisitAssignment_LogicalKey", Unique = true, Order = 1), MaxLength(9)]
        public string ServiceOrderCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Indexed(Name = "LNVisitAssignment_LogicalKey", Unique = true, Order = 2)]
        public int VisitLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Indexed(Name = "LNVisitAssignment_LogicalKey", Unique = true, Order = 3)]
        public int AssignmentLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Like LNVisit, the link is grouped under its ServiceOrder. Its entity key is an empty
        /// string rather than a line number.
        /// </summary>
        public override string GetObjectType()
        {
            return typeof(ServiceOrder).Name;
        }

        public override string GetObjectPk()
        {
            return this.ServiceOrderCode;
        }

        public override string GetEntityKey()
        {
            return "";
        }

        #endregion

        #region DB

        /// <summary>
        /// Passes the parent service order's readable identifier and two positional nulls to
        /// connection.Write. Unlike LNVisit.Save, it does not stamp LocalChangeTime itself; it only
        /// forwards the flag.
        /// </summary>
        public WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, int? parentUpSyncQueueId = null, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
        {
            var readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            return connection.Write<LNVisitAssignment, History>(this, readableIdentifier, null, null, writeAction: writeAction, updateUpSyncQueue: updateUpSyncQueue, parentUpSyncQueueId: parentUpSyncQueueId, autoUpdateLocalChangeTime: autoUpdateLocalChangeTime,
                clearDirtyFields: clearDirtyFields);
        }

        public static void Submit(IDataConnection connection, object entity = null)
        {
            var entitiesToSubmit = SubmitQuery(connection, entity);
            foreach (var e in entitiesToSubmit)
            {
                // Default is chosen only for an Edited row that has no queue entry yet. A New row,
                // or any row with an UpSyncQueueId, is written with Update.
                WriteAction writeAction = (e.State == UpdatableEntityState.Edited && e.UpSyncQueueId == null ? WriteAction.Default : WriteAction.Update);
                if (writeAction == WriteAction.Default)
                {
                    // Finds the parent visit's queue entry using the tuple that LNVisit reports
                    // (ServiceOrder, service order code, "LNVisit", visit line number), so the new
                    // entry is attached under it.
                    var parentUpSyncQueueId = UpSyncQueue.GetId(e.GetObjectType(), e.GetObjectPk(), nameof(LNVisit), e.VisitLineNumber.ToString());
                    // LocalChangeTime is left as the edit time rather than restamped, and dirty
                    // fields are cleared once the row is queued.
                    e.Save(connection, writeAction : writeAction, updateUpSyncQueue : true, parentUpSyncQueueId: parentUpSyncQueueId, autoUpdateLocalChangeTime: false, clearDirtyFields: true);
                }
                else
                {
                    e.Save(connection, writeAction: writeAction, updateUpSyncQueue: true, autoUpdateLocalChangeTime: false, clearDirtyFields: true);
                }
            }
            // The EntitySubmitted event is published only when at least one link was submitted; it
            // is not awaited.
            if (entitiesToSubmit.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(LNVisitAssignment)));
            }
        }

        /// <summary>
        /// Appends LIMIT 1, so the check reads at most one row.
        /// </summary>
        public static bool SubmitExists(IDataConnection connection)
        {
            return SubmitQuery(connection, oneRecord: true).FirstOrDefault() != null;
        }

        /// <summary>
        /// A row qualifies when it has a LocalChangeTime and either has no queue id or has a queue
        /// row older than its own change. For example, a queue time of 10:00 and a change at 10:05
        /// qualify, while equal times do not. The inner join also requires a visit row whose status
        /// equals the string form of Finalized.
        /// </summary>
        private static List<LNVisitAssignment> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
        {
            string SQL_SELECT = $"SELECT LVA.* " +
                                $"FROM LNVisitAssignment AS LVA " +
                                $"JOIN LNVisit AS LVT ON LVT.ServiceOrderCode = LVA.ServiceOrderCode                 AND LVT.VisitLineNumber = LVA.VisitLineNumber " +
                                $"LEFT JOIN UpSyncQueue AS USQ ON LVA.UpSyncQueueId = USQ.Id " +
                                $"WHERE LVA.LocalChangeTime IS NOT NULL " +
                                $"AND (LVA.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < LVA.LocalChangeTime)) " +
                                $"AND LVT.Status = ?";
            if (oneRecord)
            {
                // The query has no ORDER BY, so the limit can be added straight after the WHERE
                // clause.
                SQL_SELECT += " LIMIT 1 ";
            }
            return connection.Query<LNVisitAssignment>(SQL_SELECT, Utils.EnumToLnString(LNVisitStatus.Finalized));
        }

        #endregion

        #region TransactionalEntity Implementation

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            LNVisitAssignment entity = this;
            return GetReadableIdentifier(connection, entity.ServiceOrderCode, entity.VisitLineNumber, entity.AssignmentLineNumber);
        }
        
        /// <summary>
        /// Works like LNVisit.GetReadableIdentifier, but adds the assignment line number to the
        /// identifier code and uses the name "LNVisitAssignment".
        /// </summary>
        public static string GetReadableIdentifier(IDataConnection dataConnection, string serviceOrderCode, int lnVisitLineNumber, int lnAssignmentLineNumber,
            Common.Lib.ReadableIdentifierType layout = Common.Lib.ReadableIdentifierType.CodeAndDescription, string customIdentifierSeparator = null)
        {
            var lnVisitReadableIdentifier = LNVisitAssignmentReadableIdentifier.GetLNVisitAssignment(dataConnection, serviceOrderCode, lnVisitLineNumber, lnAssignmentLineNumber);
            var identifierCode = ComposeIdentifierCode(lnVisitReadableIdentifier.ServiceOrderCode, lnVisitReadableIdentifier.VisitLineNumber, lnVisitReadableIdentifier.VisitAssignmentLineNumber);

            if (lnVisitReadableIdentifier == null)
            {
                return "";
            }
            var lineInfo = ComposeReadableIdentifier(nameof(LNVisitAssignment), identifierCode, lnVisitReadableIdentifier.Description, layout, customIdentifierSeparator);
            lineInfo = ComposeEntityReadableIdentifierLine(nameof(LNVisitAssignment), lineInfo);

            return lineInfo;
        }

        #endregion

        #region Inner-classes

        /// <summary>
        /// The history row inherits every link column and adds its own auto-increment HistoryId, a
        /// timestamp and an action. A new history row starts at the current UTC time with the
        /// action NoLongerRead.
        /// </summary>
        [Table("LNVisitAssignment_History")]
        internal class History : LNVisitAssignment, IHistory
        {
            public History()
            {
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.NoLongerRead;
            }

            [PrimaryKey, AutoIncrement]
            public int HistoryId
            {
                get { return GetValue<int>(); }
                set { SetValue(value); }
            }

            public DateTime? TimeStamp
            {
                get { return GetValue<DateTime?>(); }
                set { SetValue(value); }
            }

            [MaxLength(10), Column("Action")]
            public string ActionString
            {
                get { return GetValue<string>("Action"); }
                set { SetValue("Action", value); }
            }

            [Ignore]
            public HistoryAction Action
            {
                get { return GetEnum<HistoryAction>(); }
                set { SetEnum(value); }
            }

            /// <summary>
            /// These forward to the base implementations, so a history row keeps the null Id and
            /// gets the same derived Pk as the link it copies.
            /// </summary>
            public override int? Id { get => base.Id; set => base.Id = value; }
            public override string Pk { get => base.Pk; set => base.Pk = value; }
        }

        private class LNVisitAssignmentReadableIdentifier : Model
        {
            public string ServiceOrderCode { get; set; }
            public int VisitLineNumber { get; set; }
            public int VisitAssignmentLineNumber { get; set; }
            public string Description { get; set; }

            public static LNVisitAssignmentReadableIdentifier GetLNVisitAssignment(IDataConnection dataConnection, string serviceOrderCode, int visitLineNumber, int assignmentLineNumber)
            {
                // AssignmentLineNumber is aliased to VisitAssignmentLineNumber so that it maps
                // onto the property of that name.
                string sqlQuery = "SELECT ServiceOrderCode, VisitLineNumber, AssignmentLineNumber AS VisitAssignmentLineNumber " +
                                  "FROM LNVisitAssignment AS LVA " +
                                  "WHERE LVA.ServiceOrderCode = ? AND LVA.VisitLineNumber = ? AND LVA.AssignmentLineNumber = ?";

                // If no row matches, an instance is built from the arguments, so the caller always
                // receives an object.
                var result = dataConnection.Query<LNVisitAssignmentReadableIdentifier>(sqlQuery, serviceOrderCode, visitLineNumber, assignmentLineNumber).FirstOrDefault();
                if (result == null)
                {
                    result = new LNVisitAssignmentReadableIdentifier()
                    {
                        ServiceOrderCode = serviceOrderCode,
                        VisitLineNumber = visitLineNumber,
                        VisitAssignmentLineNumber = assignmentLineNumber
                    };
                }

                return result;
            }
        }

        #endregion

        #region CleanHistory,TableMaintenance

        /// <summary>
        /// Deletes every history row of the service order and returns the count of rows left in the
        /// whole LNVisitAssignment_History table.
        /// </summary>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            string tableName = nameof(LNVisitAssignment);
            string SQL_DELETE_HISTORY = $"DELETE FROM {tableName}_History WHERE ServiceOrderCode = @serviceOrderCode";
            DataCommand dataCommand = new DataCommand(connection, SQL_DELETE_HISTORY);
            dataCommand.Bind("@serviceOrderCode", objectPk);
            dataCommand.ExecuteNonQuery();
            return RecordCount.GetRecordCount(connection, $"{tableName}_History");
        }

        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            connection.MaintainEditableTable<LNVisitAssignment, History>(recreateTables);
        }

        #endregion

        /// <summary>
        /// Returns true when the assignment line is linked to any visit of the service order; the
        /// visit line number is not considered.
        /// </summary>
        public static bool IsAssignmentSelected(IDataConnection connection, string serviceOrderCode, int assignmentLineNumber)
        {
            string SQL_SELECT = $"SELECT * FROM LNVisitAssignment WHERE LNVisitAssignment.ServiceOrderCode = ? " +
                $"AND LNVisitAssignment.AssignmentLineNumber = ?";
            var lnVisitAssignments = connection.Query<LNVisitAssignment>(SQL_SELECT, serviceOrderCode, assignmentLineNumber);
            return lnVisitAssignments.Count != 0;
        }

        /// <summary>
        /// Returns the first link for that assignment line in the service order, or null when there
        /// is none. The visit line is not filtered and there is no ORDER BY, so if several visits
        /// link the same assignment, the query does not fix which link is returned.
        /// </summary>
        public static LNVisitAssignment GetLnVisitAssignment(IDataConnection connection, string serviceOrderCode, int assignmentLineNumber)
        {
            string SQL_SELECT = $"SELECT * FROM LNVisitAssignment WHERE LNVisitAssignment.ServiceOrderCode = ? " +
                $"AND LNVisitAssignment.AssignmentLineNumber = ?";
            var lnVisitAssignments = connection.Query<LNVisitAssignment>(SQL_SELECT, serviceOrderCode, assignmentLineNumber);
            return lnVisitAssignments.Count > 0 ? lnVisitAssignments[0] : null;
        }

        /// <summary>
        /// Returns true when the service order has at least one link row, whatever its visit or
        /// assignment.
        /// </summary>
        public static bool HasActualVisit(IDataConnection connection, string serviceOrderCode)
        {
            string SQL_SELECT = $"SELECT * FROM LNVisitAssignment WHERE LNVisitAssignment.ServiceOrderCode = ?";
            var lnVisitAssignments = connection.Query<LNVisitAssignment>(SQL_SELECT, serviceOrderCode);
            return lnVisitAssignments.Count > 0;
        }

        /// <summary>
        /// Deletes every link of one visit line with a direct SQL command, bypassing Save.
        /// DeleteState is set to Deleted even when no row matched.
        /// </summary>
        public static DeleteResult DeleteLNVisitAssignments(IDataConnection connection, string serviceOrderCode, int lnVisitLineNumber)
        {
            DeleteResult deleteResult = new DeleteResult();
            #region Delete LNVisitAssignment Records

            string SQL_DELETE_VISIT_ASSIGNMENTS =
                "DELETE FROM LNVisitAssignment " +
                "WHERE ServiceOrderCode = @serviceOrderCode " +
                "AND VisitLineNumber = @lnVisitLineNumber";

            DataCommand deleteVisitAssignmentsDataCommand = new DataCommand(connection, SQL_DELETE_VISIT_ASSIGNMENTS);
            deleteVisitAssignmentsDataCommand.Bind("@serviceOrderCode", serviceOrderCode);
            deleteVisitAssignmentsDataCommand.Bind("@lnVisitLineNumber", lnVisitLineNumber);
            deleteVisitAssignmentsDataCommand.ExecuteNonQuery();
            deleteResult.DeleteState = DeleteState.Deleted;

            #endregion Delete LNVisitAssignment Records
            return deleteResult;
        }

        public static void UpdateAssignmentLineNumberWithNewKey(IDataConnection connection,
            List<AutoLogicalKeyTranslation> autoLogicalKeyTranslations, TranslateAutologicalKeyWorker translateAutologicalKeyWorker)
        {
            // Returns at once when there are no translations, or none of them is for the
            // Assignment entity type.
            if (autoLogicalKeyTranslations == null || autoLogicalKeyTranslations.Count == 0)
            {
                return;
            }

            var translationsForAssignment = autoLogicalKeyTranslations.Where(autoLogicalKeyTranslation =>
                    autoLogicalKeyTranslation.EntityType == nameof(Assignment));

            // The Where is lazy, so Count() runs the filter here and the foreach below runs it
            // again.
            if (translationsForAssignment == null || translationsForAssignment.Count() == 0)
            {
                return;
            }

            foreach (var _autoLogicalKeyTranslation in translationsForAssignment)
            {
                // Matches the links whose Pk starts with the translation's remote object pk and
                // whose AssignmentLineNumber still holds the local key.
                const string SQL_SELECT_AFFECTED_ASSIGNMENTS = @"SELECT * FROM LNVisitAssignment WHERE Pk LIKE ?1 AND AssignmentLineNumber = ?2";
                var lnAssignmentsToBeUpdate = connection.Query<TransactionalEntityInstance>(SQL_SELECT_AFFECTED_ASSIGNMENTS, _autoLogicalKeyTranslation.RemoteObjectPk + "%", _autoLogicalKeyTranslation.LocalKey);

                foreach (var affectedLNVisitAssignment in lnAssignmentsToBeUpdate)
                {
                    // Each matched row is loaded as a TransactionalEntityInstance, and the worker
                    // rewrites its AssignmentLineNumber field according to the translation.
                    translateAutologicalKeyWorker.TranslateEntityRecordFromAutologicalKey(affectedLNVisitAssignment, _autoLogicalKeyTranslation.ObjectType,
                        nameof(LNVisitAssignment), nameof(AssignmentLineNumber), _autoLogicalKeyTranslation);
                }
            }
        }
    }
}
