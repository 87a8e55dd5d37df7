using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dorveren.MobileX.Common.Lib;


namespace Dorveren.MobileX.Common.Localization
{
    /// <summary>
    /// Provides list of labels for UI and messages.
    /// </summary>
    public class LabelDictionary : NotificationClass
    {
        private List<Reference> _labels;

        /// <summary>
        /// Optional; used in MX client labels always found, for OR/BOD labels supply null.
        /// </summary>
        public LabelDictionary()
        {
            _labels = new List<Reference>();
        }

        /// <summary>
        /// Optional; used in MX client labels always found, for OR/BOD labels supply null.
        /// </summary>
        /// <param name="referenceList">List of labels, might be cruical for performance.</param>
        public LabelDictionary(IEnumerable<Reference> referenceList) : this()
        {
            CreateDictionary(referenceList);
        }
        
        /// <summary>
        /// The live list itself is returned, so a caller that adds or removes entries changes what
        /// every later lookup sees.
        /// </summary>
        public List<Reference> Labels
        {
            get { return _labels; }
        }

        /// <summary>
        /// An empty, whitespace or null group gives an empty list, and so does a group with no
        /// entries; the result is always a new list.
        /// </summary>
        public List<Reference> GetLabelsOfGroup(string group)
        {
            var referencesOfGroup = new List<Reference>();
            if (!string.IsNullOrWhiteSpace(group))
            {
                referencesOfGroup = _labels.Where(x => x.Group == group).ToList();
            }
            
            return referencesOfGroup;
        }

        /// <summary>
        /// Indexer to get Reference based on it's unique key.
        /// </summary>
        /// <param name="key">Unique id/key for a label.</param>
        /// <returns>Reference or an alternate Reference (if no Reference with text exists).</returns>
        public Reference this[string key]
        {
            get { return this[key, null]; }
        }
        
        /// <summary>
        /// Indexer to get Reference based on it's unique key.
        /// </summary>
        /// <param name="key">Unique id/key for a label.</param>
        /// <param name="group">Identifies what window/group the label belongs to.</param>
        /// <returns>Reference.</returns>
        public Reference this[string key, string group]
        {
            get { return this[key, group, false, null]; }
        }

        /// <summary>
        /// The third-party flags are passed through to GetReference, which does not use them, so
        /// the result depends only on key and group.
        /// </summary>
        public Reference this[string key, bool isForThirdParty, string thirdParty]
        {
            get { return this[key, null, isForThirdParty, thirdParty]; }
        }
        /// <summary>
        /// Indexer to get Reference based on it's unique key.
        /// </summary>
        /// <param name="key">Unique id/key for a label.</param>
        /// <param name="group">Identifies what window/group the label belongs to.</param>
        /// <param name="isForThirdParty">Bool flag to fetch third party labels.</param>
        /// <param name="thirdParty">ThirdParty name</param>
        /// <returns>Reference.</returns>
        public Reference this[string key, string group = null, bool isForThirdParty = false, string thirdParty = null]
        {
            get { return GetReference(_labels, key, group, isForThirdParty, thirdParty); }
        }

        /// <summary>
        /// Get Reference based key and group (if supplied). If not found or without text the method will return an alternative Reference;
        /// a pre-login label or the untranslated key.
        /// </summary>
        /// <param name="references">List of Reference with text needed ofr certain group or in general.</param>
        /// <param name="key">Unique id/key for a label.</param>
        /// <param name="group">Id of the window/group that the label belongs to.</param>
        /// <param name="isForThirdParty">Bool flag to fetch third party labels.</param>
        /// <param name="thirdParty">ThirdParty name</param>
        /// <returns>Reference.</returns>
        public static Reference GetReference(List<Reference> references, string key, string group = null, 
            bool isForThirdParty = false, string thirdParty = null)
        {
            // A null group is matched as "", so entries stored with a null Group are never found
            // by this lookup.
            Reference reference = null;
            
            var actualGroup = group == null ? "" : group;
            // Only the first match counts when key and group repeat; its IsTranslated flag is set
            // on the shared stored object, not on a copy.
            reference = references.Where(x => x.Key == key && x.Group == actualGroup).FirstOrDefault();

            if (reference != null && reference.HasText)
            {
                reference.IsTranslated = true;
            }
            else
            {
                // The fallback is a new Reference each call with IsTranslated left false, so
                // callers can tell a real translation from a substitute.
                reference = GetAlternativeLabel(key, actualGroup);
            }
            return reference;
        }

        private static Reference GetAlternativeLabel(string key, string group)
        {
            Reference alternativeLabel;
            // A pre-login text wins over the raw key, so before the label list loads a screen
            // still shows text in the current UI language.
            var preLoginLabel = GetPreLoginLabel(key, group);
            if (preLoginLabel != null)
            {
                alternativeLabel = new Reference(preLoginLabel.Key, preLoginLabel.Text);
            }
            else
            {
                alternativeLabel = GetUnTranslatedLabel(key);
            }
            return alternativeLabel;
        }

        private static Entities.PreLoginLabel GetPreLoginLabel(string key, string group)
        {
            // Matching uses the full culture name, for example "de-DE", so a pre-login entry
            // stored only as "de" is not found for that culture.
            var language = CultureInfo.CurrentUICulture.Name;
            return CommonAppCore.PreLoginLabels.Where(x => x.Language == language && x.Key == key && x.Group == group).FirstOrDefault();
        }

        private static Reference GetUnTranslatedLabel(string key)
        {
            // Every text property carries the key itself, so a missing label shows its key in the
            // UI instead of an empty string.
            return new Reference(key, $"{key}");
        }

        private static bool IsLabelCodeUsedCorrectly(string key)
        {
            return key != "labelCode";
        }
       
        private static bool IsKeyLengthCorrect(string key)
        {
            // A null key always fails, and keys over 50 characters pass only when they start with
            // "Documents_".
            if (key == null || (key.Length > 50 && !IsLabelKeyHandledOrUnused(key)))
            {
                return false;
            }
            return true;
        }

        private static bool IsLabelKeyHandledOrUnused(string key)
        {
            var isHandled = false;
            if (key.StartsWith("Documents_"))
            {
                isHandled = true; //Documents - Labels are used by users, cannot be 50 chars
            }
            return isHandled;
        }
        
        private static string GetKeyLengthMessage(string key)
        {
            if (key == null)
            {
                return "label key is null.";
            }
            return "Length of label key '" + key + "' is " + key.Length + ". Maximum allowed length is 50.";
        }

        private void CreateDictionary(IEnumerable<Reference> referenceList)
        {
            // The given sequence is copied into a new list, so later changes to the source do not
            // reach this dictionary.
            _labels = referenceList.ToList();
        }
    }
}
