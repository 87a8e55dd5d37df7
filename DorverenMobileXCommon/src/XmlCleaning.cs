using System.Text;
using System.Globalization;
using System.Xml;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// An XML knitter to cleanup invalid XML characters.
    /// </summary>
    public class XmlCleaning
    {
        /// <summary>Takes a string and removes all invalid XML characters from the string.</summary>
        /// <param name="text">The string with the characters that are removed.</param>
        /// <returns>The string after removing the invalid XML characters.</returns>
        public static string RemoveInvalidXmlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // The whole text is checked first, so a valid string is returned as it is without
            // copying.
            if (IsXmlString(text))
                return text;

            int length = text.Length;
            StringBuilder stringBuilder = new StringBuilder(length);

            for (int i = 0; i < length; ++i)
            {
                // Characters are checked one at a time. If a single char fails, it is kept only
                // when it forms a valid surrogate pair with the next one; a lone surrogate or
                // other invalid char is dropped.
                if (IsXmlString(text[i].ToString(CultureInfo.InvariantCulture)))
                    stringBuilder.Append(text[i]);

                else if ((i + 1) < (length))
                {
                    if (IsXmlString(
                        text[i].ToString(CultureInfo.InvariantCulture) +
                        text[i + 1].ToString(CultureInfo.InvariantCulture)))
                    {
                        stringBuilder.Append(text[i]);
                        stringBuilder.Append(text[i + 1]);
                        // The low surrogate has been consumed along with the high one and must be
                        // skipped.
                        ++i;
                    }
                }
            }

            return stringBuilder.ToString();
        }


        /// <summary>Verifies the string for invalid XML characters.</summary>
        /// <param name="textString">The XML string that is verified.</param>
        /// <returns>True if the string contains valid XML characters, otherwise, False.</returns>
        private static bool IsXmlString(string textString)
        {
            if (textString == null)
                return false;

            try {
                // Check for invalid characters in the given string.
                // There is special handling for surrogate pairs.
                return (XmlConvert.VerifyXmlChars(textString) != null);
            }
            catch (XmlException) {
                return false;
            }
        }
    }
}
