/*
 * Builds note business objects that tie a note to a service order activity taken from an
 * assignment. It also defines small holders for a period change and a schedule date. The two
 * builders fill the same keys and differ only in detail reference and subject handling.
 * PeriodChangeInfo counts as equal on period type and current date alone.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using System;

namespace Dorveren.MobileX.MobileService.Core
{
    public class NoteBusinessObjectInfo
    {
        /// <summary>
        /// Get the note business object for a diagnosis
        /// </summary>
        public static Dorveren.MobileX.Common.NoteBusinessObject GetNoteBusinessObjectOfDiagnosis(string objectType, Interfaces.IAssignment assignment)
        {
            // A null assignment yields an empty NoteBusinessObject rather than null, so callers
            // always get an instance back.
            if (assignment != null)
            {
                // The detail reference "diagnosis" and a subject read from the DiagnosisNote label
                // set this note apart from the activity note. That one leaves the detail reference
                // null, sets no subject and uses subject fill type None.
                Dorveren.MobileX.Common.NoteBusinessObject noteBusinessObject = new Common.NoteBusinessObject
                {
                    ObjectType = objectType,
                    BusinessObjectType = Common.Entities.NoteBusinessObjectType.ServiceOrderActivity,
                    BusinessObject = assignment.ServiceOrderCode,
                    BusinessObjectIdentificationText = Entities.ServiceOrder.GetReadableIdentifier(CommonAppCore.DataConnection, assignment.ServiceOrderCode, default(ReadableIdentifierType), null),
                    BusinessObjectLineReference = assignment.ActivityLineNumber.ToString(),
                    BusinessObjectDetailReference = "diagnosis",
                    BusinessObjectTopParent = "ServiceOrder",
                    BusinessObjectTopParentPrimaryKey = assignment.ServiceOrderCode,
                    Subject = CommonAppCore.LabelDictionary["DiagnosisNote"].LabelText,
                    SubjectFillType = Common.NoteSubjectFillType.Virtual
                };

                return noteBusinessObject;
            }
            return new Common.NoteBusinessObject();
        }

        /// <summary>
        /// Get the note business object for an activity
        /// </summary>
        public static Common.NoteBusinessObject GetNoteBusinessObjectOfActivty(string objectType, Interfaces.IAssignment assignment)
        {
            if (assignment != null)
            {
                Dorveren.MobileX.Common.NoteBusinessObject noteBusinessObject = new Common.NoteBusinessObject
                {
                    ObjectType = objectType,
                    BusinessObjectType = Common.Entities.NoteBusinessObjectType.ServiceOrderActivity,
                    BusinessObject = assignment.ServiceOrderCode,
                    BusinessObjectIdentificationText = Entities.ServiceOrder.GetReadableIdentifier(CommonAppCore.DataConnection, assignment.ServiceOrderCode, default(ReadableIdentifierType), null),
                    BusinessObjectLineReference = assignment.ActivityLineNumber.ToString(),
                    BusinessObjectDetailReference = null,
                    BusinessObjectTopParent = "ServiceOrder",
                    BusinessObjectTopParentPrimaryKey = assignment.ServiceOrderCode,
                    SubjectFillType = Common.NoteSubjectFillType.None
                };

                return noteBusinessObject;
            }
            return new Common.NoteBusinessObject();
        }
    }

    public class PeriodChangeInfo
    {
        public string PeriodType { get; set; }
        public DateTime CurrentDate { get; set; }
        public DateTime StartOfPeriod { get; set; }
        public DateTime EndOfPeriod { get; set; }

        /// <summary>
        /// StartOfPeriod and EndOfPeriod are ignored, so two infos with the same period type and
        /// current date are equal even when their ranges differ. The exact type check makes a
        /// subclass instance unequal to a base one.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            return PeriodType == ((PeriodChangeInfo)obj).PeriodType && CurrentDate == ((PeriodChangeInfo)obj).CurrentDate;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same two fields that Equals compares, which keeps the hashes of equal
                // objects equal. A null PeriodType counts as 0, and unchecked lets the multiply by
                // 397 wrap on overflow instead of throwing.
                return ((PeriodType != null ? PeriodType.GetHashCode() : 0) * 397) ^ CurrentDate.GetHashCode();
            }
        }
    }

    public class SchedulePeriodInfo
    {
        public DateTime Date { get; set; }
    }
}
