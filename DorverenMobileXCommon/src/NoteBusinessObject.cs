/*
 * Holds a persisted, bindable record that ties a note to a business object by type, object key and
 * line and detail references, and builds a note subject from a fill mode. Each enum property reads
 * and writes the same value key as its string column property, so SQLite-net persists the text
 * while code works with the enum. The static reader turns a possibly null record into non-null
 * strings. Equals and GetHashCode use the same four identifying fields, so equal records also hash
 * alike in sets and dictionaries.
 */
using Dorveren.MobileX.Common.Entities;
using static Dorveren.MobileX.Common.Lib.CommonAppCore;
using SQLite;

namespace Dorveren.MobileX.Common
{
	public class NoteBusinessObject : Model
	{
		#region Bindable properties

		/// <summary>
		/// Maps to the BusinessObjectType column, at most 25 characters, and uses the same value
		/// key as the enum property below, so both views share one stored value.
		/// </summary>
		[Column("BusinessObjectType")]
		[MaxLength(25)]
		public string BusinessObjectTypeString
		{
			get { return GetValue<string>(nameof(BusinessObjectType)); }
			set { SetValue<string>(nameof(BusinessObjectType), value); }
		}

		/// <summary>
		/// SQLite-net leaves this out of the table; the value is persisted only through
		/// BusinessObjectTypeString.
		/// </summary>
		[Ignore]
		public NoteBusinessObjectType BusinessObjectType
		{
			get { return GetEnum<NoteBusinessObjectType>(nameof(BusinessObjectType)); }
			set { SetEnum<NoteBusinessObjectType>(nameof(BusinessObjectType), value, false); }
		}

		public string ObjectType
		{
			get { return GetValue<string>(nameof(ObjectType)); }
			set { SetValue<string>(nameof(ObjectType), value); }
		}

		public string BusinessObject
		{
			get { return GetValue<string>(nameof(BusinessObject)); }
			set { SetValue<string>(nameof(BusinessObject), value); }
		}

		public string BusinessObjectIdentificationText
		{
			get { return GetValue<string>(nameof(BusinessObjectIdentificationText)); }
			set { SetValue<string>(nameof(BusinessObjectIdentificationText), value); }
		}

		public string BusinessObjectLineReference
		{
			get { return GetValue<string>(nameof(BusinessObjectLineReference)); }
			set { SetValue<string>(nameof(BusinessObjectLineReference), value); }
		}
		public string BusinessObjectDetailReference
		{
			get { return GetValue<string>(nameof(BusinessObjectDetailReference)); }
			set { SetValue<string>(nameof(BusinessObjectDetailReference), value); }
		}
		public string BusinessObjectTopParent
		{
			get { return GetValue<string>(nameof(BusinessObjectTopParent)); }
			set { SetValue<string>(nameof(BusinessObjectTopParent), value); }
		}
		public string BusinessObjectTopParentPrimaryKey
		{
			get { return GetValue<string>(nameof(BusinessObjectTopParentPrimaryKey)); }
			set { SetValue<string>(nameof(BusinessObjectTopParentPrimaryKey), value); }
		}
		public string CurrentUserCode
		{
			get { return GetValue<string>(nameof(CurrentUserCode)); }
			set { SetValue<string>(nameof(CurrentUserCode), value); }
		}
		public string Subject
		{
			get { return GetValue<string>(nameof(Subject)); }
			set { SetValue<string>(nameof(Subject), value); }
		}

		/// <summary>
		/// Same pairing as BusinessObjectTypeString: the SubjectFillType column holds at most 15
		/// characters and shares its value key with the enum property.
		/// </summary>
		[Column("SubjectFillType")]
		[MaxLength(15)]
		public string SubjectFillTypeString
		{
			get { return GetValue<string>(nameof(SubjectFillType)); }
			set { SetValue<string>(nameof(SubjectFillType), value); }
		}

		[Ignore]
		public NoteSubjectFillType SubjectFillType
		{
			get { return GetEnum<NoteSubjectFillType>(nameof(SubjectFillType)); }
			set { SetEnum<NoteSubjectFillType>(nameof(SubjectFillType), value, false); }
		}

		#endregion
		/// <summary>
		/// Each new instance starts with the current backend user id; any later assignment to
		/// CurrentUserCode replaces it.
		/// </summary>
		public NoteBusinessObject()
		{
			CurrentUserCode = CommonProfileEnvironmentSettings.BackendUserId;
		}

		/// <summary>
		/// Callers always get non-null strings: a null record yields the Unknown type text and
		/// three empty strings, and null fields of a real record become empty strings.
		/// </summary>
		public static void GetBusinessObjectValuesForReading(NoteBusinessObject noteBusinessObject, out string businessObjectType, out string businessObject, out string businessObjectLineReference, out string businessObjectDetailReference)
		{
			if (noteBusinessObject != null)
			{
				businessObjectType = Utils.EnumToLnString(noteBusinessObject.BusinessObjectType);
				businessObject = noteBusinessObject.BusinessObject ?? "";
				businessObjectLineReference = noteBusinessObject.BusinessObjectLineReference ?? "";
				businessObjectDetailReference = noteBusinessObject.BusinessObjectDetailReference ?? "";
			}
			else
			{
				businessObjectType = Utils.EnumToLnString(NoteBusinessObjectType.Unknown);
				businessObject = "";
				businessObjectLineReference = "";
				businessObjectDetailReference = "";
			}
		}

		/// <summary>
		/// Picks the source text by SubjectFillType and passes it to Utils.TrimToLength with 30;
		/// any other fill type returns null.
		/// </summary>
		public string GetSubject(string text)
		{
			string subject = null;
			switch (SubjectFillType)
			{
				case NoteSubjectFillType.Subject:
					subject = Utils.TrimToLength(Subject, 30);
					break;
				case NoteSubjectFillType.Text:
					subject = Utils.TrimToLength(text, 30);
					break;
				case NoteSubjectFillType.PrefixAndText:
					// Example: Subject "Visit" and text "Customer called" give "Visit: Customer
					// called", 22 characters, before trimming. A null Subject concatenates as
					// empty, leaving ": " before the text.
					subject = Utils.TrimToLength(Subject + ": " + text, 30);
					break;
				default:
					break;
			}
			return subject;
		}

		public override bool Equals(object obj)
		{
			// The runtime types must match exactly, so a derived instance never equals a base one.
			if (obj == null || GetType() != obj.GetType())
				return false;

			var retValue = false;

			var other = (NoteBusinessObject)obj;
			// Only these four fields identify a record; ObjectType, identification text, top
			// parent, user and subject are ignored. String == compares ordinally and
			// case-sensitively.
			if (BusinessObjectType == other.BusinessObjectType &&
				BusinessObject == other.BusinessObject &&
				BusinessObjectLineReference == other.BusinessObjectLineReference &&
				BusinessObjectDetailReference == other.BusinessObjectDetailReference)
			{
				retValue = true;
			}

			return retValue;
		}

		public override int GetHashCode()
		{
			// Combines the same four fields as Equals; unchecked lets the multiply-add wrap on
			// overflow even in a checked build, and null strings contribute 0.
			unchecked
			{
				int hash = 17;
				hash = hash * 23 + BusinessObjectType.GetHashCode();
				hash = hash * 23 + (BusinessObject?.GetHashCode() ?? 0);
				hash = hash * 23 + (BusinessObjectLineReference?.GetHashCode() ?? 0);
				hash = hash * 23 + (BusinessObjectDetailReference?.GetHashCode() ?? 0);
				return hash;
			}
		}
	}
}
