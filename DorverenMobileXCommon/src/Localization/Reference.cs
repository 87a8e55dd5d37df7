/*
 * Holds one localized entry, identified by Set, Group and Key. It carries six texts (label, column
 * header, tooltip, item, message, error), a numeric Value, and selection and translation flags.
 * Every property setter passes its property name to RaisePropertyChanged. LabelDictionary lookups
 * use HasText to decide whether an entry is usable and mark found entries as translated, while
 * GetReferenceList resolves a group's entries back through the app-wide LabelDictionary. Equality
 * covers only the identifying fields and the label text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Localization
{
    ///<summary>
    /// Reference object that holds all translations for one control.<br/>
    /// Supports 4 types of reference translation: <br/>
    /// Label - used to translate ordinary static text<br/>
    /// Column header - used to translate grid column headers.<br/>
    /// ToolTip - used to translate ToolTip<br/>
    /// Item - used to translate spinner items.
    /// </summary>
    public class Reference : NotificationClass
    {
        /// <summary>
        /// Backing fields are hidden from the debugger, so only the notifying properties show up
        /// when an instance is inspected.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Guid _Guid;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _Set;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _Group;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _Key;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _LabelText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ColumnHeaderText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ToolTipText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ItemText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _MessageText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ErrorText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _Value;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _IsSelected;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _IsTranslated;

        /// <summary>
        /// Puts the same text into all six text slots, so each of them reads the same value; Set
        /// and Group stay null and Value is 0.
        /// </summary>
        public Reference(string key, string text)
        {
            this.Key = key;
            this.LabelText = text;
            this.ColumnHeaderText = text;
            this.ToolTipText = text;
            this.ItemText = text;
            this.MessageText = text;
            this.ErrorText = text;
        }

        /// <summary>
        /// Copies identity, texts and Value but not IsSelected or IsTranslated, which start false
        /// on the copy; a null source throws NullReferenceException.
        /// </summary>
        public Reference(Reference reference)
        {
            this.Guid = reference.Guid;
            this.Set = reference.Set;
            this.Group = reference.Group;
            this.Key = reference.Key;
            this.LabelText = reference.LabelText;
            this.ColumnHeaderText = reference.ColumnHeaderText;
            this.ToolTipText = reference.ToolTipText;
            this.ItemText = reference.ItemText;
            this.MessageText = reference.MessageText;
            this.ErrorText = reference.ErrorText;
            this.Value = reference.Value;
        }

        public bool HasText
        {
            get
            {
                // True when at least one of the six texts has a non-whitespace character; a
                // reference whose texts are all null, empty or spaces counts as having no text.
                if (!string.IsNullOrWhiteSpace(this.LabelText) || !string.IsNullOrWhiteSpace(this.ColumnHeaderText) 
                    || !string.IsNullOrWhiteSpace(this.ToolTipText) || !string.IsNullOrWhiteSpace(this.ItemText)
                    || !string.IsNullOrWhiteSpace(this.MessageText) || !string.IsNullOrWhiteSpace(this.ErrorText))
                {
                    return true;
                }
                return false;
            }
        }

        public Guid Guid
        {
            get
            {
                return this._Guid;
            }
            set
            {
                // Value-type properties compare with Equals and notify only on a real change.
                if (!value.Equals(_Guid))
                {
                    _Guid = value;
                    RaisePropertyChanged("Guid");
                }
            }
        }

        public string Set
        {
            get
            {
                return this._Set;
            }
            set
            {
                // A null assignment always notifies, even when the field is already null, because
                // Equals cannot be called on null; a non-null value notifies only when it differs
                // from the stored one.
                if (value == null || !value.Equals(_Set))
                {
                    _Set = value;
                    RaisePropertyChanged("Set");
                }
            }
        }

        public string Group
        {
            get
            {
                return this._Group;
            }
            set
            {
                if (value == null || !value.Equals(_Group))
                {
                    _Group = value;
                    RaisePropertyChanged("Group");
                }
            }
        }

        public string Key
        {
            get
            {
                return this._Key;
            }
            set
            {
                if (value == null || !value.Equals(_Key))
                {
                    _Key = value;
                    RaisePropertyChanged("Key");
                }
            }
        }

        public string LabelText
        {
            get
            {
                return this._LabelText;
            }
            set
            {
                if (value == null || !value.Equals(_LabelText))
                {
                    _LabelText = value;
                    RaisePropertyChanged("LabelText");
                }
            }
        }

        /// <summary>
        /// Returns the backing field directly; Equals uses it for the label text comparison.
        /// </summary>
        public string GetLabelText()
        {
            return _LabelText;
        }

        public string LabelTextWithColon
        {
            get
            {
                // Appends a colon and a space, so "Name" becomes "Name: "; null or empty text
                // gives an empty string.
                if (!string.IsNullOrEmpty(LabelText))
                {
                    return LabelText + ": ";
                }

                return "";
            }
            set { }
        }

        public string ColumnHeaderText
        {
            get
            {
                return this._ColumnHeaderText;
            }
            set
            {
                if (value == null || !value.Equals(_ColumnHeaderText))
                {
                    _ColumnHeaderText = value;
                    RaisePropertyChanged("ColumnHeaderText");
                }
            }
        }

        public string ToolTipText
        {
            get
            {
                return this._ToolTipText;
            }
            set
            {
                if (value == null || !value.Equals(_ToolTipText))
                {
                    _ToolTipText = value;
                    RaisePropertyChanged("ToolTipText");
                }
            }
        }

        public string ItemText
        {
            get
            {
                return this._ItemText;
            }
            set
            {
                if (value == null || !value.Equals(_ItemText))
                {
                    _ItemText = value;
                    RaisePropertyChanged("ItemText");
                }
            }
        }

        public string MessageText
        {
            get
            {
                return this._MessageText;
            }
            set
            {
                if (value == null || !value.Equals(_MessageText))
                {
                    _MessageText = value;
                    RaisePropertyChanged("MessageText");
                }
            }
        }

        public string ErrorText
        {
            get
            {
                return this._ErrorText;
            }
            set
            {
                if (value == null || !value.Equals(_ErrorText))
                {
                    _ErrorText = value;
                    RaisePropertyChanged("ErrorText");
                }
            }
        }

        public int Value
        {
            get
            {
                return this._Value;
            }
            set
            {
                if (!value.Equals(_Value))
                {
                    _Value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._IsSelected;
            }
            set
            {
                if (!value.Equals(_IsSelected))
                {
                    _IsSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        public bool IsTranslated
        {
            get
            {
                return this._IsTranslated;
            }
            set
            {
                // LabelDictionary.GetReference sets this to true on entries it finds with text;
                // fallback references built there keep the default false.
                if (!value.Equals(_IsTranslated))
                {
                    _IsTranslated = value;
                    RaisePropertyChanged("IsTranslated");
                }
            }
        }

        /// <summary>
        /// Used in certain circumstances to sort a Reference list.
        /// </summary>
        /// <param name="referenceList">Standard list of references.</param>
        /// <param name="groupFilter">Group to filter the result.</param>
        /// <returns>Reference list.</returns>
        public static List<Reference> GetReferenceList(List<Reference> referenceList, string groupFilter, bool sortOnValue = false)
        {
            // Each matching entry is replaced by the app-wide LabelDictionary lookup of its key
            // and group, so the list holds dictionary entries or fallback references, not the
            // input objects.
            var query = referenceList.Where(x => x.Group == groupFilter).Select(x => CommonAppCore.LabelDictionary[x.Key, x.Group]);
            if (sortOnValue)
            {
                // Sorting uses the looked-up references' Value; fallback references built from a
                // key and text carry 0, so they sort before any positive Value.
                query = query.OrderBy(x => x.Value);
            }
            // ToList runs the deferred query once, so the lookups happen here rather than when the
            // query was built.
            return query.ToList();
        }

        public override string ToString()
        {
            // Null parts become empty strings in the concatenation, for example "Key:Save, Group:,
            // LabelText:Save".
            return "Key:" + Key + ", Group:" + Group + ", LabelText:" + LabelText;
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a Reference, including null, is unequal.
            if(!(obj is Reference other))
            {
                return false;
            }
            // Only Key, Set, Group and label text take part; Guid, Value, the flags and the other
            // five texts are ignored, so two references that differ only in tooltip are equal.
            if(other.Key == this.Key 
                && other.Set == this.Set
                && other.Group == this.Group
                && other.GetLabelText() == this.GetLabelText())
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Equal references share a Key and therefore a hash, which keeps this consistent with
            // Equals; a null Key throws NullReferenceException.
            return Key.Length;
        }
    }
}
