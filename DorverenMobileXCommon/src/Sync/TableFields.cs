using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Dorveren.MobileX.Common.Sync
{
	/// <summary>
	/// The fields of a table in a parse template (its primary keys, its columns or its filter keys),
	/// each given by a spec string that Field parses. During a parse the fields also carry the values
	/// of the record at hand, converted from the XML text to what the SQLite column stores: a
	/// &lt;DateTime&gt; as ticks, a &lt;TimeSpan&gt; as ticks, a &lt;YesNo&gt; as a bool, a
	/// &lt;LiteralString|x&gt; as x, anything else as the text.
	/// </summary>
	public class TableFields
	{
		public TableFields()
		{
			List = new List<Field>();
		}

		public TableFields(params string[] fieldSpecs) : this(Field.KeyType.None, fieldSpecs)
		{
		}

		/// <summary>
		/// keyType applies to every field whose spec names no key type of its own.
		/// </summary>
		public TableFields(Field.KeyType keyType, params string[] fieldSpecs)
		{
			List = fieldSpecs.Select(x => new Field(x, keyType)).ToList();
		}

		public TableFields(List<Field> fields)
		{
			List = fields;
		}

		/// <summary>
		/// Copies the fields with their values, so changing a value of the copy leaves the source as
		/// it was.
		/// </summary>
		public TableFields(TableFields source)
		{
			List = source.List.Select(CopyField).ToList();
		}

		public List<Field> List { get; private set; }

		public void AddField(string fieldSpec)
		{
			List.Add(new Field(fieldSpec));
		}

		/// <summary>
		/// Adds a copy of the key field holding the value given as XML text.
		/// </summary>
		public void AddKeyField(Field field, string value)
		{
			var keyField = CopyField(field);
			keyField.Value = ConvertXmlValue(field, value);
			List.Add(keyField);
		}

		public Field GetField(string sqlName)
		{
			return List.FirstOrDefault(x => x.SqlName == sqlName);
		}

		public Field GetFieldUsingSpecialValueType(Field.SpecialValueType specialValueType, string xmlName)
		{
			return List.FirstOrDefault(x => x.SpecialFieldType == specialValueType && x.XmlName == xmlName);
		}

		public List<Field> GetFieldsUsingSpecialValueType(Field.SpecialValueType specialValueType)
		{
			return List.Where(x => x.SpecialFieldType == specialValueType).ToList();
		}

		/// <summary>
		/// The key values joined by Entity.PKS: the Pk of the record they identify.
		/// </summary>
		public string ComposePrimairyKeyValue()
		{
			return string.Join(Entity.PKS.ToString(), List.Select(x => x.Value == null ? "" : x.Value.ToString()));
		}

		/// <summary>
		/// The key values joined by Entity.PKS, for the log and the parse status.
		/// </summary>
		public string GetSeparatedSqlFieldValues()
		{
			return string.Join(Entity.PKS.ToString(), List.Select(x => x.GetSeparatedSqlFieldValues()));
		}

		public string GetSeparatedXmlFieldString()
		{
			return string.Join(", ", List.Select(x => x.GetSeparatedXmlFieldString()));
		}

		/// <summary>
		/// The column list of an insert. Write-only and custom-handled fields are not stored, so
		/// they are left out here as they are from the values and GetQuestionMarks.
		/// </summary>
		public string GetFieldsSql()
		{
			return string.Join(", ", StoredFields().Select(x => x.GetFieldSql()));
		}

		public string GetQuestionMarks()
		{
			return string.Join(", ", StoredFields().Select(x => "?"));
		}

		/// <summary>
		/// Takes each field's value from the record element and returns these fields. A field the
		/// element does not hold gets null, so no value of an earlier record is left behind.
		/// </summary>
		public TableFields SetFieldValues(XElement element)
		{
			foreach (var field in List)
			{
				var valueElement = string.IsNullOrEmpty(field.XmlName) ? null : element.Element(field.XmlName);
				if (valueElement != null && HasSubElement(field))
				{
					valueElement = valueElement.Element(field.XmlFieldType == Field.XmlValueType.Unknown ? field.UnknownFieldType : field.XmlFieldType.ToString());
				}
				field.Value = ConvertXmlValue(field, valueElement?.Value);
			}
			return this;
		}

		private IEnumerable<Field> StoredFields()
		{
			return List.Where(x => x.SyncAction != Field.SyncType.WriteOnly && x.SyncAction != Field.SyncType.CustomHandler);
		}

		private static bool HasSubElement(Field field)
		{
			return field.XmlFieldType != Field.XmlValueType.Empty && field.XmlFieldType != Field.XmlValueType.PostProcessing;
		}

		private static object ConvertXmlValue(Field field, string value)
		{
			if (field.SpecialFieldType == Field.SpecialValueType.LiteralString)
				return field.SpecialFieldTypeValue;
			if (string.IsNullOrEmpty(value))
				return field.SpecialFieldType == Field.SpecialValueType.None ? value : null;

			switch (field.SpecialFieldType)
			{
				case Field.SpecialValueType.DateTime:
					return DateTimeUtils.FormatDateToSqliteTicks(value);
				case Field.SpecialValueType.TimeSpan:
					return System.Xml.XmlConvert.ToTimeSpan(value).Ticks;
				case Field.SpecialValueType.YesNo:
					return value == "yes";
				default:
					return value;
			}
		}

		private static Field CopyField(Field field)
		{
			var copy = new Field(field.XmlName, field.SqlName, field.XmlFieldType, field.UnknownFieldType, field.PostProcessing,
				field.SpecialFieldType, field.SpecialFieldTypeValue, field.KeyFieldType, field.KeyFieldTypeReference, field.SyncAction)
			{
				FieldName = field.FieldName,
				SqlFieldType = field.SqlFieldType,
			};
			if (field.IsValueLoaded)
				copy.Value = field.Value;
			return copy;
		}
	}
}
