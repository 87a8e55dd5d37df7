/*
 * Looks up message texts by key in its own reference list and optionally fills numbered
 * placeholders with string.Format.
 */
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Localization
{
    public class MessageDictionary : NotificationClass
    {
        public MessageDictionary(List<Reference> references)
        {
            _messages = references;
        }
        private List<Reference> _messages;
        public string this[string key]
        {
            get
            {
                // Uses the same lookup and fallback as labels, so a missing key yields a pre-login
                // label or the key itself rather than null.
                return LabelDictionary.GetReference(_messages, key).MessageText;
            }
        }

        public string this[string key, object replacement]
        {
            get
            {
                var text = this[key];
                // Text "Saved {0}" with 42 gives "Saved 42"; a placeholder index beyond the
                // supplied arguments throws FormatException.
                return string.Format(text, replacement);
            }
        }


        public string this[string key, object replacement1, object replacement2]
        {
            get
            {
                var text = this[key];
                return string.Format(text, replacement1, replacement2);
            }
        }

        public string this[string key, object replacement1, object replacement2, object replacement3]
        {
            get
            {
                var text = this[key];
                return string.Format(text, replacement1, replacement2, replacement3);
            }
        }
    }
}
