/*
 * Holds a filter action and its key codes for a sync object, and joins those codes into one string
 * separated by Entity.PKS.
 */
using Dorveren.MobileX.Common.Entities;
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Sync
{
    public class FilterKeysList
    {
        public FilterKeysList() {
            Keys = new List<FilterKey>();
        }

        /// <summary>
        /// The given list replaces the empty one made by the parameterless constructor.
        /// </summary>
        public FilterKeysList(string action, List<FilterKey> keys) : this()
        {
            Action = action;
            Keys = keys;
        }

        public string Action { get; set; }
        public List<FilterKey> Keys { get; set; }
        public SyncObject SyncObject { get; set; }

        /// <summary>
        /// Appends each KeyCode followed by the separator, then drops the final character. With
        /// codes "A" and "B" this gives "A", the separator, "B", and an empty list returns "".
        /// Trimming one character only removes the trailing separator if it is a single character.
        /// </summary>
        public string GetFilterKeyString()
        {
            string filterKeyString = "";
            foreach (var key in Keys)
            {
                filterKeyString += key.KeyCode + Entity.PKS.ToString();
            }
            if (filterKeyString.Length == 0)
            {
                return filterKeyString;
            }
            return filterKeyString.Substring(0, filterKeyString.Length - 1);
        }
    }

    public class FilterKey
    {

        public FilterKey(string keyCode)
        {
            KeyCode = keyCode;
        }

        public string KeyCode { get; set; }
    }
}
