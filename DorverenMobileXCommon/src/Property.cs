/*
 * Holds one named value of an entity together with its original value, so that changes can be
 * detected, undone, accepted, cloned and written out as XML. Code that does not know the value
 * type works through the abstract base; the generic subclass stores the typed values. Dirtiness is
 * found by comparing the current value with the original. The other operations either rebuild a
 * property from these two values or overwrite one value with the other.
 */
using System;
using System.Xml.Linq;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using System.Diagnostics.CodeAnalysis;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Untyped view of a property, so that properties of different value types can be held and
    /// handled together. Each operation is implemented in Property&lt;T&gt;.
    /// </summary>
    [SuppressMessage("Sonar", "S1104: Fields should not have public accessibility.")]
    public abstract class Property
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string XmlObjectName { get; set; }

        public string XmlParentName { get; set; }

        public bool IsForcedDirty { get; set; }

        public bool IsLogicalKey { get; set; }

        public abstract bool IsDirty();

        public abstract Property Clone(CloneAction cloneAction);

        public abstract Property Update(object originalProperty);

        public abstract object GetPropertyValue();

        public abstract object GetOriginalValue();

        public abstract void Reset(ResetAction resetAction = ResetAction.ToPropertyValues);

        public abstract void Nullify();

        public abstract XElement ToXml(XDocument xmlDocument, string instanceName, bool isComplexType = false, Field.SpecialValueType specialFieldType = Field.SpecialValueType.None,
            bool mustIncludeNullValues = false, bool isAutoLogicalKey = false);
        
    }

    public class Property<T> : Property
    {
        /// <summary>
        /// Starts with the original equal to the value, so a new property is not dirty.
        /// </summary>
        public Property(string name, T value) : this(name, value, value)
        {
            
        }

        public Property(string name, T value, T originalValue) : this(name)
        {
            PropertyValue = value;
            OriginalValue = originalValue;
        }

        public Property(string name, T value, T originalValue, string xmlObjectName, string xmlParentName)
            : this(name, value, originalValue)
        {
            XmlObjectName = xmlObjectName;
            XmlParentName = xmlParentName;
        }

        public Property(string name)
        {
            Name = name;
        }

        public T PropertyValue { get; set; }

        public T OriginalValue { get; set; }

        public override object GetPropertyValue()
        {
            return PropertyValue;
        }

        public override object GetOriginalValue()
        {
            return OriginalValue;
        }

        public override string ToString()
        {
            return ToString(PropertyValue);
        }

        public string ToString(Field.SpecialValueType specialFieldType = Field.SpecialValueType.None,
            bool mustIncludeNullValues = false)
        {
            return ToString(PropertyValue, specialFieldType, mustIncludeNullValues);
        }


        /// <summary>
        /// Formats a value for sync output. Example: a double 3.5 becomes "3.5", and true with
        /// YesNo becomes "yes". The type checks for DateTime?, double and float are tested before
        /// specialFieldType, so those types ignore it. A null value, or a YesNo request on a
        /// non-bool, yields null by default, or "" when mustIncludeNullValues is set.
        /// </summary>
        public static string ToString<T0>(T0 propertyValue, Field.SpecialValueType specialFieldType = Field.SpecialValueType.None,
            bool mustIncludeNullValues = false)
        {
            string value = mustIncludeNullValues ? "" : null;

            if (propertyValue != null)
            {
                Type type = typeof(T0);

                // Fixes the decimal separator to "." so that numbers do not depend on the device
                // culture.
                var nfi = new System.Globalization.NumberFormatInfo();
                nfi.NumberDecimalSeparator = ".";

                if (type == typeof(DateTime?))
                {
                    value = (propertyValue as DateTime?).StringFormatToIsoUtc();
                }
                else if (type == typeof(Double) || type == typeof(Double?))
                {
                    if (propertyValue != null)
                    {
                        value = Convert.ToDouble(propertyValue.ToString()).ToString(nfi);
                    }
                }
                else if (type == typeof(Single) || type == typeof(Single?))
                {
                    if (propertyValue != null)
                    {
                        value = Convert.ToSingle(propertyValue.ToString()).ToString(nfi);
                    }
                }
                else if (specialFieldType == Field.SpecialValueType.TimeSpan)
                {
                    value = (propertyValue as TimeSpan?).StringFormatToIsoPeriod();
                }
                else if (specialFieldType == Field.SpecialValueType.YesNo)
                {
                    if ((type == typeof(bool) || type == typeof(bool?)) && propertyValue != null)
                    {
                        value = Convert.ToBoolean(propertyValue.ToString()) ? "yes" : "no";
                    }
                }
                else
                {
                    value = propertyValue.ToString();
                    if (value == null)
                        value = "";
                }
            }

            return value;
        }

        /// <summary>
        /// Returns null when the formatted value is null, so no element is written for it. Complex
        /// types are cast to LnComplexType and serialise themselves, which needs T to be that type.
        /// </summary>
        public override XElement ToXml(XDocument xmlDocument, string instanceName, bool isComplexType = false,
            Field.SpecialValueType specialFieldType = Field.SpecialValueType.None,
            bool mustIncludeNullValues = false, bool isAutoLogicalKey = false)
        {
            XElement element = null;

            if (isComplexType)
            {
                element = ((LnComplexType)(object)PropertyValue).ToXml(xmlDocument, instanceName);
            }
            else
            {
                var value = ToString(specialFieldType, mustIncludeNullValues);

                if (value != null)
                {
                    element = new XElement(instanceName);
                    bool done = false;

                    // When the value is a known auto logical key, it is wrapped in a child
                    // element. Example: instance "Code", value "A1" gives
                    // <Code><AutoLogicalKey>A1</AutoLogicalKey></Code>, and otherwise
                    // <Code>A1</Code>.
                    if (isAutoLogicalKey && AutoLogicalKeyTranslation.GetUsedKey(CommonAppCore.DataConnection, value) != null)
                    {
                        var keyElement = new XElement("AutoLogicalKey", value);
                        element.Add(keyElement);

                        done = true;
                    }

                    if (!done)
                    {
                        element.SetValue(value);
                    }
                }
            }

            return element;
        }

        /// <summary>
        /// The clone's dirtiness depends on the action. Regular and UseOriginalValues give a clean
        /// copy of one value. RegularNullified does the same, except that a clean source gives
        /// default(T). OnlyDirty keeps both values. RegularWithDirtyInfo sets the original to
        /// default(T), so any non-default value appears dirty.
        /// </summary>
        public override Property Clone(CloneAction cloneAction)
        {
            Property<T> property;

            switch (cloneAction)
            {
                case CloneAction.UseOriginalValues:
                    property = new Property<T>(Name, OriginalValue);
                    break;
                case CloneAction.RegularNullified:
                    property = new Property<T>(Name, !IsDirty() ? default(T) : PropertyValue);
                    break;
                case CloneAction.OnlyDirty:
                    property = new Property<T>(Name, PropertyValue, OriginalValue);
                    break;
                case CloneAction.RegularWithDirtyInfo:
                    property = new Property<T>(Name, PropertyValue, default(T));
                    break;
                case CloneAction.Regular:
                default:
                    property = new Property<T>(Name, PropertyValue);
                    break;
            }

            property.IsForcedDirty = IsForcedDirty;
            return property;
        }

        /// <summary>
        /// Only Name, the current value and the cast original are set on the new instance. The cast
        /// throws if originalValue is not a T.
        /// </summary>
        public override Property Update(object originalValue)
        {
            return new Property<T>(Name, PropertyValue, (T) originalValue);
        }

        /// <summary>
        /// A property is dirty when the value and the original differ under Equals, or when exactly
        /// one of them is null.
        /// </summary>
        public override bool IsDirty()
        {
            bool isDirty = false;

            if ((PropertyValue != null && !PropertyValue.Equals(OriginalValue)) || (PropertyValue == null && OriginalValue != null)
                                                                               || (PropertyValue != null && OriginalValue == null)
                                                                               || (PropertyValue == null && OriginalValue != null))
            {
                isDirty = true;
            }

            return isDirty;
        }

        /// <summary>
        /// ToOriginalValues accepts the current value as the new baseline. Any other action
        /// discards the change by restoring the original. Either way the property ends up clean.
        /// </summary>
        public override void Reset(ResetAction resetAction = ResetAction.ToPropertyValues)
        {
            if (resetAction == ResetAction.ToOriginalValues)
            {
                OriginalValue = PropertyValue;
            }
            else
            {
                PropertyValue = OriginalValue;
            }
        }

        /// <summary>
        /// Clears only clean properties, so pending changes survive. After a clear, a property with
        /// a non-default original reads as dirty.
        /// </summary>
        public override void Nullify()
        {
            if (!IsDirty())
            {
                PropertyValue = default(T);
            }
        }
    }
}
