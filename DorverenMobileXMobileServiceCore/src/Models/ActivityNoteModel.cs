/*
 * Reads, counts, edits and creates notes tied to one activity line of a service order in a local
 * SQLite store. GetNotes joins each note to the Employee table twice to get the image ids of its
 * creator and last modifier, and keeps diagnosis notes apart from other notes by their detail
 * reference. GetNumberOfNotes counts that list. Update and Insert stamp the current backend user
 * and UTC time, strip invalid XML characters from the text and derive a subject from it, with
 * ActivityNoteInsertInfo carrying the inputs for Insert.
 */
using System;
using System.Collections.Generic;
using SQLite;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;


namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityNoteModel: ActivityNote, INoteModel
    {
        /// <summary>
        /// Marks a diagnosis note in BusinessObjectDetailReference; Insert writes it, Update
        /// compares against it, and GetNotes filters on the same literal inside its SQL.
        /// </summary>
        public const string DIAGNOSIS = "diagnosis";
        /// <summary>
        /// Filled by the matching column alias in GetNotes from the creator's Employee row, so it
        /// is null when the LEFT JOIN finds no employee.
        /// </summary>
        public string CreatedByImageStandardUUId 
        {

            get
            {
                return GetValue<string>("CreatedByImageStandardUUId");
            }
            set
            {
                SetValue<string>("CreatedByImageStandardUUId", value);
            }
        }

        public string LastModifiedByImageStandardUUId
        {

            get
            {
                return GetValue<string>("LastModifiedByImageStandardUUId");
            }
            set
            {
                SetValue<string>("LastModifiedByImageStandardUUId", value);
            }
        }

        /// <summary>
        /// Reads and writes the stored CreationDate value, with the setter going through
        /// SetUtcDateTime rather than storing the value directly.
        /// </summary>
        public DateTime? CreationDateDisplayTime
        {

            get
            {
                return GetDisplayDateTime("CreationDate");
            }
            set
            {
                SetUtcDateTime("CreationDate", value);
            }
        }

        public DateTime? LastModificationDateDisplayTime
        {

            get
            {
                return GetDisplayDateTime("LastModificationDate");
            }
            set
            {
                SetUtcDateTime("LastModificationDate", value);
            }
        }


        /// <summary>
        /// Ignore keeps SQLite from mapping this computed property to a column; each read builds a
        /// new ImageDefinition from the creator's image id.
        /// </summary>
        [Ignore]
        public ImageDefinition CreatedByImage
        {
            get
            {
                return new ImageDefinition("Employee", new string[] { CreatedByImageStandardUUId });
            }
        }

        [Ignore]
        public ImageDefinition LastModifiedByImage
        {
            get
            {
                return new ImageDefinition("Employee", new string[] { LastModifiedByImageStandardUUId });
            }
        }

        /// <summary>
        /// Yields the External label text only when the ExternalNotes feature is on and
        /// IsExternalNote is true; a null flag counts as false, giving null.
        /// </summary>
        public string ExternalNoteText
        {
            get
            {
                if (FeatureActive.Instance.IsActive("ExternalNotes")
                    && IsExternalNote.GetValueOrDefault())
                {
                    return Labels["External"].LabelText;
                }
                return null;
            }
        }

        public ActivityNoteModel()
            : base()
        { }

        public static List<ActivityNoteModel> GetNotes(IDataConnection connection, string serviceOrderCode, int activityLineNumber, bool isDiagnosisNote = false)
        {
            // The LEFT JOINs keep notes whose users have no Employee row. ?1 and ?2 bind the order
            // code and line number. In SQLite a NULL reference matches neither filter branch, so
            // such rows are returned in neither list.
            string query = @"SELECT  NTE.Id, NTE.Pk, NTE.ServiceOrderCode, NTE.ActivityLineNumber, NTE.BusinessObjectDetailReference, NTE.NoteLineNumber, 
NTE.CreatedByCode, NTE.CreatedByName, NTE.CreationDate, NTE.LastModifiedByCode, NTE.LastModifiedByName, NTE.LastModificationDate, NTE.Text, NTE.Subject, 
NTE.IsExternalNote, EMP.ImageStandardUUId AS CreatedByImageStandardUUId, EMP2.ImageStandardUUId AS LastModifiedByImageStandardUUId FROM ActivityNote AS NTE 
LEFT JOIN Employee AS EMP ON EMP.UserCode = NTE.CreatedByCode LEFT JOIN Employee AS EMP2 ON EMP2.UserCode = NTE.LastModifiedByCode 
WHERE NTE.ServiceOrderCode = ?1 AND NTE.ActivityLineNumber = ?2 " + (isDiagnosisNote ? "AND NTE.BusinessObjectDetailReference == 'diagnosis'" : "AND NTE.BusinessObjectDetailReference <> 'diagnosis'");

            return CommonAppCore.DataConnection.Query<ActivityNoteModel>(query, serviceOrderCode, activityLineNumber);
        }

        public static int GetNumberOfNotes(IDataConnection connection, string serviceOrderCode, int activityLineNumber, bool isDiagnosisNote = false)
        {
            // The count comes from loading every matching note, so it runs the full joined query.
            List<ActivityNoteModel> notes = ActivityNoteModel.GetNotes(connection, serviceOrderCode, activityLineNumber, isDiagnosisNote);
            return notes.Count;
        }

        internal void Update(string pk, string text, bool? isExternalNote)
        {
            // Blank or whitespace text leaves the note untouched, and an unknown pk returns
            // without writing.
            if (!string.IsNullOrWhiteSpace(text))
            {
                ActivityNote old = CommonAppCore.DataConnection.Read<ActivityNote>(pk);
                if (old == null)
                    return;

                // Modifier and timestamp are stamped even when the text and flag end up unchanged.
                old.LastModifiedByCode = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId;
                old.LastModifiedByName = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserDescription;
                old.LastModificationDate = DateTimeUtils.GetUtcNow();
                // Cleaning runs only when the text differs from the stored text; for stored "abc"
                // and new "abc" the stored value is written back as is.
                if (old.Text != text)
                {
                    text = XmlCleaning.RemoveInvalidXmlChars(text);
                }
                old.Text = text;

                // The subject is rebuilt only while the stored entity is still in the New state;
                // otherwise the earlier subject stays.
                if (old.State == UpdatableEntityState.New)
                {
                    //Update subject
                    old.Subject = old.GetSubject(old.BusinessObjectDetailReference == DIAGNOSIS ? NoteSubjectFillType.Diagnosis : NoteSubjectFillType.Accessory, text, CommonAppCore.LabelDictionary["DiagnosisNote"].LabelText);
                }

                // The flag is overwritten even with null.
                old.IsExternalNote = isExternalNote;
                old.Update(CommonAppCore.DataConnection);
            }
        }

        internal static WriteResult Insert(ActivityNoteInsertInfo activityNoteInsertInfo)
        {
            WriteResult result = new WriteResult();
            // Null insert info or blank text returns an empty WriteResult and writes nothing.
            if (!string.IsNullOrWhiteSpace(activityNoteInsertInfo?.Text))
            {
                ActivityNote record = UpdatableEntity.New<ActivityNote>();
                record.ServiceOrderCode = activityNoteInsertInfo.ServiceOrderCode;
                record.ActivityLineNumber = activityNoteInsertInfo.ActivityLineNumber;
                // Non-diagnosis notes get an empty string, which passes the not-equal filter in
                // GetNotes.
                record.BusinessObjectDetailReference = activityNoteInsertInfo.IsDiagnosisNote ? DIAGNOSIS : "";
                record.NoteLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(CommonAppCore.DataConnection);
                record.CreatedByCode = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId;
                record.CreatedByName = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserDescription;
                record.LastModifiedByCode = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId;
                record.LastModifiedByName = CommonAppCore.CommonProfileEnvironmentSettings.BackendUserDescription;
                record.Text = XmlCleaning.RemoveInvalidXmlChars(activityNoteInsertInfo.Text);
                // The subject is built from the raw text, while Text holds the cleaned copy.
                record.Subject = record.GetSubject(activityNoteInsertInfo.IsDiagnosisNote ? NoteSubjectFillType.Diagnosis : NoteSubjectFillType.Accessory, activityNoteInsertInfo.Text, CommonAppCore.LabelDictionary["DiagnosisNote"].LabelText);
                record.IsExternalNote = activityNoteInsertInfo.IsExternalNote;
                record.CreationDate = DateTimeUtils.GetUtcNow();
                // Creation and last modification share one timestamp, so a fresh note shows no
                // later edit.
                record.LastModificationDate = record.CreationDate;

                result = record.Insert(CommonAppCore.DataConnection);
            }
            return result;
        }
    }

    /// <summary>
    /// Holds the values Insert copies into a new note record.
    /// </summary>
    internal class ActivityNoteInsertInfo
    {
        public ActivityNoteInsertInfo(string serviceOrderCode, int activityLineNumber, string text, bool isDiagnosisNote, bool isExternalNote)
        {
            ServiceOrderCode = serviceOrderCode;
            ActivityLineNumber = activityLineNumber;
            Text = text;
            IsDiagnosisNote = isDiagnosisNote;
            IsExternalNote = isExternalNote;
        }

        public string ServiceOrderCode { get; set; }
        public int ActivityLineNumber { get; set; }
        public string Text { get; set; }
        public bool IsDiagnosisNote { get; set; }
        public bool IsExternalNote { get; set; }
    }
}
