/*
 * Maps a note's columns to SQLite through GetValue/SetValue, with a five-part unique logical key
 * and a composite fallback primary key. Save is the write path shared by Insert, Update and
 * Submit; it stamps the local change time unless told not to, then hands the note, its history
 * type and the business object identification text to the connection. GetObjectType, GetObjectPk
 * and GetEntityKey identify the note towards the server. Readable identifiers combine a label
 * looked up by business object type and detail reference with the start of the note text.
 * CleanHistory and the private NoteReadableIdentifier projection each query the note tables
 * directly with their own SQL.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.Common.Entities
{
    public partial class Note : SubmittableEntity
    {
        #region constants
        /// <summary>
        /// Number of note characters kept in a readable identifier; both GetReadableIdentifier and
        /// NoteReadableIdentifier.GetNote trim to this length.
        /// </summary>
        private const int PART_OF_TEXT_LENGTH = 30;
        
        /// <summary>
        /// Limit for subject length in LN code
        /// </summary>
        internal const int MAX_SUBJECT_LENGTH = 30;
        #endregion constants
        
        #region attributes
        #endregion attributes

        #region static properties
        [PrimaryKey, MaxLength(255)]
        public override string Pk
        {
            get
            {
                // Without a stored key, the key is built from the logical key parts joined by PKS
                // in this order: object, line reference, type, detail reference, line number.
                return GetValue<string>("Pk") ?? string.Format("{0}{4}{1}{4}{2}{4}{3}{4}{5}", BusinessObject, BusinessObjectLineReference, BusinessObjectTypeString, BusinessObjectDetailReference, PKS, NoteLineNumber);
            }
            set
            {
                this.SetValue("Pk", value);
            }
        }

        /// <summary>
        /// The five Note_LogicalKey columns, in orders 1 to 5, form a unique index, so one note
        /// line exists at most once per business object reference.
        /// </summary>
        [Indexed(Name = "Note_LogicalKey", Order = 1, Unique = true), Column("BusinessObjectType"), MaxLength(40)]
        public string BusinessObjectTypeString
        {
            get
            {
                return this.GetValue<string>("BusinessObjectType");
            }
            set
            {
                this.SetValue("BusinessObjectType", value);
            }
        }

        /// <summary>
        /// Enum view of the same BusinessObjectType column stored as text; it is ignored by SQLite
        /// so the column is not mapped twice.
        /// </summary>
        [Ignore]
        public NoteBusinessObjectType BusinessObjectType
        {
            get
            {
                return this.GetEnum<NoteBusinessObjectType>("BusinessObjectType");
            }
            set
            {
                this.SetEnum<NoteBusinessObjectType>("BusinessObjectType", value);
            }
        }

        /// <summary>
        /// Second part of the logical key; GetObjectPk returns it, and CleanHistory deletes history
        /// rows by this column alone.
        /// </summary>
        [Indexed(Name = "Note_LogicalKey", Order = 2, Unique = true), MaxLength(70)]
        public string BusinessObject
        {
            get
            {
                return this.GetValue<string>("BusinessObject");
            }
            set
            {
                this.SetValue("BusinessObject", value);
            }
        }

        /// <summary>
        /// Not part of any key; Insert and Save pass it to the connection as the parent path
        /// identification text.
        /// </summary>
        [MaxLength(250)]
        public string BusinessObjectIdentificationText
        {
            get
            {
                return this.GetValue<string>("BusinessObjectIdentificationText");
            }
            set
            {
                this.SetValue("BusinessObjectIdentificationText", value);
            }
        }

        [Indexed(Name = "Note_LogicalKey", Order = 3, Unique = true), MaxLength(70)]
        public string BusinessObjectLineReference
        {
            get
            {
                return this.GetValue<string>("BusinessObjectLineReference");
            }
            set
            {
                this.SetValue("BusinessObjectLineReference", value);
            }
        }

        [Indexed(Name = "Note_LogicalKey", Order = 4, Unique = true), MaxLength(70)]
        public string BusinessObjectDetailReference
        {
            get
            {
                return this.GetValue<string>("BusinessObjectDetailReference");
            }
            set
            {
                this.SetValue("BusinessObjectDetailReference", value);
            }
        }

        /// <summary>
        /// Last part of the unique logical key, so several lines of one business object differ only
        /// here; GetEntityKey sends it as a string, for example 3 becomes "3".
        /// </summary>
        [Indexed(Name = "Note_LogicalKey", Order = 5, Unique = true)]
        public int NoteLineNumber
        {
            get
            {
                return this.GetValue<int>("NoteLineNumber");
            }
            set
            {
                this.SetValue("NoteLineNumber", value);
            }
        }

        [MaxLength(9)]
        public string CreatedByCode
        {
            get
            {
                return this.GetValue<string>("CreatedByCode");
            }
            set
            {
                this.SetValue("CreatedByCode", value);
            }
        }

        [MaxLength(35)]
        public string CreatedByName
        {
            get
            {
                return this.GetValue<string>("CreatedByName");
            }
            set
            {
                this.SetValue("CreatedByName", value);
            }
        }

        public DateTime? CreationDate
        {
            get
            {
                return this.GetValue<DateTime?>("CreationDate");
            }
            set
            {
                this.SetValue("CreationDate", value);
            }
        }

        [MaxLength(9)]
        public string LastModifiedByCode
        {
            get
            {
                return this.GetValue<string>("LastModifiedByCode");
            }
            set
            {
                this.SetValue("LastModifiedByCode", value);
            }
        }

        [MaxLength(35)]
        public string LastModifiedByName
        {
            get
            {
                return this.GetValue<string>("LastModifiedByName");
            }
            set
            {
                this.SetValue("LastModifiedByName", value);
            }
        }

        public DateTime? LastModificationDate
        {
            get
            {
                return this.GetValue<DateTime?>("LastModificationDate");
            }
            set
            {
                this.SetValue("LastModificationDate", value);
            }
        }

        /// <summary>
        /// Stored without a length limit; readable identifiers only show its first 30 characters.
        /// </summary>
        public string Text
        {
            get
            {
                return this.GetValue<string>("Text");
            }
            set
            {
                this.SetValue("Text", value);
            }
        }

        /// <summary>
        /// Same limit as MAX_SUBJECT_LENGTH; longer text does not fit the server field.
        /// </summary>
        [MaxLength(30)]
        public string Subject
        {
            get
            {
                return this.GetValue<string>("Subject");
            }
            set
            {
                this.SetValue("Subject", value);
            }
        }

        public bool? IsExternalNote
        {
            get
            {
                return this.GetValue<bool?>("IsExternalNote");
            }
            set
            {
                this.SetValue("IsExternalNote", value);
            }
        }
        #endregion static properties

        #region static writing methods
        /// <summary>
        /// Central write path: the parent identification text is passed so history and log entries
        /// can show the business object the note belongs to.
        /// </summary>
        internal WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false, string entityPathIdentificationText = null)
        {
            // Update relies on this default of true: the fresh stamp makes the note newer than its
            // queue entry, so SubmitQuery selects it again. Submit passes false so the time from
            // the local edit is kept.
            if (autoUpdateLocalChangeTime)
            {
                LocalChangeTime = DateTimeUtils.GetUtcNow();
            }

            // BusinessObject identificationtext is set in topbar information
            string parentPathIdentificationText = BusinessObjectIdentificationText;

            // The write action, queue and dirty-field options are passed through from the caller,
            // while the three literal true arguments are the same for every note write.
            return connection.Write<Note, Note.History>(this, parentPathIdentificationText, entityPathIdentificationText, writeAction, updateUpSyncQueue, true, clearDirtyFields, true);
        }
        #endregion static writing methods

        #region static reading methods
        #endregion static reading methods

        #region static trace methods
        #endregion static trace methods

        #region table maintenance methods
        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            // Note and its Note.History type are maintained together, so both tables follow the
            // recreateTables choice.
            connection.MaintainEditableTable<Note, Note.History>(recreateTables);
        }
        #endregion table maintenance methods

        #region logic methods

        /// <summary>
        /// Returns the stored ObjectType column as is; a note whose ObjectType was never set
        /// returns whatever GetValue gives for an unset string.
        /// </summary>
        public override string GetObjectType()
        {
            return this.ObjectType;
        }

        /// <summary>
        /// The note is identified on the server by its business object, with the line number as the
        /// entity key.
        /// </summary>
        public override string GetObjectPk()
        {
            return this.BusinessObject;
        }

        public override string GetEntityKey()
        {
            return this.NoteLineNumber.ToString();
        }

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return this.GetReadableIdentifier(connection, this);
        }

        /// <summary>
        /// The public override passes this, so the note argument is always the current instance
        /// when called from there.
        /// </summary>
        private string GetReadableIdentifier(IDataConnection dataConnection, Note note)
        {
            // Builds "note.<type>" or "note.<type>.<detail>", for example "note.X.Y". The
            // dictionary indexer is used directly, so a key missing from the dictionary is not
            // handled here.
            string labelKey = "note." + note.BusinessObjectTypeString + (string.IsNullOrEmpty(note.BusinessObjectDetailReference) ? "" : ".") + note.BusinessObjectDetailReference;

            // Only the first 30 characters of the note text go into the readable identifier.
            return Model.ComposeReadableIdentifier(typeof(Note).Name, CommonAppCore.LabelDictionary[labelKey].LabelText, Utils.TrimToLength(note.Text, PART_OF_TEXT_LENGTH), ReadableIdentifierType.Undefined, null);
        }
        #endregion logic methods

        #region Special methods for Maintenance
        /// <summary>
        /// Remove all note's history of the BO
        /// </summary>
        /// <param name="objectPk">The Note parent object</param>
        /// <returns>Number of records left in note's history</returns>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            // Only BusinessObject is matched, so history rows are removed for every note line,
            // type, line reference and detail reference of that object.
            string query = "DELETE FROM Note_History WHERE BusinessObject = @businessObject";
            var dataCommand = new DataCommand(connection, query);
            dataCommand.Bind("@businessObject", objectPk);
            dataCommand.ExecuteNonQuery();

            // Only the table name is passed, with no business object filter, so the count is not
            // limited to the object just cleaned.
            return RecordCount.GetRecordCount(connection, "Note_History");
        }
        #endregion
    }

    public partial class Note
    {
        /// <summary>
        /// Projection of one note line used for readable identifiers; PartOfText receives the Text
        /// column through the query alias.
        /// </summary>
        private class NoteReadableIdentifier : Model
        {
            public string BusinessObject 
            { 
                get; 
                set; 
            }

            public string BusinessObjectLineReference 
            { 
                get; 
                set; 
            }

            public string BusinessObjectDetailReference 
            { 
                get; 
                set; 
            }

            public int NoteLineNumber
            {
                get; 
                set; 
            }

            public string PartOfText
            {
                get; set;
            }

            /// <summary>
            /// When no stored note matches, an identifier is built from the given note without any
            /// text.
            /// </summary>
            public static NoteReadableIdentifier GetNote(IDataConnection dataConnection, Note note, int noteLineNumber)
            {
                // Matches all five logical key parts, so at most one row can exist, given the
                // unique Note_LogicalKey index.
                string query = @"SELECT  NTE.BusinessObject, NTE.BusinessObjectLineReference, NTE.BusinessObjectDetailReference, NTE.NoteLineNumber, NTE.Text AS PartOfText FROM Note AS NTE WHERE NTE.BusinessObjectType = ? AND NTE.BusinessObject = ? AND NTE.BusinessObjectLineReference = ? AND NTE.BusinessObjectDetailReference = ? AND NTE.NoteLineNumber = ?";

                // The enum property is bound for the type, and the line number comes from the
                // argument rather than from the note, so any line of the same business object can
                // be looked up with one note.
                NoteReadableIdentifier noteReadableIdentifier = dataConnection.Query<NoteReadableIdentifier>(query,
                  note.BusinessObjectType,
                  note.BusinessObject,
                  note.BusinessObjectLineReference,
                  note.BusinessObjectDetailReference,
                  noteLineNumber
                  ).FirstOrDefault();

                // With no stored row, the identifier is built from the given note's references and
                // the requested line number, and PartOfText stays null.
                if (noteReadableIdentifier == null)
                {
                    noteReadableIdentifier = new NoteReadableIdentifier()
                    {
                        BusinessObject = note.BusinessObject,
                        BusinessObjectLineReference = note.BusinessObjectLineReference,
                        BusinessObjectDetailReference = note.BusinessObjectDetailReference,
                        NoteLineNumber = noteLineNumber
                    };
                }
                else
                {
                    // A stored NULL text is left as null instead of being passed to TrimToLength;
                    // any other text is cut to 30 characters.
                    if (noteReadableIdentifier.PartOfText != null)
                    {
                        noteReadableIdentifier.PartOfText = Utils.TrimToLength(noteReadableIdentifier.PartOfText, PART_OF_TEXT_LENGTH);
                    }
                }

                return noteReadableIdentifier;
            }
        }
    }
}
