/*
 * Holds one entity field's mapping between an XML name and a SQL column, with its value, value
 * type, special type, key role and sync direction. A field is built from explicit constructor
 * arguments, from a colon-separated descriptor string parsed into the same properties, or as a
 * copy of another field with a new value. The Compose methods then render the name as a bracketed
 * column, a lower-case @ parameter or a plain name for SQL text.
 */
using Serilog;
using System;
using System.Linq;

namespace Dorveren.MobileX.Common.Sync
{
	/// <summary>
	/// Contains All field metadata associated with the entity annotation for setter and getters for Sql Operations as well as readonly properties for Url generation.
	/// </summary>
	public class Field
	{
		/// <summary>
		/// FieldName is rebuilt as "xml:sql": xmlName "Qty" and sqlName "Quantity" give
		/// "Qty:Quantity". SqlFieldType stays at its default, Unknown.
		/// </summary>
		public Field(string xmlName, string sqlName,
			XmlValueType xmlFieldType = XmlValueType.Empty,
			string unknownFieldType = null,
			string xmlPostProcessing = null,
			SpecialValueType specialFieldType = SpecialValueType.None,
			Object specialFieldTypeValue = null,
			KeyType keyFieldType = KeyType.None,
			string keyFieldTypeReference = null,
			SyncType syncType = SyncType.ReadWrite
			)
		{
			FieldName = xmlName + ":" + sqlName;
			XmlName = xmlName;
			XmlFieldType = xmlFieldType;
			UnknownFieldType = unknownFieldType;
			PostProcessing = xmlPostProcessing;

			SqlName = sqlName;

			SpecialFieldType = specialFieldType;
			SpecialFieldTypeValue = specialFieldTypeValue;

			KeyFieldType = keyFieldType;
			KeyFieldTypeReference = keyFieldTypeReference;
			SyncAction = syncType;
		}

		public enum ConversionType { None, LowerCase };

		public enum XmlValueType { Empty, Value, UOM, Currency, DisplayFormat, PostProcessing, Unknown }

		public enum SqlValueType { Unknown, String, Int32, Double, DateTime, Long }

		public enum SpecialValueType { None, TimeSpan, YesNo, ImageUUId, ImageStandardUUId, ImageModificationDate, LiteralString, DateTime }

		public enum KeyType { None, PrimaryKey, LogicalKey, AutoLogicalKey, ParentKey, LiteralKey, Date }

		public enum SyncType {
			ReadWrite,
			WriteAlways,
			WriteOnly,
			ReadOnly,
			CustomHandler,
			UpdateOnly
		}

		private object _value;

		/// <summary>
		/// Example: "Qty:[UOM]:&lt;YesNo&gt;:(ParentKey|Order):{ReadOnly}:Quantity" gives XmlName
		/// Qty, XmlFieldType UOM, SpecialFieldType YesNo, KeyFieldType ParentKey with reference
		/// Order, SyncAction ReadOnly and SqlName Quantity. Every part after the first must be
		/// non-empty, because Substring(0, 1) throws on an empty part such as the middle of "a::b".
		/// </summary>
		public Field(string field, KeyType keyFieldType = KeyType.None)
		{
			FieldName = field;
			KeyFieldType = keyFieldType;

			string[] fieldParts = field.Split(':');
			string sqlName = fieldParts[0];
			string unknownFieldType = null;

			string specialFieldType = null;
			string specialFieldTypeValue = null;
			string keyFieldTypeName = null;
			string keyFieldTypeReference = null;

			string syncType = null;

			// Each marked part loses its first and last characters. An unmarked part overwrites
			// sqlName, so the last unmarked part wins and the first part is the SQL name when
			// there is none.
			for (int i = 1; i < fieldParts.Count(); i++)
			{
				switch (fieldParts[i].Substring(0, 1))
				{
					case ("["):
						unknownFieldType = fieldParts[i].Substring(1, fieldParts[i].Length - 2);
						continue;

					case ("<"):
						specialFieldType = fieldParts[i].Substring(1, fieldParts[i].Length - 2);
						
						// Only the text on either side of the first '|' is kept; any third segment
						// is dropped.
						if (specialFieldType.Contains('|')) {
							string [] specialTypeParts =  specialFieldType.Split('|'); 
							specialFieldType = specialTypeParts[0];
							specialFieldTypeValue = specialTypeParts[1];
						}

						continue;
					case ("("):
						keyFieldTypeName = fieldParts[i].Substring(1, fieldParts[i].Length - 2);

						if (keyFieldTypeName.Contains('|')) {
							string[] keyTypeParts = keyFieldTypeName.Split('|');
							keyFieldTypeName = keyTypeParts[0];
							keyFieldTypeReference = keyTypeParts[1];
						}

						continue;
					case ("{"):
						syncType = fieldParts[i].Substring(1, fieldParts[i].Length - 2);
						continue;
					default:
						sqlName = fieldParts[i];
						break;
				}
			}

			XmlName = fieldParts[0];
			SqlName = sqlName;

			// A bracketed name that isn't an XmlValueType member sets Unknown and keeps the raw
			// text in UnknownFieldType.
			if (unknownFieldType != null)
			{
				if (Enum.TryParse<XmlValueType>(unknownFieldType, out XmlValueType xType))
				{
					XmlFieldType = xType;
				}
				else
				{
					XmlFieldType = XmlValueType.Unknown;
					UnknownFieldType = unknownFieldType;
				}

				if (XmlFieldType == XmlValueType.PostProcessing)
				{
					// Takes the text between the last '<' and the last '>' of the whole
					// descriptor: "x:[PostProcessing]:<trim>" gives "trim". The same part is also
					// tried as a SpecialValueType and ignored when it doesn't parse. A
					// PostProcessing field needs a <...> part, or Substring gets a negative length
					// and throws.
					int startChar = FieldName.LastIndexOf("<") + 1;
					int endChar = FieldName.LastIndexOf(">");
					PostProcessing = FieldName.Substring(startChar, endChar - startChar);
				}
			}

			if (specialFieldType != null
				&& Enum.TryParse<SpecialValueType>(specialFieldType, out SpecialValueType sType))
			{
				SpecialFieldType = sType;
				SpecialFieldTypeValue = specialFieldTypeValue;
			}

			// A key name that doesn't parse leaves the keyFieldType argument in place. A special
			// name that doesn't parse leaves None.
			if (keyFieldTypeName != null
				&& Enum.TryParse<KeyType>(keyFieldTypeName, out KeyType kType))
			{
				KeyFieldType = kType;
				KeyFieldTypeReference = keyFieldTypeReference;
			}

			// Defaults to ReadWrite, as the other constructor does, when no {...} part is given or
			// it doesn't parse.
			this.SyncAction = SyncType.ReadWrite;

			if (syncType != null && Enum.TryParse<SyncType>(syncType, out SyncType parsedSyncType))
			{
				this.SyncAction = parsedSyncType;
			}
		}

		/// <summary>
		/// Copies only names and XML and SQL types. Special type, key type, sync action and
		/// post-processing keep their defaults (None, None, ReadWrite, null). A null value leaves
		/// IsValueLoaded false.
		/// </summary>
		public Field(Field field, Object value = null)
		{
			FieldName = field.FieldName;
			XmlName = field.XmlName;
			XmlFieldType = field.XmlFieldType;
			SqlName = field.SqlName;
			SqlFieldType = field.SqlFieldType;

			if (value != null)
			{
				Value = value;
			}
		}

		public string FieldName { get; set; }

		public string XmlName { get; set; }

		public XmlValueType XmlFieldType { get; set; }

		public string UnknownFieldType { get; set; }

		public string PostProcessing { get; set; }

		public string SqlName { get; set; }

		public SqlValueType SqlFieldType { get; set; }

		public bool IsValueLoaded { get; set; }

		public SpecialValueType SpecialFieldType { get; set; }

		public object SpecialFieldTypeValue { get; set; }

		public KeyType KeyFieldType { get; set; }

		public string KeyFieldTypeReference { get; set; }

		public SyncType SyncAction { get; set; }

		/// <summary>
		/// Any assignment, null included, marks IsValueLoaded true.
		/// </summary>
		public object Value
		{
			get { return _value; }
			set
			{
				_value = value;
				IsValueLoaded = true;
			}
		}

		private object ConvertValue(object value)
		{
			object convertedValue = null;
			switch (SqlFieldType)
			{
				case SqlValueType.Int32:
					if (int.TryParse(value.ToString(), out int i))
						convertedValue = i;
					break;
				case SqlValueType.Double:
					if (double.TryParse(value.ToString(), out double d))
						convertedValue = d;
					break;
				case SqlValueType.DateTime:
					break;
				default:
					convertedValue = value;
					break;
			}
			return convertedValue;
		}

	

		#region Sql Methods


		/// <summary>
		/// SqlName "Quantity" gives "[Quantity]".
		/// </summary>
		public string GetFieldSql()
		{
			return ComposeFieldString(SqlName, "[", "]");
		}

		public string GetParameterSql()
		{
			return ComposeFieldString(SqlName, ConversionType.LowerCase, "@", String.Empty);
		}

		#endregion

		#region String constructors
		public string GetSeparatedXmlFieldString()
		{
            return ComposeFieldString(XmlName, "", "");
		}
		
		public string GetSeparatedSqlFieldString()
		{
			return ComposeFieldString(SqlName, "", "");
		}

		/// <summary>
		/// Throws when Value is null, because ToString is called on it.
		/// </summary>
		public string GetSeparatedSqlFieldValues()
		{
			return ComposeFieldString(Value.ToString(), "", "");
		}

		/// <summary>
		/// Because this overload exists, a call with three strings passes them as start and end
		/// characters without any conversion.
		/// </summary>
		public string ComposeFieldString(string value, string startChars = "", string endChars = "")
		{
            return ComposeFieldString(value, ConversionType.None, startChars, endChars);
        }

		/// <summary>
		/// The XmlFieldType suffix is added only in LowerCase mode. Braces in startChars or
		/// endChars would be read as format items by String.Format.
		/// </summary>
		public string ComposeFieldString(string value, ConversionType conversionType = ConversionType.None, string startChars = "", string endChars = "")
		{
            string format = startChars + "{0}" + endChars;
            switch (conversionType)
            {
                case ConversionType.LowerCase:
                    value = value.ToLower();
                    if (XmlFieldType != XmlValueType.Empty)
                    {
                        value = value + "_" + XmlFieldType.ToString().ToLower();
                    }
                    break;
            }
			return String.Format(format, value);
		}

		#endregion

	}
}
