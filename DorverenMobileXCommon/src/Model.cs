using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Subclasses need a public parameterless constructor to be created through New&lt;T&gt; or
    /// Get&lt;T&gt;.
    /// </summary>
    public abstract class Model : NotificationClass, IPropertyBagContainer, INotifyValidationErrorInfo, INotifyDataErrorInfo
    {
        #region members

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Holds every property value together with EntityState and MetaData. It is protected, so a
        /// subclass could replace it, which is why IsDirty and Property check it for null.
        /// </summary>
        protected PropertyBag _propertyBag = new PropertyBag();

        /// <summary>
        /// Error lists are keyed by property name. Errors added or set without a name go under the
        /// empty key.
        /// </summary>
        private Dictionary<string, List<ErrorMessage>> _errorMessages = new Dictionary<string, List<ErrorMessage>>();

        #endregion

        #region construction/destruction

        protected Model()
        {
            // The bag is named after the runtime type, not after Model. For example, a subclass
            // Order gives a bag named "Order".
            _propertyBag.Name = GetType().Name;
        }

        public static T New<T>() where T : Model, new()
        {
            var model = new T();
            model.EntityState = EntityState.New;
            model.ClearErrors("");
            return model;
        }

        public static T New<T>(Action<T> initializeProperties) where T : Model, new()
        {
            var model = new T();
            // The callback runs before the state is assigned and the errors are cleared. Whatever
            // it sets or adds there, the model ends up New with no errors.
            initializeProperties(model);
            model.EntityState = EntityState.New;
            model.ClearErrors("");
            return model;
        }

        /// <summary>
        /// Filling runs first, then the state becomes Read, so the copied values do not leave the
        /// model marked New.
        /// </summary>
        public static T Get<T>(IPropertyBagContainer propertyBagContainer) where T : Model, new()
        {
            var model = new T();
            model.Fill(propertyBagContainer);
            model.EntityState = EntityState.Read;
            model.ClearErrors("");
            return model;
        }

        #endregion

        #region properties

        /// <summary>
        /// These three are read from CommonAppCore on every access. XmlIgnore keeps them out of XML
        /// serialization.
        /// </summary>
        [XmlIgnore]
        public IDataConnection DataConnection => CommonAppCore.DataConnection;

        [XmlIgnore]
        public LabelDictionary Labels => CommonAppCore.LabelDictionary;

        [XmlIgnore]
        public MessageDictionary Messages => CommonAppCore.MessageDictionary;

        #endregion

        #region methods

        /// <summary>
        /// The Fill variants differ only in the CloneAction they pass. What each action copies is
        /// decided inside PropertyBag.Fill.
        /// </summary>
        public void Fill(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.Fill(propertyBagContainer, CloneAction.Regular);
        }

        public void FillWithDirtyInfo(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.Fill(propertyBagContainer, CloneAction.RegularWithDirtyInfo);
        }

        public void FillLogicalKeyValues(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.Fill(propertyBagContainer, CloneAction.OnlyLogicalKeyValues);
        }

        public void FillWithOriginalValues(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.Fill(propertyBagContainer, CloneAction.UseOriginalValues);
        }


        public void FillNullified(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.Fill(propertyBagContainer, CloneAction.RegularNullified);
        }

        public void FillOnlyDirty(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.Fill(propertyBagContainer, CloneAction.OnlyDirty);
        }


        /// <summary>
        /// Update goes through PropertyBag.Update rather than Fill. UpdateOnlyDirty reuses the
        /// OnlyDirty action that FillOnlyDirty also passes.
        /// </summary>
        public void Update(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.Update(propertyBagContainer, CloneAction.Update);
        }

        public void UpdateOnlyDirty(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.Update(propertyBagContainer, CloneAction.OnlyDirty);
        }

        public void AddRange(IPropertyBagContainer propertyBagContainer)
        {
            _propertyBag.AddRange(propertyBagContainer);
        }

        public void AddLogicKeys(params string[] logicalKeys)
        {
            _propertyBag.AddLogicKeys(logicalKeys);
        }

        public void UpdateOriginalValues()
        {
            _propertyBag.Reset(ResetAction.ToOriginalValues);
        }

        public void Nullify()
        {
            _propertyBag.Nullify();
        }

        public XDocument Xml(XmlParseJobTemplate tableDefinition)
        {
            return _propertyBag.Xml(tableDefinition);
        }

        public XDocument DeleteXml(XmlParseJobTemplate tableDefinition)
        {
            return _propertyBag.DeleteXml(tableDefinition);
        }

        public XDocument DirtyXml(XmlParseJobTemplate tableDefinition)
        {
            return _propertyBag.DirtyXml(tableDefinition, false, false);
        }

        public XDocument DirtyXmlAddNode(XDocument xmlDocument, string insertIntoNode, XmlParseJobTemplate tableDefinition)
        {
            // The template's TableName is passed as a separate argument next to the template
            // itself.
            return _propertyBag.DirtyXmlAddNode(xmlDocument, insertIntoNode, tableDefinition.TableName, tableDefinition);
        }

        

        /// <summary>
        /// Returns false when the bag is null or has no entry for propertyName; otherwise it asks
        /// that property whether it is dirty.
        /// </summary>
        public bool IsDirty(string propertyName)
        {
            bool dirty = false;
            if (_propertyBag != null)
            {
                var property = _propertyBag[propertyName];
                if (property != null)
                {
                    dirty = property.IsDirty();
                }

            }
            return dirty;
        }

        public bool IsDirty()
        {
            bool dirty = false;
            if (_propertyBag != null)
            {
                dirty = _propertyBag.IsDirty();
            }
            return dirty;
        }

        /// <summary>
        /// Returns null when the bag is null, otherwise whatever the bag's indexer gives for the
        /// name.
        /// </summary>
        public Property Property(string propertyName)
        {
            Property prop = null;
            if (_propertyBag != null)
            {
                prop = _propertyBag[propertyName];
            }
            return prop;
        }

        /// <summary>
        /// Ignore keeps these members out of the SQLite table mapping, and XmlIgnore keeps them out
        /// of XML.
        /// </summary>
        [XmlIgnore, Ignore]
        public PropertyBag PropertyBag => _propertyBag;

        /// <summary>
        /// The state is stored in the bag, not in a field, so it travels with the bag.
        /// </summary>
        [XmlIgnore, Ignore]
        public EntityState EntityState
        {
            get => _propertyBag.PropertyBagState;
            set => _propertyBag.PropertyBagState = value;
        }

        [XmlIgnore, Ignore]
        public XmlParseJobTemplate MetaData
        {
            get => _propertyBag.MetaData;
            set => _propertyBag.MetaData = value;
        }


        /// <summary>
        /// CallerMemberName lets a property getter test whether its own name has been stored yet.
        /// </summary>
        protected bool HasValue([CallerMemberName] string name = "")
        {
            return _propertyBag.Contains(name);
        }

        protected T GetValue<T>([CallerMemberName] string name = "")
        {
            return _propertyBag.GetValue<T>(name);
        }

        protected T GetValue<T>(Expression<Func<T>> property)
        {
            return _propertyBag.GetValue<T>(GetPropertyName(property));
        }

        /// <summary>
        /// The value is stored and notified under name first, then PropertyChanged is raised for
        /// each derived name in the given order, with no value change for those names.
        /// </summary>
        protected void SetValue<T>(string name, T value, params string[] derivedFields)
        {
            StoreValue(name, value);
            foreach (var derivedFieldName in derivedFields)
            {
                RaisePropertyChanged(derivedFieldName);
            }
        }

        /// <summary>
        /// Stores the value under the calling property's name, or under name when given:
        /// SetValue(value) or SetValue(value, "Key"). The name is typed object only so that a call
        /// SetValue("Key", text) keeps binding to SetValue(string name, T value, ...) above: with a
        /// string name here, that call would bind to this overload and swap name and value. So a
        /// string value with an explicit name must be written name first.
        /// </summary>
        protected void SetValue<T>(T value, [CallerMemberName] object name = null)
        {
            StoreValue((string)name, value);
        }

        protected void SetValue<T>(Expression<Func<T>> property, T value)
        {
            StoreValue(GetPropertyName(property), value);
        }

        /// <summary>
        /// Like SetValue(value), but stores and notifies only when the value is not stored yet or
        /// differs from the stored one.
        /// </summary>
        protected void SetNewValue<T>(T value, [CallerMemberName] string name = "")
        {
            // Contains is tested first, so GetValue is only called for a name that is already
            // stored. Equality uses EqualityComparer<T>.Default.
            if (!_propertyBag.Contains(name) || !EqualityComparer<T>.Default.Equals(_propertyBag.GetValue<T>(name), value))
            {
                StoreValue(name, value);
            }
        }

        protected void SetNewValue<T>(T value, Expression<Func<T>> property)
        {
            SetNewValue(value, GetPropertyName(property));
        }

        /// <summary>
        /// All the simple setters come through here: store first, then notify, so handlers read the
        /// new value.
        /// </summary>
        private void StoreValue<T>(string name, T value)
        {
            _propertyBag.SetValue(name, value);
            RaisePropertyChanged(name);
        }

        /// <summary>
        /// The name of the property the expression reads, e.g. () => LocalChangeTime gives
        /// "LocalChangeTime".
        /// </summary>
        protected string GetPropertyName<T>(Expression<Func<T>> property)
        {
            // The cast throws InvalidCastException when the lambda body is not a plain member
            // access, such as () => a + b.
            return ((MemberExpression)property.Body).Member.Name;
        }




        /// <summary>
        /// Stores when value is null or not Equals to the stored value, so assigning null always
        /// stores and notifies. After storing, the new child's RefreshCallBack is set, so the
        /// child's own property changes are passed to refreshCallBack.
        /// </summary>
        protected void SetValue<T>(string name, Action<string> refreshCallBack, T value) where T : NotificationClass
        {
            if (value == null || !value.Equals(_propertyBag.GetValue<T>(name)))
            {
                _propertyBag.SetValue<T>(name, value);
                RaisePropertyChanged(name);
                if (value != null)
                {
                    value.RefreshCallBack = refreshCallBack;
                }
            }
        }

        /// <summary>
        /// These XML-typed setters only store into the bag. Unlike SetValue&lt;T&gt;, they raise no
        /// PropertyChanged.
        /// </summary>
        protected void SetValue<T, XmlObject>(string name, T value)
        {
            _propertyBag.SetValue<T, XmlObject>(name, value);
        }

        /// <summary>
        /// SetValue&lt;T, XmlObject&gt;(value) under the calling property's name; name is typed object
        /// for the reason given at SetValue&lt;T&gt;(T value, object name).
        /// </summary>
        protected void SetValue<T, XmlObject>(T value, [CallerMemberName] object name = null)
        {
            _propertyBag.SetValue<T, XmlObject>((string)name, value);
        }

        protected void SetValue<T, XmlObject, XmlParent>(string name, T value)
        {
            _propertyBag.SetValue<T, XmlObject, XmlParent>(name, value);
        }

        protected void SetValue<T, XmlObject, XmlParent>(T value, [CallerMemberName] object name = null)
        {
            _propertyBag.SetValue<T, XmlObject, XmlParent>((string)name, value);
        }


        protected DateTime? GetDisplayDateTime(string name)
        {
            return _propertyBag.GetDisplayDateTime(name);
        }

        protected string GetDisplayDateTime(string name, DateTimeUtils.DateTimeFormat dateFormat)
        {
            return _propertyBag.GetDisplayDateTime(name, dateFormat);
        }
        
        /// <summary>
        /// Stores through the bag's UTC handling, then notifies. GetDisplayDateTime reads the value
        /// back through the bag.
        /// </summary>
        protected void SetUtcDateTime(string name, DateTime? value)
        {
            _propertyBag.SetUtcDateTime(name, value);
            RaisePropertyChanged(name);
        }

        protected TEnum GetEnum<TEnum>([CallerMemberName] string name = "") where TEnum : struct, IComparable, IFormattable
        {
            // Enums are stored as strings, not numbers. The string is parsed by Utils.ParseLnEnum,
            // with default(TEnum) passed as its second argument.
            var value = _propertyBag.GetValue<string>(name);
            return Utils.ParseLnEnum(value, default(TEnum));
        }

        protected void SetEnum<TEnum>(string name, TEnum value, bool toLower = false) where TEnum : struct, IComparable, IFormattable
        {
            // The string from Utils.EnumToLnString is what GetEnum later parses back.
            var valueString = Utils.EnumToLnString(value);
            _propertyBag.SetValue(name, valueString);
            RaisePropertyChanged(name);
        }

        /// <summary>
        /// SetEnum under the calling property's name.
        /// </summary>
        protected void SetEnum<TEnum>(TEnum value, [CallerMemberName] string name = "") where TEnum : struct, IComparable, IFormattable
        {
            // The explicit false binds this call to the bool overload above rather than to the
            // params string[] overload below.
            SetEnum(name, value, false);
        }

        /// <summary>
        /// Same storage as the other SetEnum overloads, then one PropertyChanged for each derived
        /// name after the enum's own name.
        /// </summary>
        protected void SetEnum<TEnum>(string name, TEnum value, params string[] derivedFields) where TEnum : struct, IComparable, IFormattable
        {
            var valueString = Utils.EnumToLnString(value);
            _propertyBag.SetValue<string>(name, valueString);
            RaisePropertyChanged(name);
            foreach (var derivedFieldName in derivedFields)
            {
                RaisePropertyChanged(derivedFieldName);
            }
        }

        #endregion

        #region refactored stuff
      
        #region making readable line codes
        public static string ComposeEntityReadableIdentifierLine(string entityName, string readableIdentifier)
        {
            // The label text for entityName takes the code slot, and readableIdentifier takes the
            // description slot.
            return ComposeReadableIdentifier(entityName, CommonAppCore.LabelDictionary[entityName].LabelText, readableIdentifier, ReadableIdentifierType.CodeAndDescription, ": ");
        }

        public static string ComposeReadableIdentifier(string entityType, string code, string description, ReadableIdentifierType layout = ReadableIdentifierType.Undefined, string customIdentifierSeparator = null)
        {
            return ReadableIndentifierComposer.Compose(entityType, code, description);
        }

        public static string ComposeReadableIdentifier(string entityType, string code1, string code2AlwaysDisplay, string description, ReadableIdentifierType layout = ReadableIdentifierType.Undefined, string customIdentifierSeparator = null)
        {
            // The composer's resolved ReadableIdentifierType picks the layout. In every other
            // layout both codes are joined with a space into one code. For
            // DescriptionDefaultToCode, code1 is composed with the description and code2 is
            // appended after it. Trim removes the edge spaces left when a code is empty.
            var composer = new ReadableIndentifierComposer(entityType, layout);
            if (composer.ReadableIdentifierType != ReadableIdentifierType.DescriptionDefaultToCode)
            {
                return ComposeReadableIdentifier(entityType, $"{code1} {code2AlwaysDisplay}", description, customIdentifierSeparator: customIdentifierSeparator).Trim();
            }
            return (ComposeReadableIdentifier(entityType, code1, description, layout, customIdentifierSeparator) + " " + code2AlwaysDisplay).Trim();
        }

        /// <summary>
        /// Each item is followed by '-' and the last dash is cut off. A null item adds only its
        /// dash. For example, (12, null, "A") builds "12--A-" and returns "12--A".
        /// </summary>
        public static string ComposeIdentifierCode(params object[] codeParams)
        {
            var result = new StringBuilder();
            foreach (var codeParam in codeParams)
            {
                result.Append((codeParam?.ToString()) + "-");
            }

            result.Length--;
            return result.ToString();
        }


        /// <summary>
        /// A null item becomes empty. TrimEnd removes every trailing slash, not just one. ("A",
        /// null, "B") gives "A//B", and ("A", null) gives "A".
        /// </summary>
        public static string ComposeIdentifierDescription(params object[] descriptionParams)
        {
            var result = new StringBuilder();
            foreach (var descriptionParam in descriptionParams)
            {
                result.Append((descriptionParam?.ToString() ?? "") + "/");
            }

            return result.ToString().TrimEnd('/');
        }
        /// <summary>
        /// A line number counts as locally created when it is at or above
        /// CommonAppCore.LOCAL_KEY_OFFSET.
        /// </summary>
        public static bool IsLocallyCreated(int significantLineNumber)
        {
            return significantLineNumber >= CommonAppCore.LOCAL_KEY_OFFSET;
        }
        #endregion


        #endregion

        #region 'error' stuff -  messing around with error messages


        /// <summary>
        /// The setter replaces the dictionary without raising ErrorsChanged. SetErrors does the
        /// same swap and also notifies.
        /// </summary>
        [XmlIgnore, Ignore]
        public Dictionary<string, List<ErrorMessage>> ErrorMessages
        {
            get => _errorMessages;
            set => _errorMessages = value;
        }

        /// <summary>
        /// Returns the stored list itself, or null (not an empty sequence) when the name has no
        /// key. The empty key holds errors added without a name.
        /// </summary>
        public virtual IEnumerable GetErrors([CallerMemberName] string propertyName = "")
        {
            IEnumerable errors = null;
            if (_errorMessages.ContainsKey(propertyName))
            {
                errors = _errorMessages[propertyName];
            }
            return errors;
        }

        /// <summary>
        /// Counts only properties whose error list is not empty, so a key emptied by
        /// ClearErrors(name) does not count.
        /// </summary>
        [XmlIgnore]
        public bool HasErrors => _errorMessages.Values.Any(list => list != null && list.Count > 0);

        /// <summary>
        /// Keeps the existing list instance, emptied and refilled, so the property ends with
        /// exactly this one message.
        /// </summary>
        public void SetError(ErrorMessage errorMessage, string propertyName = "")
        {
            if (_errorMessages.ContainsKey(propertyName))
            {
                _errorMessages[propertyName].Clear();
                _errorMessages[propertyName].Add(errorMessage);
            }
            else
            {
                _errorMessages.Add(propertyName, new List<ErrorMessage> { errorMessage });
            }
            RaiseErrorsChanged(propertyName);
        }

        /// <summary>
        /// These overloads look up the message text in CommonAppCore.MessageDictionary by name,
        /// filling in the replacements. Note that propertyName comes first here but last in
        /// AddError(ErrorMessage, string).
        /// </summary>
        public void AddError(string propertyName, string errorMessageName)
        {
            AddError(new ErrorMessage(CommonAppCore.MessageDictionary[errorMessageName]), propertyName);
        }

        public void AddError(string propertyName, string errorMessageName, object replacement1)
        {
            AddError(new ErrorMessage(CommonAppCore.MessageDictionary[errorMessageName, replacement1]), propertyName);
        }

        public void AddError(string propertyName, string errorMessageName, object replacement1, object replacement2)
        {
            AddError(new ErrorMessage(CommonAppCore.MessageDictionary[errorMessageName, replacement1, replacement2]), propertyName);
        }

        public void AddError(string propertyName, string errorMessageName, object replacement1, object replacement2, object replacement3)
        {
            AddError(new ErrorMessage(CommonAppCore.MessageDictionary[errorMessageName, replacement1, replacement2, replacement3]), propertyName);
        }


        /// <summary>
        /// Appends to any messages already stored for the name, unlike SetError, which replaces
        /// them.
        /// </summary>
        public void AddError(ErrorMessage errorMessage, string propertyName = "")
        {
            if (_errorMessages.ContainsKey(propertyName))
            {
                _errorMessages[propertyName].Add(errorMessage);
            }
            else
            {
                _errorMessages.Add(propertyName, new List<ErrorMessage> { errorMessage });
            }
            RaiseErrorsChanged(propertyName);
        }

        /// <summary>
        /// The caller's dictionary is adopted by reference. ErrorsChanged is raised only for keys
        /// in the new dictionary; names that had errors only in the old one get no event.
        /// </summary>
        public void SetErrors(Dictionary<string, List<ErrorMessage>> errorMessages)
        {
            _errorMessages = errorMessages;
            foreach (var error in errorMessages)
            {
                RaiseErrorsChanged(error.Key);
            }
        }

        public void ClearErrors(string propertyName = "")
        {
            // Keys are copied before clearing, so every property that had an entry still gets
            // ErrorsChanged after Clear removes it. Note that clearing one name also raises the
            // event for all other keys.
            var errorProperties = _errorMessages.Keys.ToList();
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                // An empty or whitespace name clears every entry. A specific name only empties its
                // list and keeps the key, which HasErrors ignores.
                _errorMessages.Clear();
            }
            else
            {
                if (_errorMessages.ContainsKey(propertyName))
                {
                    _errorMessages[propertyName].Clear();
                }
            }
            foreach (string errorProperty in errorProperties)
            {
                RaiseErrorsChanged(errorProperty);
            }
        }

        #endregion

        #region notifychanges
        public void RaiseErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uses each bag key as the property name. With onlyDirty false, every stored property is
        /// announced.
        /// </summary>
        public virtual void RaisePropertyChanged(bool onlyDirty)
        {
            foreach (var property in _propertyBag.Properties)
            {
                if (!onlyDirty || property.Value.IsDirty())
                {
                    RaisePropertyChanged(property.Key);
                }
            }
        }

        /// <summary>
        /// Raises the same event, with the same arguments, as RaiseErrorsChanged.
        /// </summary>
        public void NotifyErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
        #endregion
    }
}
