/*
 * Builds a lookup of list items, one per value of enum T, keyed by each value's Ln string, with a
 * sort position, a label and an optional group. The constructors fill it once through
 * CreateDictionary, which also stores the label dictionary that GetEnumList uses to resolve labels
 * again. The indexers return the cached items, GetEnumList returns filtered and relabelled copies,
 * and GroupItems sets the Group that those filters match.
 */
using Dorveren.MobileX.Common.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common.Localization
{
    public class EnumDictionary<T> where T : struct, IConvertible
    {
        private const string SEP = ".";

        private Dictionary<string, EnumListItem<T>> _enumDictionary;
        private LabelDictionary _labelDictionary;

        public EnumDictionary() 
        {
            _enumDictionary = CreateDictionary<T>( null );
        }
        public EnumDictionary( LabelDictionary labelDictionary, string enumPrefix = null )
        {
            _enumDictionary = CreateDictionary<T>( labelDictionary, enumPrefix );
        }

        /// <summary>
        /// Also sets _labelDictionary, which GetEnumList reads later. SortId counts from 0 in the
        /// order Utils.GetTypedEnumValues yields the values, so the third value gets 2. A value
        /// whose LnString repeats an earlier one replaces that entry while the counter still
        /// advances.
        /// </summary>
        private Dictionary<string, EnumListItem<T0>> CreateDictionary<T0>(LabelDictionary labelDictionary = null, string enumPrefix = null) where T0 : struct, IConvertible
        {
            _labelDictionary = labelDictionary;
            string enumName = typeof(T0).Name;
            Dictionary<string, EnumListItem<T0>> dictionary = new Dictionary<string, EnumListItem<T0>>();
            int sortId = 0;
            foreach (T0 key in Utils.GetTypedEnumValues<T0>())
            {
                EnumListItem<T0> item = new EnumListItem<T0>( key );
                item.SortId = sortId++;
                item.Label = new Reference( Utils.GetEnumLabelKey<T0>( key, enumPrefix ), key.ToString() );
                if( _labelDictionary != null )
                {
                    // LabelKey is only set here, so without a label dictionary it stays null.
                    item.LabelKey = Utils.GetEnumLabelKey<T0>( key, enumPrefix );
                    item.Label = _labelDictionary[item.LabelKey, enumName];
                }
                dictionary[item.LnString] = item;
            }
            return dictionary;
        }

        /// <summary>
        /// An unknown key gives a new empty item, never null; a known key gives the cached instance
        /// itself, so changes to it are seen by later lookups.
        /// </summary>
        public EnumListItem<T> this[string key]
        {
            get { return GetEnumListItem( key ); }
        }

        public EnumListItem<T> this[T key]
        {
            get { return GetEnumListItem( Utils.EnumToLnString<T>( key ) ); }
        }

        public List<EnumListItem<T>> EnumList
        {
            get { return _enumDictionary.Values.ToList(); }
        }

        /// <summary>
        /// Works on copies, so relabelling leaves the cache untouched. A null or empty filter keeps
        /// every item; otherwise Group must equal the filter exactly.
        /// </summary>
        public List<EnumListItem<T>> GetEnumList(string filter = null, string listPrefix = null)
        {
            string enumName = typeof( T ).Name;
            List<EnumListItem<T>> enumItemList = _enumDictionary.Values.Select( x => new EnumListItem<T>( x ) ).ToList();
            if ( !string.IsNullOrEmpty( filter ) )
            {
                enumItemList = enumItemList.Where( x => x.Group == filter ).ToList();
            }
            foreach( EnumListItem<T> element in enumItemList )
            {
                if( !string.IsNullOrEmpty( listPrefix ) )
                {
                    // Example: prefix "order" and LnString "open" give the label key "order.open".
                    element.LabelKey = listPrefix + "." + element.LnString;
                }
                // Without a label dictionary, as with the parameterless constructor, the cached
                // item's label is used.
                element.Label = _labelDictionary != null ? _labelDictionary[element.LabelKey, enumName] : this[element.LnString].Label;
            }
            return enumItemList.ToList();
        }

        /// <summary>
        /// Pairs the nth dictionary entry with the nth value from Enum.GetValues, so both must come
        /// in the same order, and T's values must unbox to int for the Cast. The values of G act as
        /// lower thresholds.
        /// </summary>
        public void GroupItems<G>() where G : struct
        {
            List<KeyValuePair<G, int>> enumDef = Utils.GetTypedEnumDefinition<G>().ToList();
            List<int> itemValues = Enum.GetValues( typeof( T ) ).Cast<int>().ToList();
            int itemValuesIndex = 0;
            foreach( var item in _enumDictionary )
            {
                G group = enumDef[0].Key;
                bool groupFound = false;
                foreach( var bracket in enumDef )
                {
                    // The last bracket in enumDef order whose value does not exceed the item's
                    // value wins. Example: brackets A=0 and B=10 give B for 12 and A for 5, while
                    // -1 matches none and leaves Group unchanged.
                    if( itemValues[itemValuesIndex] >= bracket.Value )
                    {
                        group = bracket.Key;
                        groupFound = true;
                    }
                }
                if( groupFound )
                {
                    item.Value.Group = Utils.EnumToLnString<G>( group );
                }
                itemValuesIndex++;
            }
        }

        private EnumListItem<T> GetEnumListItem(string key)
        {
            EnumListItem<T> item = new EnumListItem<T>();
            if (_enumDictionary.ContainsKey(key))
            {
                item = _enumDictionary[key];
            }
            return item;
        }

    }
    public class EnumListItem<T> where T : struct
    {
        /// <summary>
        /// Copies everything but Label, which GetEnumList assigns right after copying.
        /// </summary>
        public EnumListItem(EnumListItem<T> originalItem)
        {
            SortId = originalItem.SortId;
            EnumKey = originalItem.EnumKey;
            LnString = originalItem.LnString;
            Group = originalItem.Group;
            LabelKey = originalItem.LabelKey;
        }
        public EnumListItem(T enumKey)
        {
            EnumKey = enumKey;
            LnString = Utils.EnumToLnString<T>(enumKey);
        }
        public EnumListItem() 
        {}

        public int SortId { get; set; }
        public T EnumKey { get; set; }
        public string LnString { get; set; }
        public Reference Label { get; set; }
        internal string LabelKey { get; set; }
        public string Group { get; set; }

        /// <summary>
        /// Computed from Label; assignments are ignored.
        /// </summary>
        public bool IsTranslated
        {
            get { return Label != null && Label.IsTranslated; }
            set { /* do nothing */ }
        }

        /// <summary>
        /// Equality depends only on EnumKey, not on label, group or sort position.
        /// </summary>
        public override bool Equals(object obj)
        {
            EnumListItem<T> other = obj as EnumListItem<T>;
            if (other == null)
            {
                return false;
            }
            return EnumKey.Equals(other.EnumKey);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
