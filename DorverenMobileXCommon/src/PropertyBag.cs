/*
 * Holds an entity's named, typed values as Property objects in a dictionary; each Property carries
 * a current value, an original value and dirty and logical-key flags. Values are set through
 * SetValue and its generic variants, copied between bags with Fill, Update and AddRange, and
 * inspected with IsDirty and DirtyProperties. The DirtyXml overloads and DirtyXmlAddNode turn the
 * bag into sync XML driven by an XmlParseJobTemplate: keys come first, then fields chosen by
 * dirtiness and each field's sync action. DirtyXml also wraps the element in its parent templates'
 * elements. PropertyBagState decides whether a set value also becomes the original, and whether
 * the XML says create or change.
 */
using Dorveren.MobileX.Common.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// PropertyBag
    /// </summary>
    public class PropertyBag
    {
        /// <summary>
        /// XML_TEMPLATE_NODE_NEW
        /// </summary>
        private const string XML_TEMPLATE_NODE_NEW = "create";

        /// <summary>
        /// XML_TEMPLATE_NODE_CHANGED
        /// </summary>
        private const string XML_TEMPLATE_NODE_CHANGED = "change";

        /// <summary>
        /// XML_TEMPLATE_NODE_DELETE
        /// </summary>
        private const string XML_TEMPLATE_NODE_DELETE = "delete";

        /// <summary>
        /// XML_TEMPLATE_NODE_UNCHANGED
        /// </summary>
        private const string XML_TEMPLATE_NODE_UNCHANGED = "unchanged";

        /// <summary>
        /// _propertyBag
        /// </summary>
        private readonly Dictionary<string, Property> _propertyBag = new Dictionary<string, Property>();

        /// <summary>
        /// SetValue is the only member that takes this lock.
        /// </summary>
        private readonly object _propertyBagLock = new object();

        /// <summary>
        /// PropertyBag
        /// </summary>
        public PropertyBag()
        {
            // A new bag starts as Undetermined, so SetValue does not copy set values into the
            // originals until the state is set to New.
            PropertyBagState = EntityState.Undetermined;
        }

        /// <summary>
        /// PropertyBag
        /// </summary>
        public PropertyBag(string name)
            : this()
        {
            Name = name;
        }

        /// <summary>
        /// The dictionary reference is taken over, not copied, so both bags share the same Property
        /// objects. Any add, remove or set in one bag shows in the other. Name and MetaData are not
        /// carried over.
        /// </summary>
        public PropertyBag(PropertyBag propertyBag)
            : this()
        {
            this._propertyBag = propertyBag.Properties;
        }

        /// <summary>
        /// Properties
        /// </summary>
        public Dictionary<string, Property> Properties
        {
            get { return _propertyBag; }
        }

        /// <summary>
        /// PropertyBagState
        /// </summary>
        public EntityState PropertyBagState { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// MetaData
        /// </summary>
        public XmlParseJobTemplate MetaData { get; set; }

        /// <summary>
        /// Builds a new dictionary on each read, holding only properties whose IsDirty() is true.
        /// Forced-dirty flags are not consulted here, unlike in IsDirty and the XML methods.
        /// </summary>
        public Dictionary<string, Property> DirtyProperties
        {
            get
            {
                return _propertyBag.Where(x => x.Value.IsDirty()).ToDictionary(x => x.Key, x => x.Value);
            }
        }

        /// <summary>
        /// Add
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void Add<T>(string key, T value)
        {
            // Dictionary.Add throws when the name is already present. The entry is stored under
            // the Property's Name.
            var p = new Property<T>(key, value);

            _propertyBag.Add(p.Name, p);
        }

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="key"></param>
        public void Delete(string key)
        {
            // A missing key is ignored.
            if (_propertyBag.Keys.Contains(key))
            {
                _propertyBag.Remove(key);
            }
        }

        /// <summary>
        /// Contains
        /// </summary>
        /// <param name="key"></param>
        public bool Contains(string key)
        {
            return _propertyBag.Keys.Contains(key);
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="key"></param>
        public T GetValue<T>(string key)
        {
            // A missing key gives default(T), for example null for DateTime?. If the stored
            // property was created with a different type argument, the cast throws
            // InvalidCastException.
            var val = default(T);

            if (_propertyBag.ContainsKey(key))
            {
                var p = (Property<T>)_propertyBag[key];

                val = p.PropertyValue;
            }

            return val;
        }

        /// <summary>
        /// Set
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetValue<T, XmlObject>(string key, T value)
        {
            // The name of the type argument XmlObject, not a value, is passed on as the XML object
            // name.
            SetValue(key, value, typeof(XmlObject).Name);
        }

        /// <summary>
        /// Set
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetValue<T, XmlObject, XmlParent>(string key, T value)
        {
            SetValue(key, value, typeof(XmlObject).Name, typeof(XmlParent).Name);
        }

        /// <summary>
        /// Set
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetValue<T>(string key, T value, string xmlObjectName = null, string xmlParentName = null)
        {
            lock (_propertyBagLock)
            {
                if (_propertyBag.ContainsKey(key))
                {
                    // An existing property keeps its original XML names and changes only its
                    // value. The cast requires the same T the property was created with.
                    var p = (Property<T>)_propertyBag[key];
                    p.PropertyValue = value;

                    // While the bag is New, the original follows every set, so a new record's
                    // values count as its starting values.
                    if (this.PropertyBagState == EntityState.New)
                    {
                        p.OriginalValue = value;
                    }
                }
                else
                {
                    // A key seen for the first time gets the value as its original when the bag is
                    // New, and default(T) otherwise (for example 0 for int). So in other states
                    // the original differs from the value unless the value is itself default(T).
                    _propertyBag.Add(key, new Property<T>(key, value, PropertyBagState == EntityState.New ? value : default(T), xmlObjectName, xmlParentName));
                }
            }
        }

        /// <summary>
        /// Names that are not in the bag are ignored. IsForcedDirty makes IsDirty, Fill and Update
        /// with OnlyDirty, and the XML methods treat the property as changed, whatever its own
        /// IsDirty() reports.
        /// </summary>
        public void SetDirty(List<string> propertyNames)
        {
            foreach (var pn in propertyNames)
            {
                if (_propertyBag.ContainsKey(pn))
                {
                    _propertyBag[pn].IsForcedDirty = true;
                }
            }
        }

        /// <summary>
        /// Loads DateTime value date and time value in format that user is expecting.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public DateTime? GetDisplayDateTime(string key)
        {
            // A missing key or a null value is returned as null without conversion.
            var value = GetValue<DateTime?>(key);

            if (value != null)
            {
                value = DateTimeUtils.GetDisplayDateTime((DateTime)value);
            }

            return value;
        }

        public string GetDisplayDateTime(string key, DateTimeUtils.DateTimeFormat dateFormat)
        {
            // Returns an empty string rather than null when there is no value.
            var returnValue = "";
            var value = GetValue<DateTime?>(key);

            if (value != null)
            {
                returnValue = DateTimeUtils.GetDisplayDateTime((DateTime)value, dateFormat);
            }

            return returnValue;
        }

        /// <summary>
        /// Take DateTime from user control and make it UTC.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetUtcDateTime(string key, DateTime? value)
        {
            // A null input is stored as null, so a cleared date stays empty.
            DateTime? dateTimeValue = null;

            if (value != null)
            {
                dateTimeValue = DateTimeUtils.GetUtcDateTime((DateTime)value);
            }

            SetValue(key, dateTimeValue);
        }

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            _propertyBag.Clear();
        }

        /// <summary>
        /// Fill
        /// </summary>
        /// <param name="propertyBagContainer"></param>
        /// <param name="cloneAction"></param>
        public void Fill(IPropertyBagContainer propertyBagContainer, CloneAction cloneAction = CloneAction.Regular)
        {
            // Fill replaces the whole content, so anything not copied below is gone afterward.
            Clear();

            // With metadata, OnlyLogicalKeyValues picks properties by the template's primary-key
            // SQL names. Without metadata it falls through to the loop below and picks by each
            // property's IsLogicalKey flag instead.
            if (cloneAction == CloneAction.OnlyLogicalKeyValues && MetaData != null)
            {
                foreach (var prop in propertyBagContainer.PropertyBag.Properties)
                {
                    if (MetaData.AllPrimaryKeys.List.Exists(x => x.SqlName == prop.Key))
                    {
                        // Entries are stored under the Property's Name, not under the source
                        // dictionary key.
                        _propertyBag[prop.Value.Name] = prop.Value.Clone(cloneAction);
                    }
                }
            }
            else
            {
                foreach (var prop in propertyBagContainer.PropertyBag.Properties)
                {
                    // OnlyDirty keeps only properties that are dirty or forced dirty.
                    if (cloneAction == CloneAction.OnlyDirty && (!prop.Value.IsDirty() && !prop.Value.IsForcedDirty))
                    {
                        continue;
                    }

                    if (cloneAction != CloneAction.OnlyLogicalKeyValues || prop.Value.IsLogicalKey)
                    {
                        _propertyBag[prop.Value.Name] = prop.Value.Clone(cloneAction);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Fill, this does not clear first, so properties the source does not name stay as
        /// they are.
        /// </summary>
        public void Update(IPropertyBagContainer propertyBagContainer, CloneAction cloneAction = CloneAction.Regular)
        {
            foreach (var prop in propertyBagContainer.PropertyBag.Properties)
            {
                if (cloneAction == CloneAction.Update && _propertyBag.ContainsKey(prop.Value.Name))
                {
                    // With CloneAction.Update, an existing entry is replaced by the result of the
                    // source property's Update given this bag's original value. A name that is new
                    // to this bag is cloned as in Fill.
                    _propertyBag[prop.Value.Name] = prop.Value.Update(_propertyBag[prop.Value.Name].GetOriginalValue());
                }
                else
                {
                    if (cloneAction == CloneAction.OnlyDirty && (!prop.Value.IsDirty() && !prop.Value.IsForcedDirty))
                    {
                        continue;
                    }

                    if (cloneAction != CloneAction.OnlyLogicalKeyValues || prop.Value.IsLogicalKey)
                    {
                        _propertyBag[prop.Value.Name] = prop.Value.Clone(cloneAction);
                    }
                }
            }
        }

        public void AddRange(IPropertyBagContainer propertyBagContainer)
        {
            foreach (var prop in propertyBagContainer.PropertyBag.Properties)
            {
                // Every source property is cloned regularly, overwriting entries of the same name
                // and keeping all others.
                _propertyBag[prop.Value.Name] = prop.Value.Clone(CloneAction.Regular);
            }
        }

        public void AddLogicKeys(params string[] logicalKeys)
        {
            foreach (var lk in logicalKeys)
            {
                if (!_propertyBag.ContainsKey(lk))
                {
                    // A key that is not in the bag has no property to mark, so it is skipped.
                    continue;
                }

                // Fill and Update read this flag when called with OnlyLogicalKeyValues.
                _propertyBag[lk].IsLogicalKey = true;
            }
        }

        /// <summary>
        /// Reset
        /// </summary>
        public void Reset(ResetAction resetAction = ResetAction.ToPropertyValues)
        {
            // Each property resets itself; the bag's state and its set of keys do not change.
            foreach (var prop in _propertyBag)
            {
                prop.Value.Reset(resetAction);
            }
        }

        /// <summary>
        /// Nullify
        /// </summary>
        public void Nullify()
        {
            foreach (var prop in _propertyBag)
            {
                // Each property nulls itself, and its key stays in the bag.
                prop.Value.Nullify();
            }
        }

        /// <summary>
        /// Stops at the first dirty or forced-dirty property. An empty bag is never dirty.
        /// </summary>
        public bool IsDirty()
        {
            var returnValue = false;

            foreach (var prop in _propertyBag)
            {
                if (prop.Value.IsDirty() || prop.Value.IsForcedDirty)
                {
                    returnValue = true;
                    break;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Xml
        /// </summary>
        /// <returns></returns>
        public XDocument Xml(XmlParseJobTemplate tableDefintion)
        {
            // Passing processAllFilledProperties as true sends every property its sync action
            // allows, dirty or not.
            return this.DirtyXml(tableDefintion, true);
        }

        public XDocument DeleteXml(XmlParseJobTemplate tableDefintion)
        {
            // The delete flag keeps the result even when no non-key field is written, and gives
            // the entity's element the delete action.
            return this.DirtyXml(tableDefintion, false, true);
        }

        /// <summary>
        /// Returns null when the level-1 element is dropped for having no changed field, for
        /// example an unchanged record that is neither New nor deleted.
        /// </summary>
        public XDocument DirtyXml(XmlParseJobTemplate tableDefintion, bool processAllFilledProperties = false, bool isDelete = false)
        {
            var returnDocument = new XDocument();

            var logicalKeys = new Dictionary<string, Sync.Field>();

            // Starts the recursion at level 1, with this table as both the entity and the table
            // being processed, and a fresh dictionary that collects the primary keys of every
            // level.
            var insert = DirtyXml(returnDocument, null, tableDefintion.TableName, tableDefintion, logicalKeys, null, processAllFilledProperties, 1, isDelete, null, tableDefintion);

            if (insert == null)
            {
                return null;
            }
            // The element is added only after the null check, so a dropped element yields null
            // rather than an empty document.
            returnDocument.Add(insert);

            return returnDocument;
        }

        /// <summary>
        /// DirtyXml
        /// </summary>
        /// <param name="insertIntoNode"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        public XElement DirtyXml(XDocument xmlDocument, XNode innerNode, string entity, XmlParseJobTemplate tableDefintion,
            Dictionary<string, Sync.Field> logicalKeys, string insertIntoNode = null, bool processAllFilledProperties = false,
            int recursiveLevel = 1, bool isDelete = false, string alternativePrimaryKeyName = null, XmlParseJobTemplate processingTableDefintion = null)
        {
            // Builds the element for tableDefintion. When the table has a parent template, the
            // method calls itself for that parent with this element as innerNode, so the result is
            // the outermost ancestor element with this table's element nested inside it. Non-key
            // fields are written only at level 1, where innerNode is null.
            XElement element = null;

            try
            {
                var root = new XElement(tableDefintion.XmlElementName);

                // Only the entity's own table gets create, change or delete; ancestor tables are
                // marked unchanged. A delete on a root table gets an empty action, so no attribute
                // is added. Example: a New child under a parent template gives the child
                // actionType="create" and the parent actionType="unchanged".
                var action = tableDefintion.TableName.Equals(entity) ? (isDelete ? (tableDefintion.IsRootTable ? "" : XML_TEMPLATE_NODE_DELETE) :
                    (this.PropertyBagState == EntityState.New ? XML_TEMPLATE_NODE_NEW : XML_TEMPLATE_NODE_CHANGED)) : XML_TEMPLATE_NODE_UNCHANGED;

                if (!string.IsNullOrEmpty(action))
                {
                    var jobAttribute = new XAttribute("actionType", action);

                    root.Add(jobAttribute);
                }

                foreach (var primaryKey in tableDefintion.PrimaryKeys.List)
                {
                    // Dictionary.Add throws if two levels use the same primary-key SQL name. The
                    // collected names are used later to skip key columns in the field loop.
                    logicalKeys.Add(primaryKey.SqlName, primaryKey);

                    // A key is left out only for a New bag at level 1 when it is an AutoLogicalKey
                    // not marked WriteAlways. To be written, it must also have a sync action below
                    // ReadOnly.
                    if (PropertyBagState != EntityState.New || primaryKey.SyncAction == Sync.Field.SyncType.WriteAlways || primaryKey.KeyFieldType != Sync.Field.KeyType.AutoLogicalKey ||
                        recursiveLevel > 1)
                    {
                        if (primaryKey.SyncAction < Sync.Field.SyncType.ReadOnly)
                        {
                            // On parent levels the value comes from the child's parent-key column,
                            // because the bag holds the child's fields and not the parent's. A key
                            // the bag has no property for (a null column read from the database)
                            // is left out like a null value.
                            this._propertyBag.TryGetValue(alternativePrimaryKeyName ?? primaryKey.SqlName, out var keyProperty);
                            // The key is written under its XML name. The last argument tells ToXml
                            // whether the key is an AutoLogicalKey.
                            var keyElement = keyProperty?.ToXml(xmlDocument, primaryKey.XmlName, false,
                                    Sync.Field.SpecialValueType.None, false, primaryKey.KeyFieldType == Sync.Field.KeyType.AutoLogicalKey);

                            if (keyElement != null)
                            {
                                root.Add(keyElement);
                            }
                        }
                    }
                }

                if (innerNode != null)
                {
                    // Because innerNode has no parent yet, LINQ to XML attaches the element itself
                    // rather than a copy. Fields added to the level-1 element later therefore
                    // still appear in the returned tree.
                    root.Add(innerNode);
                }

                if (tableDefintion.ParentTemplate != null)
                {
                    string parentFieldName = null;

                    // The parent's key values are read from the processing table's ParentKey field
                    // that refers to this parent template. When no such field exists,
                    // parentFieldName stays null and the parent's own key names are looked up in
                    // the bag.
                    var parentKeyField = processingTableDefintion.TableFields.List.FirstOrDefault(
                        x => x.KeyFieldType == Field.KeyType.ParentKey && x.KeyFieldTypeReference == tableDefintion.ParentTemplate.TableName);

                    if (parentKeyField != null)
                    {
                        parentFieldName = parentKeyField.SqlName;
                    }

                    // isDelete is not passed upward, so ancestor elements never get the delete
                    // action.
                    element = DirtyXml(xmlDocument, root, entity, tableDefintion.ParentTemplate, logicalKeys, null, processAllFilledProperties, recursiveLevel + 1,
                        false, parentFieldName, processingTableDefintion);
                }
                else
                {
                    element = root;
                }

                var atLeastOneNonKeyFieldChanged = false;

                //for this logic, we are not going to check if the current property is dirty, but rather go through all the fields on the parent level 1 object and then construct the node.
                if (innerNode == null)
                {
                    foreach (var prop in _propertyBag.Select(x => x))
                    {
                        // processProperty is the dirty test. WriteAlways fields are written even
                        // when it is false.
                        bool processProperty = processAllFilledProperties || prop.Value.IsDirty() || prop.Value.IsForcedDirty;

                        var tableField = tableDefintion.TableFields.List.FirstOrDefault(x => x.SqlName == prop.Value.Name);

                        // Skips key columns of every level, including the parent keys collected
                        // above.
                        if (logicalKeys.ContainsKey(prop.Value.Name))
                        {
                            continue; //logic keys were already added now move onto the nonkeys.
                        }

                        if (tableField == null)
                        {
                            //special logic in the case of a complex value;
                            var tableType = prop.Value.GetType();

                            // A property with no column of that SQL name is sent only when its
                            // runtime type name contains ComplexTypes and a field matches it by
                            // XML name.
                            if (tableType.FullName.Contains("ComplexTypes"))
                            {
                                var complexField = tableDefintion.TableFields.List.FirstOrDefault(x => x.XmlName == prop.Value.Name);

                                if (complexField != null)
                                {
                                    //check if the field is dirty or forced as well as check to see if it is a valid sync field for sending.
                                    if ((processProperty && complexField.SyncAction < Sync.Field.SyncType.ReadOnly) ||
                                        complexField.SyncAction == Field.SyncType.WriteAlways)
                                    {
                                        // The property's dictionary key serves as the element name
                                        // here.
                                        root.Add(prop.Value.ToXml(xmlDocument, prop.Key, true, Field.SpecialValueType.None,
                                            prop.Value.IsDirty() || prop.Value.IsForcedDirty, false));
                                        atLeastOneNonKeyFieldChanged = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (tableField.KeyFieldType == Field.KeyType.PrimaryKey)
                            {
                                //don't redo the primary keys.

                                continue;
                            }
                            else
                            {
                                if ((processProperty && tableField.SyncAction < Field.SyncType.ReadOnly) ||
                                    tableField.SyncAction == Field.SyncType.WriteAlways)
                                {
                                    // ToXml may return null; then the field is neither added nor
                                    // counted as a change.
                                    var fieldElement = prop.Value.ToXml(xmlDocument, tableField.XmlName, false, tableField.SpecialFieldType,
                                        prop.Value.IsDirty() || prop.Value.IsForcedDirty,  tableField.KeyFieldType == Field.KeyType.AutoLogicalKey);

                                    if (fieldElement != null)
                                    {
                                        root.Add(fieldElement);

                                        atLeastOneNonKeyFieldChanged = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Drops the whole result when level 1 wrote no non-key field, unless this is a
                // delete or a create. Parent levels never drop their element.
                if (recursiveLevel == 1 && atLeastOneNonKeyFieldChanged == false && !isDelete && action != XML_TEMPLATE_NODE_NEW)
                {
                    element = null;
                }

                return element;
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown unchanged to the caller.
                Logger.Error(ex);

                throw;
            }
        }

        /// <summary>
        /// DirtyXml
        /// </summary>
        /// <param name="insertIntoNode"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        public XDocument DirtyXmlAddNode(XDocument xmlDocument, string insertIntoNode, string entity, XmlParseJobTemplate tableDefintion)
        {
            // Appends this bag's element under the first element named insertIntoNode and returns
            // the same document, or null when no such element exists. Unlike DirtyXml, it writes
            // no parent levels and no delete action, and it sends only dirty or forced-dirty
            // properties.
            var logicalKeys = new Dictionary<string, Sync.Field>();

            try
            {
                var nodes = xmlDocument.Descendants(insertIntoNode);

                if (nodes.Count() == 0)
                {
                    return null;
                }

                var element = nodes.First();

                var root = new XElement(tableDefintion.XmlElementName);

                var jobAttribute = new XAttribute("actionType", tableDefintion.TableName.Equals(entity) ? (this.PropertyBagState == EntityState.New ?
                    XML_TEMPLATE_NODE_NEW : XML_TEMPLATE_NODE_CHANGED) : XML_TEMPLATE_NODE_UNCHANGED);

                root.Add(jobAttribute);

                foreach (var primaryKey in tableDefintion.PrimaryKeys.List)
                {
                    logicalKeys.Add(primaryKey.SqlName, primaryKey);

                    // Auto logical keys of a New bag are left out. The dictionary indexer here
                    // throws KeyNotFoundException when a key column has no property, unlike the
                    // TryGetValue in DirtyXml.
                    if (PropertyBagState != EntityState.New || primaryKey.KeyFieldType != Sync.Field.KeyType.AutoLogicalKey)
                    {
                        if (primaryKey.SyncAction < Sync.Field.SyncType.ReadOnly)
                        {
                            root.Add(this._propertyBag[primaryKey.SqlName].ToXml(xmlDocument, primaryKey.XmlName, false, Field.SpecialValueType.None, false, false));
                        }
                    }
                }

                // Only dirty or forced-dirty properties are visited; WriteAlways is not considered
                // here.
                foreach (var prop in _propertyBag.Where(x => x.Value.IsDirty() || x.Value.IsForcedDirty))
                {
                    if (logicalKeys.ContainsKey(prop.Value.Name))
                    {
                        continue; //logic keys were already added now move onto the nonkeys.
                    }

                    var tableField = tableDefintion.TableFields.List.FirstOrDefault(x => x.SqlName == prop.Value.Name);

                    if (tableField == null)
                    {
                        //special logic in the case of a complex value;
                        var tableType = prop.Value.GetType();

                        if (tableType.FullName.Contains("ComplexTypes"))
                        {
                            // Complex values are added without checking any field's sync action.
                            root.Add(prop.Value.ToXml(xmlDocument, prop.Key, true, Field.SpecialValueType.None, false, false));
                        }
                    }
                    else
                    {
                        if (tableField.SpecialFieldType == Field.SpecialValueType.TimeSpan)
                        {
                            var timeSpanElement = new XElement(tableField.XmlName);
                            // TimeSpan fields are written as ISO period text. The cast requires
                            // the property to be a Property<TimeSpan?>.
                            timeSpanElement.SetValue(DateTimeUtils.StringFormatToIsoPeriod(((Property<TimeSpan?>)prop.Value).PropertyValue));

                            root.Add(timeSpanElement);
                        }
                        else
                        {
                            // Parent keys are skipped because the enclosing node already
                            // identifies the parent; the local primary key is never sent, as in
                            // DirtyXml.
                            if (tableField.KeyFieldType == Field.KeyType.ParentKey || tableField.KeyFieldType == Field.KeyType.PrimaryKey)
                            {
                                continue;
                            }
                            else
                            {
                                if (tableField.SyncAction < Field.SyncType.ReadOnly)
                                {
                                    root.Add(prop.Value.ToXml(xmlDocument, tableField.XmlName, false, Field.SpecialValueType.None, false, false));
                                }
                            }
                        }
                    }
                }

                // The found element already belongs to xmlDocument, so this changes the caller's
                // document in place.
                element.Add(root);

                return xmlDocument;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);

                throw;
            }
        }

        /// <summary>
        /// Indexer
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Property this[string key]
        {
            get
            {
                // Returns null for a missing key instead of throwing.
                Property returnValue = null;

                if (this._propertyBag.ContainsKey(key))
                {
                    returnValue = this._propertyBag[key];
                }

                return returnValue;
            }
        }
    }
}
