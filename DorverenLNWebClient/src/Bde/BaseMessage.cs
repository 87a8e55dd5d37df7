/*
 * Holds an XML-serialized message with a code, type, text, source and nested details, and is
 * shared by Message and ResultMessage. When the text begins with "Identifiers:", the Identifiers
 * property parses the rest into key/value pairs on first access and caches them; otherwise it
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
    public class BaseMessage {
        [XmlElement("messageCode")]
        public string MessageCode { get; set; }

        [XmlElement("messageType")]
        public MessageType MessageType { get; set; }

        [XmlElement("messageText")]
        public string MessageText { get; set; }

        [XmlElement("messageSource")]
        public string MessageSource { get; set; }

        [XmlArray("MessageDetails")]
        public List<Message> MessageDetails { get; set; }
        
        [XmlIgnore]
        static readonly string IDENTIFIERS = "Identifiers:";
        
        [XmlIgnore]
        private static readonly char[] s_identifierSeparators = new[] { ',' };
        
        [XmlIgnore]
        private static readonly char[] s_keyValueSeparators = new[] { '=' };
        
        /// <summary>
        /// Stays null until a parse yields at least one entry, so an empty parse is retried on each
        /// access; once filled, later changes to MessageText do not refresh it.
        /// </summary>
        [XmlIgnore]
        private List<KeyValuePair<string, string>> m_identifiers;

        [XmlIgnore]
        public List<KeyValuePair<string, string>> Identifiers {
            get
            {
                if (m_identifiers == null && MessageText != null && MessageText.StartsWith(IDENTIFIERS))
                    ParseIdentifiers();

                return m_identifiers;
            }
        }

        /// <summary>
        /// Splits on commas, then on '=' keeping only the first two parts, dropping empty pieces
        /// and trimming. For example, "Identifiers: order=42, line=3,flag" gives (order,42),
        /// (line,3) and (flag,"").
        /// </summary>
        private void ParseIdentifiers() {
            string identifiersStr = MessageText.Substring(IDENTIFIERS.Length).Trim();
            string[] identifiers = identifiersStr.Split(s_identifierSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (identifiers != null && identifiers.Length > 0) {
                m_identifiers = new List<KeyValuePair<string, string>>();
                foreach (string identifier in identifiers) {
                    string[] splittedIdentity = identifier.Split(s_keyValueSeparators, StringSplitOptions.RemoveEmptyEntries);
                    if (splittedIdentity != null && splittedIdentity.Length > 0) {
                        string value = splittedIdentity.Length > 1 ? splittedIdentity[1] : "";
                        var pair = new KeyValuePair<string, string>(splittedIdentity[0].Trim(), value.Trim());
                        m_identifiers.Add(pair);
                    }
                }
            }
        }
    }
}
