/*
 * Stores notes on service order activities as SQLite rows keyed by a unique four-part logical key,
 * and moves them toward the server. Insert, Update and Save stamp LocalChangeTime and write
 * through IDataConnection together with the nested History type, which maps to its own table.
 * Submit calls SubmitQuery to find notes whose local change is newer than their up-sync queue
 * entry, or that have no entry yet, and saves each one with the queue flag on. It then publishes
 * one EntitySubmitted event. Readable identifiers and subjects are built from labels and note text
 * cut to MAX_SUBJECT_LENGTH, and CleanHistory removes history rows for a service order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    #region snippet_ClassDeclaration
    public class ActivityNote : SubmittableEntity
    {
        #region snippet_ClassMembers

        // individual activity's scr_action_data can have a part of text from the ServiceItem
        // This is a SomeDef for how many characters can be used as this part of text
        const int PART_OF_TEXT_LENGTH = 30;
        /// <summary>
        /// Limit used by GetSubject and by the tombstone readable identifier when cutting text; it
        /// equals the MaxLength(30) on Subject.
        /// </summary>
        internal const int MAX_SUBJECT_LENGTH = 30;

        public ActivityNote() { }
        #endregion snippet_ClassMembers
        #region snippet_PropertyDeclaration

        [PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            get
            {
                // A stored Pk wins; if none is stored, one is built from the logical key. The $
                // interpolation inserts PKS first, and the doubled braces survive as {0}..{3} for
                // string.Format. For example, order "SO1", activity 2, reference "R" and note 5
                // give "SO1" PKS "2" PKS "R" PKS "5".
                return GetValue<string>(nameof(Pk)) ??
                        string.Format($"{{0}}{PKS}{{1}}{PKS}{{2}}{PKS}{{3}}", ServiceOrderCode, ActivityLineNumber, BusinessObjectDetailReference, NoteLineNumber);
            }
            set => SetValue(nameof(Pk), value);
        }

        public override int? Id
        {
            get => GetValue<int?>(nameof(Id));
            set => SetValue(nameof(Id), value);
        }
        #endregion snippet_PropertyDeclaration

        /////
        /// Logical Key begin
        /////
        #region snippet_Indices
        [Indexed("ActivityNote_LogicalKey", 1, Unique = true), MaxLength(9)]
        public string ServiceOrderCode
        {
            // First of the four columns in the unique index ActivityNote_LogicalKey. Order code,
            // activity line, detail reference and note line together must be unique per row and
            // also form the fallback Pk.
            get => GetValue<string>(nameof(ServiceOrderCode));
            set => SetValue(nameof(ServiceOrderCode), value);
        }

        [Indexed("ActivityNote_LogicalKey", 2, Unique = true)]
        public int ActivityLineNumber
        {
            get => GetValue<int>(nameof(ActivityLineNumber));
            set => SetValue(nameof(ActivityLineNumber), value);
        }

        [Indexed("ActivityNote_LogicalKey", 3, Unique = true), MaxLength(70)]
        public string BusinessObjectDetailReference
        {
            get => GetValue<string>(nameof(BusinessObjectDetailReference));
            set => SetValue(nameof(BusinessObjectDetailReference), value);
        }

        [Indexed("ActivityNote_LogicalKey", 4, Unique = true)]
        public int NoteLineNumber
        {
            get => GetValue<int>(nameof(NoteLineNumber));
            set => SetValue(nameof(NoteLineNumber), value);
        }

        #endregion snippet_Indices
        /////
        /// Logical Key end


        #region snippet_Properties
        [MaxLength(9)]
        public string CreatedByCode
        {
            get => GetValue<string>(nameof(CreatedByCode));
            set => SetValue(nameof(CreatedByCode), value);
        }

        [MaxLength(35)]
        public string CreatedByName
        {
            get => GetValue<string>(nameof(CreatedByName));
            set => SetValue(nameof(CreatedByName), value);
        }

        public DateTime? CreationDate
        {
            get => GetValue<DateTime?>(nameof(CreationDate));
            set => SetValue(nameof(CreationDate), value);
        }

        [MaxLength(9)]
        public string LastModifiedByCode
        {
            get => GetValue<string>(nameof(LastModifiedByCode));
            set => SetValue(nameof(LastModifiedByCode), value);
        }

        [MaxLength(35)]
        public string LastModifiedByName
        {
            get => GetValue<string>(nameof(LastModifiedByName));
            set => SetValue(nameof(LastModifiedByName), value);
        }

        public DateTime? LastModificationDate
        {
            get => GetValue<DateTime?>(nameof(LastModificationDate));
            set => SetValue(nameof(LastModificationDate), value);
        }

        public string Text
        {
            get => GetValue<string>(nameof(Text));
            set => SetValue(nameof(Text), value);
        }

        [MaxLength(30)]
        public string Subject
        {
            get => GetValue<string>(nameof(Subject));
            set => SetValue(nameof(Subject), value);
        }

        public bool? IsExternalNote
        {
            get => GetValue<bool?>(nameof(IsExternalNote));
            set => SetValue(nameof(IsExternalNote), value);
        }

        #endregion snippet_Properties

        #region snippet_Writers
        /// <summary>
        /// Stamps LocalChangeTime before the insert, so the new row meets SubmitQuery's
        /// "LocalChangeTime IS NOT NULL" test and is picked up by the next Submit.
        /// </summary>
        public WriteResult Insert(IDataConnection connection)
        {
            LocalChangeTime = DateTimeUtils.GetUtcNow();

            // The history entry is labelled with the parent service order's identifier, not the
            // note's own.
            string readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            return connection.Insert<ActivityNote, History>(this, readableIdentifier);
        }

        /// <summary>
        /// Goes through Save with its defaults: LocalChangeTime is restamped, the up-sync queue is
        /// not touched and dirty fields are kept.
        /// </summary>
        public WriteResult Update(IDataConnection connection) => Save(connection);

        #endregion snippet_Writers

        /// <summary>
        /// Reads through the global CommonAppCore.DataConnection rather than a passed connection,
        /// and returns the first row matching all four key columns, or null when none match.
        /// </summary>
        public static ActivityNote GetNote(string serviceOrderCode, int activiLineNumber, string businessObjectDetailReference, int noteLineNumber)
        {
            string readQuery = "SELECT * FROM ActivityNote AS NTE "
                + "WHERE NTE.ServiceOrderCode = ? "
                + "AND NTE.ActivityLineNumber = ? " 
                + "AND NTE.BusinessObjectDetailReference = ? "
                 + "AND NTE.NoteLineNumber = ?";

            return CommonAppCore.DataConnection.Query<ActivityNote>(readQuery, 
                serviceOrderCode, activiLineNumber, businessObjectDetailReference, noteLineNumber.ToString()).FirstOrDefault();
        }

        /// <summary>
        /// Returns every note row with no filter, using the global connection.
        /// </summary>
        public static List<ActivityNote> GetNotes()
        {
            string readQuery = "SELECT * FROM ActivityNote";

            return CommonAppCore.DataConnection.Query<ActivityNote>(readQuery);
        }

        #region snippet_subjectFillType

        /// <summary>
        /// Builds a subject of at most MAX_SUBJECT_LENGTH characters. Subject mode uses the stored
        /// Subject and ignores text, while Text mode uses the text argument. PrefixAndText joins
        /// prefix and text, so prefix "Call" and text "Fixed" give "Call: Fixed"; a null prefix
        /// gives ": Fixed". Any other enum value leaves the result null.
        /// </summary>
        public string GetSubject(NoteSubjectFillType subjectFillType, string text, string prefix = null)
        {
            string subject = null;
            switch (subjectFillType)
            {
                case NoteSubjectFillType.Subject:
                    subject = Utils.TrimToLength(Subject, MAX_SUBJECT_LENGTH);
                    break;
                case NoteSubjectFillType.Text:
                    subject = Utils.TrimToLength(text, MAX_SUBJECT_LENGTH);
                    break;
                case NoteSubjectFillType.PrefixAndText:
                    subject = Utils.TrimToLength(prefix + ": " + text, MAX_SUBJECT_LENGTH);
                    break;
            }

            return subject;
        }
        #endregion snippet_subjectFillType

        #region snippet_Method

        /// <summary>
        /// mainKeyObject narrows the work to one service order only when it implements
        /// Assignment.IPrimaryKeys; otherwise every pending note is submitted. The event is
        /// published once after the loop, and only if at least one note was saved.
        /// </summary>
        public static void Submit(IDataConnection connection, object mainKeyObject = null)
        {
            List<ActivityNote> submits = SubmitQuery(connection, mainKeyObject);
            foreach (ActivityNote note in submits)
            {
                // A note counts as an update if it is no longer New or already has a queue entry.
                // Only a New note without a queue id is written with WriteAction.Insert.
                bool isUpdate = note.State != Common.UpdatableEntityState.New || note.UpSyncQueueId != null ? true : false;
                WriteAction writeAction = isUpdate ? WriteAction.Default : WriteAction.Insert;
                string readableIdentifier = Activity.GetReadableIdentifier(connection, note.ServiceOrderCode, note.ActivityLineNumber);
                // The queue flag is on, LocalChangeTime is kept rather than restamped, and dirty
                // fields are cleared. The activity's readable identifier goes in as the entity
                // path text.
                note.Save(connection, writeAction, true, false, true, readableIdentifier);
            }

            if (submits.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(ActivityNote)));
            }
        }

        /// <summary>
        /// Runs the same pending-note query across all service orders with LIMIT 1, so at most one
        /// row is read just to test for existence.
        /// </summary>
        public static bool SubmitExists(IDataConnection connection) => SubmitQuery(connection, null, true)?.FirstOrDefault() != null;

        // SubmitQuery returns all note records that need to be re-submitted/or inserted
        private static List<ActivityNote> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
        {
            // A row qualifies when it has a local change and either has never been queued, or its
            // queue row exists and is older than the change. A note whose UpSyncQueueId points to
            // a missing queue row gives USQ.Id NULL and is left out.
            const string baseQuery =
                "SELECT NTE.* " +
                "FROM ActivityNote AS NTE " +
                "LEFT JOIN UpSyncQueue AS USQ ON NTE.UpSyncQueueId = USQ.Id " +
                "WHERE NTE.LocalChangeTime IS NOT NULL" +
                "  AND (NTE.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < NTE.LocalChangeTime))";

            string serviceOrderCode = null;
            if (entity is Assignment.IPrimaryKeys key)
            {
                serviceOrderCode = key.ServiceOrderCode;
            }

            // The numbered parameter ?1 is used twice but bound once. A null serviceOrderCode
            // makes "?1 IS NULL" true, which switches the filter off.
            string readQuery = baseQuery + " AND (NTE.ServiceOrderCode = ?1 OR ?1 IS NULL)";
            if (oneRecord)
            {
                readQuery += " LIMIT 1 ";
            }

            return connection.Query<ActivityNote>(readQuery, serviceOrderCode);
        }

        /// <summary>
        /// Shared write path for Update and Submit; entityPathIdentificationText is passed on
        /// unchanged and may be null.
        /// </summary>
        internal WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default,
            bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false,
            string entityPathIdentificationText = null)
        {
            if (autoUpdateLocalChangeTime)
            {
                LocalChangeTime = DateTimeUtils.GetUtcNow();
            }

            string readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            return connection.Write<ActivityNote, History>(this, readableIdentifier, entityPathIdentificationText, writeAction, updateUpSyncQueue, clearDirtyFields: clearDirtyFields);
        }
        #endregion snippet_Method

        #region snippet_Table
        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            // Creates or maintains the note table and its History table together, recreating them
            // when recreateTables is true.
            connection.MaintainEditableTable<ActivityNote, History>(recreateTables);
        }

        #endregion snippet_Table

        #region snippet_ComposableKey
        /// <summary>
        /// Ties the note to its parent ServiceOrder, whose code is the object Pk. The entity key is
        /// the note line number alone, without the activity or reference parts.
        /// </summary>
        public override string GetObjectType() => "ServiceOrder";
        public override string GetObjectPk() => ServiceOrderCode;

        public override string GetEntityKey() => NoteLineNumber.ToString();
        #endregion snippet_ComposableKey

        #region snippet_ReadableIdentifier
        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return GetReadableIdentifier(connection, this);
        }

        /// <summary>
        /// get readable identifier for entity view in tombstone
        /// </summary>
        private string GetReadableIdentifier(IDataConnection dataConnection, ActivityNote note)
        {
            // The label key gains "." plus the reference only when BusinessObjectDetailReference
            // is not empty. Reference "X" gives "note.service.order.activity.X", while an empty
            // reference gives "note.service.order.activity".
            string labelKey = "note.service.order.activity" + (string.IsNullOrEmpty(note.BusinessObjectDetailReference) ? "" : ".") + note.BusinessObjectDetailReference;
            return Model.ComposeReadableIdentifier(nameof(ActivityNote),
                                            CommonAppCore.LabelDictionary[labelKey].LabelText,
                                            Utils.TrimToLength(note.Text, MAX_SUBJECT_LENGTH));
        }

        /// <summary>
        /// Model holding a note's four key fields plus PartOfText.
        /// </summary>
        private class ActivityNoteReadableIdentifier : Model
        {
            public string ServiceOrderCode { get; set; }

            public int ActivityLineNumber { get; set; }

            public string BusinessObjectDetailReference { get; set; }

            public int NoteLineNumber { get; set; }

            public string PartOfText { get; set; }

            /// <summary>
            /// Copies only the four key fields from the note; PartOfText stays unset.
            /// </summary>
            public static ActivityNoteReadableIdentifier GetNote(IDataConnection dataConnection, ActivityNote note)
            {
                return new ActivityNoteReadableIdentifier
                {
                    ServiceOrderCode = note.ServiceOrderCode,
                    ActivityLineNumber = note.ActivityLineNumber,
                    BusinessObjectDetailReference = note.BusinessObjectDetailReference,
                    NoteLineNumber = note.NoteLineNumber
                };
            }
        }
        #endregion snippet_ReadableIdentifier

        #region snippet_History
        /// <summary>
        /// Same columns as ActivityNote, stored in ActivityNote_History, with a HistoryId and a
        /// TimeStamp and Action per row.
        /// </summary>
        [Table("ActivityNote_History")]
        public class History : ActivityNote, IHistory
        {
            /// <summary>
            /// Each new history object starts stamped with the current UTC time and the New action,
            /// until the caller changes them.
            /// </summary>
            public History()
                : base()
            {
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.New;
            }

            /// <summary>
            /// Auto-incremented key of each history row, so many rows can describe the same note.
            /// </summary>
            [PrimaryKey]
            [AutoIncrement]
            public int HistoryId
            {
                get => GetValue<int>(nameof(HistoryId));
                set => SetValue(nameof(HistoryId), value);
            }

            public DateTime? TimeStamp
            {
                get => GetValue<DateTime?>(nameof(TimeStamp));
                set => SetValue(nameof(TimeStamp), value);
            }

            /// <summary>
            /// Persisted form of Action in the "Action" column. It reads and writes the same
            /// nameof(Action) slot as the ignored enum property below, so both views always agree.
            /// </summary>
            [MaxLength(10), Column("Action")]
            public string ActionString
            {
                get => GetValue<string>(nameof(Action));
                set => SetValue(nameof(Action), value);
            }

            [Ignore]
            public HistoryAction Action
            {
                get => GetEnum<HistoryAction>(nameof(Action));
                set => SetEnum(nameof(Action), value);
            }

            [MaxLength(255)]
            public override string Pk
            {
                get => base.Pk;
                set => base.Pk = value;
            }

            public override int? Id
            {
                get => base.Id;
                set => base.Id = value;
            }
        }
        #endregion snippet_History

        /// <summary>
        /// Deletes the history rows of one service order, given as objectPk. The value returned is
        /// RecordCount.GetRecordCount over the whole ActivityNote_History table, not the number of
        /// rows deleted.
        /// </summary>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            const string deleteQuery = "DELETE FROM ActivityNote_History WHERE ServiceOrderCode = @serviceOrderCode";

            DataCommand command = new DataCommand(connection, deleteQuery);
            command.Bind("@serviceOrderCode", objectPk);
            command.ExecuteNonQuery();

            return RecordCount.GetRecordCount(connection, "ActivityNote_History");
        }
    }
    #endregion snippet_ClassDeclaration
}
