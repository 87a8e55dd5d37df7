/*
 * Models a note attached to a business object and stores it through CommonAppCore.DataConnection,
 * stamping it with the user from the profile environment settings. The two image id properties are
 * filled by the Employee joins in GetNotes and feed the image definitions. The display date
 * properties map onto the stored UTC creation and modification dates. GetNotes reads the notes,
 * GetNumberOfNotes counts them, and Update and Insert write them, cleaning the text of characters
 * that are invalid in XML.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Interfaces;
using String = System.String;

namespace Dorveren.MobileX.Common.Models
{
    public partial class NoteModel : Note, INoteModel
    {

        #region Variable Fields and Display Fields

        /// <summary>
        /// Set only from the column alias of the same name in the query in GetNotes.
        /// </summary>
        public String CreatedByImageStandardUUId
        {
            get
            {
                return GetValue<string>(nameof(CreatedByImageStandardUUId));
            }
            set
            {
                SetValue(nameof(CreatedByImageStandardUUId), value);
            }
        }
        public String LastModifiedByImageStandardUUId
        {
            get
            {
                return GetValue<string>(nameof(LastModifiedByImageStandardUUId));
            }
            set
            {
                SetValue(nameof(LastModifiedByImageStandardUUId), value);
            }
        }

        /// <summary>
        /// A local view of the stored CreationDate; a set value is converted back to UTC before it
        /// is stored.
        /// </summary>
        public DateTime? CreationDateDisplayTime
        {
            get
            {
                return GetDisplayDateTime(nameof(CreationDate));
            }
            set
            {
                SetUtcDateTime(nameof(CreationDate), value);
            }
        }

        public DateTime? LastModificationDateDisplayTime
        {
            get
            {
                return GetDisplayDateTime(nameof(LastModificationDate));
            }
            set
            {
                SetUtcDateTime(nameof(LastModificationDate), value);
            }
        }

        public ImageDefinition CreatedByImage
        {
            get
            {
                // A new definition is built on each read from the current creator image id, under
                // the "Employee" image category.
                return new ImageDefinition("Employee", new string[] { CreatedByImageStandardUUId });
            }
        }

        public ImageDefinition LastModifiedByImage
        {
            get
            {
                return new ImageDefinition("Employee", new string[] { LastModifiedByImageStandardUUId });
            }
        }

        #endregion

        #region Operations

        /// <summary>
        /// Get all notes for a busiess object.
        /// </summary>
        /// <param name="noteBusinessObject"></param>
        /// <returns></returns>
        internal static List<NoteModel> GetNotes(NoteBusinessObject noteBusinessObject)
        {
            // Returns null, not an empty list, when noteBusinessObject is null, so callers must
            // check for it.
            List<NoteModel> items = null;

            if (noteBusinessObject != null)
            {
                // Two aliases of Employee are joined because the creator and the last modifier can
                // be different users. LEFT JOIN keeps notes whose user has no Employee row, and
                // their image id columns then come back null.
                String query = "SELECT" +
                    "  NTE.Id, " +
                    "  NTE.BusinessObjectType, " +
                    "  NTE.BusinessObject, " +
                    "  NTE.BusinessObjectLineReference, " +
                    "  NTE.BusinessObjectDetailReference, " +
                    "  NTE.NoteLineNumber, " +
                    "  NTE.CreatedByCode, " +
                    "  NTE.CreatedByName, " +
                    "  NTE.CreationDate, " +
                    "  NTE.LastModifiedByCode, " +
                    "  NTE.LastModifiedByName, " +
                    "  NTE.LastModificationDate, " +
                    "  NTE.Text, " +
                    "  NTE.Subject, " +
                    "  EMP.ImageStandardUUId AS CreatedByImageStandardUUId, " +
                    "  EMP2.ImageStandardUUId AS LastModifiedByImageStandardUUId " +
                    "FROM Note AS NTE " +
                    "LEFT JOIN Employee AS EMP ON EMP.UserCode = NTE.CreatedByCode " +
                    "LEFT JOIN Employee AS EMP2 ON EMP2.UserCode = NTE.LastModifiedByCode";

                String businessObjectReferenceA;
                String businessObjectReferenceB;
                String businessObjectReferenceC;
                String businessObjectReferenceD;
                // Resolves the business object into four reference values, which are passed in
                // this order as the query parameters after the filter is appended.
                NoteBusinessObject.GetBusinessObjectValuesForReading(noteBusinessObject, out businessObjectReferenceA, out businessObjectReferenceB, out businessObjectReferenceC, out businessObjectReferenceD);

                // The filter is appended after the joins, so it limits the joined rows to this
                // business object's notes.
                query += WHERE_NOTE_BUSINESS_OBJECT_EQUALS_INPUT;

                items = CommonAppCore.DataConnection.Query<NoteModel>(query, businessObjectReferenceA, businessObjectReferenceB, businessObjectReferenceC, businessObjectReferenceD);
            }

            return items;
        }

        /// <summary>
        /// Counts by loading every matching note. The null check keeps it from calling Count on the
        /// null that GetNotes returns.
        /// </summary>
        internal static Int32 GetNumberOfNotes(NoteBusinessObject noteBusinessObject)
        {
            Int32 numberOfNotes = 0;

            if (noteBusinessObject != null )
            {
                numberOfNotes = GetNotes(noteBusinessObject).Count;
            }

            return numberOfNotes;
        }
        
        /// <summary>
        /// Does nothing for blank or whitespace text, so a note cannot be emptied through this
        /// method. noteBusinessObject must be non-null, because it is dereferenced without a check.
        /// </summary>
        internal void Update(NoteBusinessObject noteBusinessObject, String pk, String text)
        {
            if (!String.IsNullOrWhiteSpace(text))
            {
                Note note = CommonAppCore.DataConnection.Read<Note>(pk);


                note.BusinessObjectIdentificationText = noteBusinessObject.BusinessObjectIdentificationText;
                note.LastModifiedByCode = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId;
                note.LastModifiedByName = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserDescription;
                note.LastModificationDate = DateTimeUtils.GetUtcNow();
                // Only text that changed is cleaned of invalid XML characters. Text equal to the
                // stored value is written back as it was read.
                if(note.Text != text)
                {
                    text = XmlCleaning.RemoveInvalidXmlChars(text);
                }
                note.Text = text;
                
                // The subject is derived only while the note is still New, so later edits keep the
                // subject it was first given.
                if(note.State == UpdatableEntityState.New)
                {
                    note.Subject = noteBusinessObject.GetSubject(text);
                }

                note.Update(CommonAppCore.DataConnection);
            }
        }
        
        /// <summary>
        /// Hides the base Insert. For blank text it writes nothing and returns a default
        /// WriteResult.
        /// </summary>
        internal new static WriteResult Insert(NoteBusinessObject noteBusinessObject, String text)
        {
            WriteResult result = new WriteResult();

            if (!String.IsNullOrWhiteSpace(text))
            {
                var note = UpdatableEntity.New<Note>(noteBusinessObject);

                // Null line and detail references are stored as empty strings.
                note.BusinessObjectLineReference = noteBusinessObject.BusinessObjectLineReference ?? "";
                note.BusinessObjectDetailReference = noteBusinessObject.BusinessObjectDetailReference ?? "";
                // The line number comes from a newly generated local integer key, not from the
                // count of existing notes.
                note.NoteLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(CommonAppCore.DataConnection);
                note.CreatedByCode = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId;
                note.CreatedByName = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserDescription;
                note.LastModifiedByCode = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId;
                note.LastModifiedByName = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserDescription;
                note.Text = XmlCleaning.RemoveInvalidXmlChars(text);
                // The subject is computed from the raw text, while the stored text is the cleaned
                // form.
                note.Subject = noteBusinessObject.GetSubject(text);
                note.CreationDate = DateTimeUtils.GetUtcNow();
                // Reuses the creation timestamp, so a new note's two dates are exactly equal.
                note.LastModificationDate = note.CreationDate;

                result = note.Insert(CommonAppCore.DataConnection);
            }

            return result;
        }

        #endregion



    }
}
