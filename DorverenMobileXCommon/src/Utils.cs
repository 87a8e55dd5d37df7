using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Localization;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Utility class containing helper functions.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Gives all enum value names of the specified type. Not to be used anymore in new code; instead use a Supplier.
        /// </summary>
        /// <typeparam name="T">Type of enum.</typeparam>
        /// <returns>Enumerable of enum value names.</returns>
        public static IEnumerable<string> GetEnumValueNames<T>()
        {
            // The names come back in the order Enum.GetValues gives, which is sorted by the
            // underlying value, not by declaration.
            return Enum.GetValues(typeof(T)).Cast<T>().Select(x => x.ToString());
        }

        /// <summary>
        /// Gives all enum values of the specified type. Not to be used anymore in new code; instead use a Supplier.
        /// </summary>
        /// <typeparam name="T">Type of enum.</typeparam>
        /// <returns>Enumerable of enum values.</returns>
        public static IEnumerable<T> GetTypedEnumValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// Gets enum definition as dictionary:
        /// key is value of enum for language independent provider
        /// value is int value of enum for access in logic
        /// </summary>
        /// <typeparam name="T">Enum type.</typeparam>
        /// <returns>Dictionary with key and value pairs.</returns>
        public static IEnumerable<KeyValuePair<T, int>> GetTypedEnumDefinition<T>()
            where T : struct
        {
            var values = Enum.GetValues(typeof(T)).Cast<T>().ToList();
            // Casting to int works only for enums whose underlying type is int; any other base
            // type makes the cast throw on enumeration.
            var numericTypeEnumeration = Enum.GetValues(typeof(T)).Cast<int>().ToList();

            var result = new List<KeyValuePair<T, int>>();

            // Both lists come from the same Enum.GetValues call order, so index i of each refers
            // to the same member.
            for (var i = 0; i < values.Count(); i++) {
                result.Add(new KeyValuePair<T, int>(values[i], numericTypeEnumeration[i]));
            }

            return result;
        }

        #region EnumList/EnumDictionary

        /// <summary>
        /// Returns the EnumDictionary for the passed in enum.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="labelDictionary"></param>
        /// <param name="enumPrefix"></param>
        /// <returns></returns>
        public static EnumDictionary<T> GetEnumDictionary<T>(this LabelDictionary labelDictionary,  string enumPrefix = null)
            where T : struct, IConvertible
        {
            return new EnumDictionary<T>(labelDictionary, enumPrefix);
        }

        /// <summary>
        /// <para>
        /// Returns the EnumDictionary for the passed in enum, with the Labels grouped according to the passed in Enum.
        /// </para>
        /// <para>
        /// The passed in <c>enumPrefix</c> should only be used for enums on strings that does not have the type in its values,
        /// e.g. ViewModeEnum.ViewModeAll_10, ViewModeEnum.ViewModeOnlyNonCompleted_20, which only has the unique values
        /// "ViewModeAll_10" and "ViewModeOnlyNonCompleted_20". In this case, the <c>enumPrefix</c> should be set to "ViewModeEnum"
        /// so that we can construct the label key "ViewModeEnum.ViewModeAll_10" and "ViewModeEnum.ViewModeOnlyNonCompleted_20"
        /// which relates to the correct object. This parameter should not be set for new code, as the values should preferably be
        /// type safe in C# code.
        /// </para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="G"></typeparam>
        /// <param name="labelDictionary"></param>
        /// <param name="enumPrefix"></param>
        /// <returns></returns>
        public static EnumDictionary<T> GetEnumDictionary<T, G>(this LabelDictionary labelDictionary,  string enumPrefix = null)
            where T : struct, IConvertible
            where G : struct
        {
            var dict = new EnumDictionary<T>(labelDictionary, enumPrefix);
            dict.GroupItems<G>();
            return dict;
        }

        /// <summary>
        /// Returns the EnumList for the passed in enum.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="labelDictionary"></param>
        /// <param name="enumPrefix"></param>
        /// <returns></returns>
        public static List<EnumListItem<T>> GetEnumList<T>(LabelDictionary labelDictionary, string enumPrefix = null, string enumFilter = null)
            where T : struct, IConvertible
        {
            var enumDict = GetEnumDictionary<T>(labelDictionary, enumPrefix);
            return enumDict.GetEnumList(enumFilter, enumPrefix);
        }

        /// <summary>
        /// <para>
        /// Returns the EnumList for the passed in enum, with the Labels grouped according to the passed in Enum.
        /// </para>
        /// <para>
        /// The passed in <c>enumPrefix</c> should only be used for enums on strings that does not have the type in its values,
        /// e.g. ViewModeEnum.ViewModeAll_10, ViewModeEnum.ViewModeOnlyNonCompleted_20, which only has the unique values
        /// "ViewModeAll_10" and "ViewModeOnlyNonCompleted_20". In this case, the <c>enumPrefix</c> should be set to "ViewModeEnum"
        /// so that we can construct the label key "ViewModeEnum.ViewModeAll_10" and "ViewModeEnum.ViewModeOnlyNonCompleted_20"
        /// which relates to the correct object. This parameter should not be set for new code, as the values should preferably be
        /// type safe in C# code.
        /// </para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="G"></typeparam>
        /// <param name="labelDictionary"></param>
        /// <param name="enumPrefix"></param>
        /// <returns></returns>
        public static List<EnumListItem<T>> GetEnumList<T, G>(LabelDictionary labelDictionary, string enumPrefix = null, string enumFilter = null)
            where T : struct, IConvertible
            where G : struct
        {
            var dict = GetEnumDictionary<T>(labelDictionary, enumPrefix);
            dict.GroupItems<G>();
            return dict.GetEnumList(enumFilter, enumPrefix);
        }

        /// <summary>
        /// <para>
        /// Returns the Label for the passed in enum value.
        /// </para>
        /// <para>
        /// The passed in <c>enumPrefix</c> should only be used for enums on strings that does not have the type in its values,
        /// e.g. ViewModeEnum.ViewModeAll_10, ViewModeEnum.ViewModeOnlyNonCompleted_20, which only has the unique values
        /// "ViewModeAll_10" and "ViewModeOnlyNonCompleted_20". In this case, the <c>enumPrefix</c> should be set to "ViewModeEnum"
        /// so that we can construct the label key "ViewModeEnum.ViewModeAll_10" and "ViewModeEnum.ViewModeOnlyNonCompleted_20"
        /// which relates to the correct object. This parameter should not be set for new code, as the values should preferably be
        /// type safe in C# code.
        /// </para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="labelDictionary"></param>
        /// <param name="item"></param>
        /// <param name="enumPrefix"></param>
        /// <returns></returns>
        public static Reference GetEnumLabel<T>(LabelDictionary labelDictionary, T item, string enumPrefix = null)
            where T : struct, IConvertible
        {
            // The enum type name is passed as the second indexer argument and serves as the label
            // group, e.g. "ViewModeEnum".
            return labelDictionary[GetEnumLabelKey(item, enumPrefix), typeof(T).Name];
        }

        /// <summary>
        /// Returns the Label key for the passed in enum value, on the above defined format.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        /// <param name="enumPrefix"></param>
        /// <returns></returns>
        public static string GetEnumLabelKey<T>(T item, string enumPrefix = null)
            where T : struct, IConvertible
        {
            // Without a prefix the key is only the dotted value, e.g. DraftPrinted gives
            // "draft.printed"; with prefix "ViewModeEnum" it gives "ViewModeEnum.draft.printed".
            return enumPrefix == null ? EnumToLnString(item) : enumPrefix + "." + EnumToLnString(item);
        }


        #endregion

        #region Enum helper methods

        /// <summary>
        /// Converts an LN string (letters separated by dots without the type name, e.g. Draft.Printed) to a value of the specified enum type.
        /// Ignores all dots in the specified type name.
        /// </summary>
        /// <typeparam name="T">Type of enum.</typeparam>
        /// <param name="lnValue">LN string to parse.</param>
        /// <param name="defaultValue">Optionally specify a default value if the text can't be parsed.</param>
        /// <returns>Enum element that corresponds to the value of the LN string.</returns>
        public static T ParseLnEnum <T> (string lnValue, T defaultValue = default(T)) where T : struct {
            T result;

            // A null, empty or unknown text fails TryParse and yields defaultValue, which is the
            // zero value of T unless given. Parsing is case sensitive, so only the rebuilt Pascal
            // form matches.
            if (!Enum.TryParse(RemoveDotsAndMakeUppercaseWords(lnValue), out result)) {
                result = defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Converts an enum value to an LN string (letters separated by dots without the type name, e.g. Draft.Printed).
        /// </summary>
        /// <typeparam name="T">Type of enum.</typeparam>
        /// <param name="enumValue">Enum value to convert.</param>
        /// <returns>LN string that corresponds to enum value.</returns>
        public static string EnumToLnString <T>(this T enumValue) where T : struct {
            return AddDotsAndMakeLowercaseWords(enumValue.ToString());
        }

        /// <summary>
        /// Converts an enum type to an LN string (letters separated by dots without the value name, e.g. Draft.Printed).
        /// </summary>
        /// <typeparam name="T">Type of enum.</typeparam>
        /// <returns>LN string that corresponds to enum value name.</returns>
        public static string EnumToLnString<T>() where T : struct {
            return AddDotsAndMakeLowercaseWords(typeof(T).Name.ToString());
        }

        /// <summary>
        /// Converts an LN string (letters separated by dots, e.g. Draft.Printed) to a Pascal-cased string that corresponds with C#/.NET code.
        /// </summary>
        /// <param name="lnValue">LN string to parse.</param>
        /// <returns>String that corresponds to LN string.</returns>
        public static string LnEnumToPascalCaseString(this string lnValue) {
            return RemoveDotsAndMakeUppercaseWords(lnValue);
        }

        /// <summary>
        /// To be used only in small, isolated and well specified scenarios. Not suitable for sentences etc.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string MakeAllUppercaseWords(String s) {
            if (s == null) return null;
            if (s == "") return "";
            // \w+ needs at least two characters, so a one-letter lowercase word such as "a" is
            // left unchanged.
            return Regex.Replace(s, @"\b[a-z]\w+", match => { var sm = match.ToString(); return Char.ToUpper(sm[0]) + sm.Substring(1); });
        }

        /// <summary>
        /// Returns a string where the first letter after each dot is capitalized, and all dots removed.
        /// The first character of the string is also capitalized.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string RemoveDotsAndMakeUppercaseWords(string s) {
            if (s == null) return null;
            if (s == "") return "";

            // Each dot and the first character after it are replaced by that character in
            // uppercase, e.g. "draft.printed" gives "draftPrinted". A dot at the end is not
            // matched and stays.
            var capitalized = Regex.Replace(s, @"\..\w*", match => { var sm = match.ToString(); return Char.ToUpper(sm[1]) + sm.Substring(2); });
            // The first character is uppercased after the dot removal, so "draft.printed" ends as
            // "DraftPrinted".
            return Char.ToUpper(capitalized[0]) + capitalized.Substring(1);
        }

        /// <summary>
        /// Returns a string where the the first letter is lowercased, each sequence of uppercase
        /// letter is lower cased, and for each letter a dot is inserted. For example,
        /// "ThisExampleString" is returned as "this.example.string".
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string AddDotsAndMakeLowercaseWords(this string s) {
            if (s == null) return null;
            if (s == "") return "";

            // The first letter is lowered first so the regex does not put a dot in front of the
            // first word.
            s = Char.ToLower(s[0]) + s.Substring(1);

            // Each uppercase letter opens a new word, so a run of capitals is split one letter at
            // a time: "ABCd" gives "a.b.cd". Digits and underscores stay attached to the word
            // before them.
            return Regex.Replace(s, @"[A-Z][a-z]*", m => { var sm = m.ToString(); return "." + Char.ToLower(sm[0]) + sm.Substring(1); });
        }


        #endregion

        #region Hash code helper methods

        /// <summary>
        /// Calculates and returns a hash code for a collection of objects.
        /// </summary>
        /// <param name="objects">Objects.</param>
        /// <returns>Hash code as integer.</returns>
        public static int GetHashCode(params object[] objects) {
            // Overflow is expected here and wraps around instead of throwing. The result depends
            // on argument order, and a null still advances the multiplier, so (null, x) and (x)
            // give different codes.
            unchecked {
                var code = 17;

                foreach (var o in objects) {
                    code *= 31;

                    if (o != null) {
                        code += o.GetHashCode();
                    }
                }

                return code;
            }
        }

        #endregion

        #region Error message helper methods

        /// <summary>
        /// Composes error details of all messages and child messages in a ResultMessage into a composite multi-level string.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="level">Indent level (for recursion only).</param>
        /// <returns>Composed error details and sub-error details string.</returns>
        public static string ComposeErrorDetails(BaseMessage message, int level = 0) {
            var result = new StringBuilder();

            // Each nesting level indents the line by three spaces. The recursion has no depth
            // limit and follows MessageDetails as far as it goes.
            result.Append(new String(' ', level * 3));
            result.AppendFormat(
                "{0} ({1}-{2}:{3}) ",
                message.MessageText,
                message.MessageType,
                message.MessageSource,
                message.MessageCode
            );
            
            if (message.MessageDetails != null) {
                foreach (var detail in message.MessageDetails) {
                    result.Append(Environment.NewLine);
                    result.Append(ComposeErrorDetails(detail, level + 1));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Composes an XML string from a ResultMessage. Note that detail levels are not supported by the LN Web API Messages syntax.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <returns>XML string.</returns>
        public static string ComposeErrorXml(ResultMessage message) {
            var result = new StringBuilder();

            // The writer must be disposed before ToString so its buffered output reaches the
            // StringBuilder.
            using (var writer = XmlWriter.Create(result)) {
                writer.WriteStartDocument();

                var type = typeof (ResultMessage);
                var serializer = new XmlSerializer(type);
                serializer.Serialize(writer, message);
            }

            return result.ToString();
        }

        #endregion

        #region Value helper methods

        /// <summary>
        /// Gives number of decimals to specify a number as a floating point number with a specific rounding factor.
        /// </summary>
        /// <param name="number">Number to get decimals from.</param>
        /// <returns>Number of decimals.</returns>
        public static int GetNumberOfDecimals (decimal number) {
            // We calculate number of decimals to specify string as an x.y number
            // by reinterpreting the underlying decimal bits as bytes.
            // See https://msdn.microsoft.com/en-us/library/ba1z7822%28v=vs.110%29.aspx
            return BitConverter.GetBytes(decimal.GetBits(number)[3])[2];
        }

        /// <summary>
        /// Gives number of decimals to specify a number as a floating point number with a specific rounding factor.
        /// </summary>
        /// <param name="number">Number to get decimals from.</param>
        /// <returns>Number of decimals.</returns>
        public static int GetNumberOfDecimals (double number) {
            // The conversion from double keeps only significant digits, so 0.01 gives 2 decimals
            // and 0.5 gives 1.
            return GetNumberOfDecimals((decimal)number);
        }

        /// <summary>
        /// Gives a value as a text string with the proper rounding and number of decimals.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <param name="roundingFactor">Rounding factor.</param>
        /// <returns>String.</returns>
        public static string GetFormattedValueString(double? value, double? roundingFactor) {
            // A missing rounding factor falls back to 0.01, i.e. two decimals. The "n" format uses
            // the current culture's group and decimal separators, e.g. 1234.5 with factor 0.1
            // gives "1,234.5" in English.
            return value == null
                ? ""
                : String.Format("{0:n" +
                                Utils.GetNumberOfDecimals(roundingFactor.GetValueOrDefault(0.01))
                                + "}", value
                );
        }

        /// <summary>
        /// Returns a string trimmed to a specified number of characters.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string TrimToLength(string text, int length) {
            // A null text throws here. A negative length makes Substring throw, unless the text is
            // empty.
            return text.Length > length ? text.Substring(0, length) : text;
        }

        #endregion

        /// <summary>
        /// Converts an LN2 primary key to a string.
        /// </summary>
        //  Note the semantical difference to ToString, i.e. previous conversions between concatenated primary strings and readable might
        //  have been done with ToString.
        public static string ConvertPrimaryKeyToReadable(string pK)
        {
            // Every key separator character is replaced by '-', and a null key returns null.
            return pK?.Replace(Entity.PKS, '-');
        }

        public static string ConvertXmlSpecialCharacters (string xmlText){
            	// The ampersand must be escaped first; otherwise the entities added by the later
            	// replacements would be escaped again.
            	return xmlText
				.Replace("&", "&amp;")
				.Replace("<", "&lt;")
				.Replace(">", "&gt;")
				.Replace("\"", "&quot;")
				.Replace("'", "&apos;");
        }

        public static bool MatchesSearchText(this string element, string searchText) {
            if (string.IsNullOrEmpty(element)) {
                return false;
            }

            // An empty search text matches any non-empty element, but an empty element never
            // matches.
            if (string.IsNullOrEmpty(searchText)) {
                return true;
            }

            return element.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) > -1;
        }

        /// <summary>
        /// sorting algorithm O(n^2)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="comparison"></param>
        public static void SortList<T>(List<T> list, Comparison<T> comparison)
        {
            int indexSmallerValue;
            // This is a selection sort: each pass swaps the smallest remaining item into
            // borderIndex. It is not stable, so equal items may change their relative order.
            for (var borderIndex = 0; borderIndex < list.Count - 1; borderIndex++)
            {
                indexSmallerValue = borderIndex;
                for (var i = borderIndex + 1; i < list.Count; i++)
                {
                    if (comparison(list[i], list[indexSmallerValue]) < 0)
                    {
                        indexSmallerValue = i;
                    }
                }

                var temp = list[indexSmallerValue];
                list[indexSmallerValue] = list[borderIndex];
                list[borderIndex] = temp;
            }
        }
    }
}
