/*
 * Stores one LN visit line of a service order in the SQLite table LNVisit, plus an LNVisit_History
 * table, with every property read and written through GetValue/SetValue. Rows are keyed by a
 * string Pk that is either stored or built from ServiceOrderCode and VisitLineNumber. For up-sync
 * the visit reports itself as part of its ServiceOrder: the object pk is the service order code
 * and the entity key is the visit line number. Insert marks a new record New, and Save optionally
 * stamps LocalChangeTime; both then hand the row to the data connection together with the parent
 * service order's readable identifier. Static helpers clean history, maintain the tables, find the
 * open visit of a service order and build the visit's display text.
 */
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
using System.Linq;
using System.Xml.Linq;
using static Dorveren.MobileX.Common.Entity;
using static Dorveren.MobileX.Common.Model;
using static Dorveren.MobileX.Common.Utils;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class LNVisit : SubmittableEntity
    {

        #region Properties

        /// <summary>
        /// The entity has no integer identity: the getter returns null and the setter discards the
        /// value, so the string Pk is the only key.
        /// </summary>
        public override int? Id { get => null; set { } }

        [PrimaryKey, MaxLength(255)]
        public override string Pk
        {
            // When no Pk has been stored, it is derived from the logical key: a ServiceOrderCode
            // of "SO1" and a VisitLineNumber of 3 give "SO1", then PKS, then "3".
            get { return GetValue<string>("Pk") ?? $"{ServiceOrderCode}{PKS}{VisitLineNumber}"; }
            set { SetValue<string, ServiceOrder>("Pk", value); }
        }

        /// <summary>
        /// Together with VisitLineNumber (Order = 2), this forms a unique index, so a service order
        /// cannot hold two visits with the same line number.
        /// </summary>
        [Indexed(Name = "LNVisit_LogicalKey", Unique = true, Order = 1), MaxLength(9)]
        public string ServiceOrderCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Indexed(Name = "LNVisit_LogicalKey", Unique = true, Order = 2)]
        public int VisitLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// This string is the persisted form of the status, kept in the column "Status"; the enum
        /// property below is excluded from the table by [Ignore].
        /// </summary>
        [MaxLength(15), Column("Status")]
        public string StatusString
        {
            get { return GetValue<string>("Status"); }
            set { SetValue("Status", value); }
        }

        [Ignore]
        public LNVisitStatus Status
        {
            get { return GetEnum<LNVisitStatus>(); }
            set { SetEnum(value); }
        }

        [MaxLength(9)]
        public string ServiceEngineerId
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [MaxLength(9)]
        public string LocationAddressCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public DateTime? ActualStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? ActualFinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        [MaxLength(255)]
        public string VisitReportLocation
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// This is the persisted string form of who signed the visit report, kept in the column
        /// "VisitReportSignedBy"; the enum property below is [Ignore]d.
        /// </summary>
        [MaxLength(15), Column("VisitReportSignedBy")]
        public string VisitReportSignedByString
        {
            get { return GetValue<string>("VisitReportSignedBy"); }
            set { SetValue("VisitReportSignedBy", value); }
        }

        [Ignore]
        public ReportSignedBy VisitReportSignedBy
        {
            get { return GetEnum<ReportSignedBy>(); }
            set { SetEnum(value); }
        }

        [MaxLength(255), Obsolete]
        public string VisitReportTempfile
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        #endregion

        #region DB

        /// <summary>
        /// Loads the row by its string primary key through the connection.
        /// </summary>
        public static LNVisit Read(IDataConnection connection, string pk)
        {
            return connection.Read<LNVisit>(pk);
        }

        public WriteResult Insert(IDataConnection connection)
        {
            // A new visit starts out New so that the submit logic treats it as a record that has
            // not been uploaded yet, and sends it as a create.
            State = UpdatableEntityState.New;

            // The label passed with the row belongs to the parent service order, not to the visit
            // itself.
            var readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            return connection.Insert<LNVisit, History>(this, readableIdentifier);
        }

        /// <summary>
        /// All options except autoUpdateLocalChangeTime are passed to connection.Write unchanged;
        /// with that flag set, LocalChangeTime is set to the current UTC time before the write, and
        /// the flag is forwarded as well.
        /// </summary>
        internal WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false, Func<IDataConnection, LNVisit, XmlParseJobTemplate, XDocument> customXmlDocumentProcessor = null, string processsingFlags = null)
        {
            if (autoUpdateLocalChangeTime)
            {
                LocalChangeTime = DateTimeUtils.GetUtcNow();
            }
            var readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            return connection.Write<LNVisit, History>(this, readableIdentifier, writeAction : writeAction, updateUpSyncQueue: updateUpSyncQueue, autoUpdateLocalChangeTime: autoUpdateLocalChangeTime,
                clearDirtyFields: clearDirtyFields, customXmlDocumentProcessor: customXmlDocumentProcessor, processsingFlags: processsingFlags);
        }

        #endregion

        #region TransactionalEntity Implementation

        /// <summary>
        /// These three overrides give the up-sync identity: visit 3 of service order "SO1" is
        /// ("ServiceOrder", "SO1", "3"). LNVisitAssignment.Submit looks up the parent queue entry
        /// with the same tuple.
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
            return VisitLineNumber.ToString();
        }

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            LNVisit entity = this;
            return GetReadableIdentifier(connection, entity.ServiceOrderCode, entity.VisitLineNumber);
        }

        /// <summary>
        /// Gets the row's key fields through LNVisitReadableIdentifier.GetLNVisit, which falls back
        /// to the arguments when no row matches. It then joins the service order code and line
        /// number into an identifier code, formats it with the chosen layout and separator, and
        /// wraps the result as an entity line under the name "LNVisit".
        /// </summary>
        public static string GetReadableIdentifier(IDataConnection dataConnection, string serviceOrderCode, int lnVisitLineNumber,
            Common.Lib.ReadableIdentifierType layout = Common.Lib.ReadableIdentifierType.CodeAndDescription, string customIdentifierSeparator = null)
        {
            var lnVisitReadableIdentifier = LNVisitReadableIdentifier.GetLNVisit(dataConnection, serviceOrderCode, lnVisitLineNumber);
            var identifierCode = ComposeIdentifierCode(lnVisitReadableIdentifier.ServiceOrderCode, lnVisitReadableIdentifier.VisitLineNumber); 
            
            if (lnVisitReadableIdentifier == null)
            {
                return "";
            }
            var lineInfo = ComposeReadableIdentifier(nameof(LNVisit), identifierCode, lnVisitReadableIdentifier.Description, layout, customIdentifierSeparator);
            lineInfo = ComposeEntityReadableIdentifierLine(nameof(LNVisit), lineInfo);

            return lineInfo;
        }

        #endregion

        #region Inner-classes

        /// <summary>
        /// The history row inherits every LNVisit column and adds an auto-increment HistoryId as
        /// its own primary key, plus a timestamp and an action.
        /// </summary>
        [Table("LNVisit_History")]
        internal class History : LNVisit, IHistory
        {
            public History()
            {
                // A new history row is stamped with the current UTC time and starts with the
                // action NoLongerRead.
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
            /// These forward to LNVisit's implementations, so a history row keeps the null Id and
            /// gets the same derived Pk as the visit it copies.
            /// </summary>
            public override int? Id { get => base.Id; set => base.Id = value; }
            public override string Pk { get => base.Pk; set => base.Pk = value; }
        }


        #endregion

        #region CleanHistory,TableMaintenance

        /// <summary>
        /// Deletes every history row of the given service order. The return value is the number of
        /// rows left in the whole LNVisit_History table, not the number deleted.
        /// </summary>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            string tableName = nameof(LNVisit);
            string SQL_DELETE_HISTORY = $"DELETE FROM {tableName}_History WHERE ServiceOrderCode = @serviceOrderCode";
            DataCommand dataCommand = new DataCommand(connection, SQL_DELETE_HISTORY);
            dataCommand.Bind("@serviceOrderCode", objectPk);
            dataCommand.ExecuteNonQuery();
            return RecordCount.GetRecordCount(connection, $"{tableName}_History");
        }

        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            // Both the entity type and its history type are passed, so the two tables are
            // maintained together.
            connection.MaintainEditableTable<LNVisit, History>(recreateTables);
        }

        #endregion

        #region 

        /// <summary>
        /// Returns the first visit of the service order whose status is set and is not 'finalized',
        /// or null when there is none. The query has no ORDER BY, so when several visits match, it
        /// does not fix which one comes back.
        /// </summary>
        public static LNVisit GetLnVisit(IDataConnection connection, string serviceOrderCode)
        {
            string SQL_SELECT = "SELECT * " +
                                "FROM LNVisit " +
                                "WHERE LNVisit.ServiceOrderCode = ? " +
                                "AND LNVisit.Status != 'finalized' " +
                                "AND LNVisit.Status IS NOT NULL";
            List<LNVisit> lnVisits = connection.Query<LNVisit>(SQL_SELECT, serviceOrderCode);
            return lnVisits.Count > 0 ? lnVisits[0] : null;
        }

        #endregion

        #region LNVisitReadableIdentifier

        /// <summary>
        /// This is the row shape for the readable-identifier query. The query selects only
        /// ServiceOrderCode and VisitLineNumber, so the other properties keep their defaults.
        /// </summary>
        private class LNVisitReadableIdentifier : Model
        {
            public string ServiceOrderCode { get; set; }
            public int VisitLineNumber { get; set; }
            public int LNVisitLineNumber { get; set; }
            public string Description { get; set; }

            public static LNVisitReadableIdentifier GetLNVisit(IDataConnection dataConnection, string serviceOrderCode, int visitLineNumber)
            {
                string sqlQuery = "SELECT ServiceOrderCode, VisitLineNumber " +
                                  "FROM LNVisit AS LVS " +
                                  "WHERE LVS.ServiceOrderCode = ? AND LVS.VisitLineNumber = ?";

                // If no visit row matches, an instance is built from the arguments, so callers
                // always get an object whose key fields are set.
                var result = dataConnection.Query<LNVisitReadableIdentifier>(sqlQuery, serviceOrderCode, visitLineNumber).FirstOrDefault();
                if (result == null)
                {
                    result = new LNVisitReadableIdentifier()
                    {
                        ServiceOrderCode = serviceOrderCode,
                        VisitLineNumber = visitLineNumber,
                    };
                }

                return result;
            }
        }

        #endregion
    }
}
