namespace Dorveren.MobileX.Common
{
    public class OptionSetItem
    {
        /// <summary>
        /// Code value
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// The translated value
        /// </summary>
        public string ItemText { get; set; }
        /// <summary>
        /// Optinal additional item. Can be used e.g. for the TimeZoneInfo
        /// </summary>
        public object ItemObject { get; set; }

        public OptionSetItem()
        {
        }

        /// <summary>
        /// ItemObject stays null when this constructor is used.
        /// </summary>
        public OptionSetItem(string key, string itemText)
        {
            Key = key;
            ItemText = itemText;
        }

        public OptionSetItem(string key, string itemText, object itemObject)
        : this(key, itemText)
        {
            ItemObject = itemObject;
        }
    }
}
