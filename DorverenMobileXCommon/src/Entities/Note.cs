using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Sync;
using static Dorveren.MobileX.Common.Sync.Field;

namespace Dorveren.MobileX.Common.Entities
{
    public partial class Note : SubmittableEntity
    {
        #region constants

        /// <summary>
        /// Matches all four parts of a note's business object; NoteLineNumber is not included, so
        /// this selects every note line of one object.
        /// </summary>
        protected const string WHERE_NOTE_BUSINESS_OBJECT_EQUALS_INPUT = " WHERE NTE.BusinessObjectType = ? AND NTE.BusinessObject = ? AND NTE.BusinessObjectLineReference = ? AND NTE.BusinessObjectDetailReference = ?";

        #endregion constants

        #region attributes

        #endregion attributes

        #region local read/write properties

        public override int? Id
        {
            get
            {
                return GetValue<int?>("Id");
            }
            set
            {
                SetValue("Id", value);
            }
        }

        public string ObjectType
        {
            get
            {
                return GetValue<string>("ObjectType");
            }
            set
            {
                SetValue("ObjectType", value);
            }
        }
        #endregion local properties

        #region empty constructor

        public Note() { }

        #endregion empty constructor

        #region writing methods

        /// <summary>
        /// Stamps the local change time before the insert so the note is picked up by SubmitQuery,
        /// which skips rows without one.
        /// </summary>
        public WriteResult Insert(IDataConnection connection)
        {
            LocalChangeTime = DateTimeUtils.GetUtcNow();

            // BusinessObject identificationtext is set in topbar information
            string entityPathIdentificationText = BusinessObjectIdentificationText;

            return connection.Insert<Note, Note.History>(this, entityPathIdentificationText);
        }

        /// <summary>
        /// Updaes Note
        /// </summary>
        /// <param name="connection">connection</param>
        /// <returns>Write result</returns>
        public WriteResult Update(IDataConnection connection)
        {
            // Updates only the local row and history; the upload queue is left for Submit to
            // handle.
            return this.Save(connection, WriteAction.Default, updateUpSyncQueue: false);
        }

        #endregion writing methods

        #region reading methods
        /// <summary>
        /// Gets Note for one LN instance
        /// </summary>
        /// <param name="noteBusinessObject">NoteBusinessObject</param>
        /// <param name="noteLineNumber">Note line number</param>
        /// <returns>Note</returns>
        public static Note GetNote(NoteBusinessObject noteBusinessObject, int noteLineNumber)
        {
            string noteBusinessObjectTypeString;
            string noteBusinessObjectPk;
            string noteBusinessObjectLineReference;
            string noteBusinessObjectDetailReference;
            NoteBusinessObject.GetBusinessObjectValuesForReading(
                            noteBusinessObject: noteBusinessObject,
                            businessObjectType: out noteBusinessObjectTypeString,
                            businessObject: out noteBusinessObjectPk,
                            businessObjectLineReference: out noteBusinessObjectLineReference,
                            businessObjectDetailReference: out noteBusinessObjectDetailReference);

            string query = @"SELECT * FROM Note AS NTE WHERE NTE.BusinessObjectType = ? AND NTE.BusinessObject = ? AND NTE.BusinessObjectLineReference = ? AND NTE.BusinessObjectDetailReference = ? AND NTE.NoteLineNumber = ?";

            List<Note> notes =
                    CommonAppCore.DataConnection.Query<Note>(query,
                                                          noteBusinessObjectTypeString,
                                                          noteBusinessObjectPk,
                                                          noteBusinessObjectLineReference,
                                                          noteBusinessObjectDetailReference,
                                                          noteLineNumber.ToString());

            return notes.FirstOrDefault();
        }

        /// <summary>
        /// Gets all Notes
        /// </summary>
        /// <returns>List of notes</returns>
        public static List<Note> GetNotes()
        {
            string query = @"SELECT * FROM Note";
            return CommonAppCore.DataConnection.Query<Note>(query);
        }

        #endregion reading methods

        #region details related methods

        #endregion details related methods

        #region submit methods

        /// <summary>
        /// This method gets Notes that have been modified locally. The list is iterated through and every
        /// Note in the list is submitted to LN.
        /// </summary>
        /// <param name="connection">DataConnection object that allows running queries in SQlite</param>
        /// <param name="mainKeyObject">Object which main key is used for query</param>
        /// <param name="entityPathIdentificationTextCallback">Allows to set EntityPathIdentificationText that is logged when submit happens. Call back generates EntityPathIdentificationText when it is needed. Callback have parameters Entity and IDconnection and returns EntityPathIdentificationText.</param>
        public static void Submit(IDataConnection connection, object mainKeyObject = null, Func<IDataConnection, Note, string> entityPathIdentificationTextCallback = null)
        {
            List<Note> notes = SubmitQuery(connection, mainKeyObject);
            foreach (Note note in notes)
            {
                // A new note that has never been queued is inserted on the server; once it has a
                // queue entry, a retry must update, or the server would get a duplicate insert.
                WriteAction action;

                // First check if note has been locally created and if it is in UpsyncQueue. If it is, it means that previous submit has not been succesfully completed and this time it
                // has be systematically updated instead of inserted.
                if (note.State == UpdatableEntityState.New && note.UpSyncQueueId == null)
                {
                    action = WriteAction.Insert;
                }
                else
                {
                    action = WriteAction.Update;
                }

                string entityPathIdentificationText = null;
                if (entityPathIdentificationTextCallback != null)
                {
                    entityPathIdentificationText = entityPathIdentificationTextCallback(connection, note);
                }

                // Positional flags: queue the upload, keep the existing local change time, and
                // clear dirty fields once written.
                note.Save(connection, action, true, false, true, entityPathIdentificationText);
            }

            // One event for the whole batch, and none when nothing was submitted.
            if (notes.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(typeof(Note).Name));
            }
        }

        /// <summary>
        /// Checks if Notes that have been locally modified exists. Used mainly to evaluate if UX design
        /// needs to have error HMI when clicking forward link.
        /// </summary>
        /// <param name="connection">DataConnection object that allows running queries in SQlite</param>
        /// <returns> True - Notes exists, false - Notes doesn't exist</returns>
        public static bool SubmitExists(IDataConnection connection)
        {
            return SubmitQuery(connection, oneRecord: true).FirstOrDefault() != null;
        }

        /// <summary>
        /// Selects notes with a local change that is either not queued yet or newer than the change
        /// time of their queue entry. A note whose queue entry no longer exists is matched by
        /// neither branch and is not resubmitted. The entity argument is not applied to the query.
        /// </summary>
        private static List<Note> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
        {
            string query = "SELECT NTE.* FROM Note AS NTE LEFT JOIN UpSyncQueue AS USQ ON NTE.UpSyncQueueId = USQ.Id WHERE NTE.LocalChangeTime IS NOT NULL AND (NTE.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < NTE.LocalChangeTime))";

            if (oneRecord)
            {
                query = query + " LIMIT 1 ";
            }

            return connection.Query<Note>(query);
        }

        #endregion submit methods
    }
}
