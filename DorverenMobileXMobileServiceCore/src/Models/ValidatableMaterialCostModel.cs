/*
 * Holds one material cost line of a service order as a model whose properties all read and write
 * through the base class's keyed GetValue and SetValue store, with sqlite-net attributes deciding
 * which of them map to table columns. The two source fields are stored as strings and also exposed
 * as enums over the same store keys. Each of six quantities is an LnQuantity object paired with
 * three flat properties for its value, unit code and display format. Setting a flat property
 * replaces the whole LnQuantity through that quantity's own setter, so every change goes through
 * one SetValue call and its list of dependent property names.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.MobileService.Core.Entities;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ValidatableMaterialCostModel : Model, IPrimaryKey
    {
        /// <summary>
        /// Satisfies IPrimaryKey and is kept under the store key "Pk", like the other plain fields
        /// that follow.
        /// </summary>
        public string Pk
        {
            get { return GetValue<string>("Pk"); }
            set { SetValue<string>("Pk", value); }
        }

        public string ServiceOrderCode
        {
            get { return GetValue<string>("ServiceOrderCode"); }
            set { SetValue<string>("ServiceOrderCode", value); }
        }

        public int ActivityLineNumber
        {
            get { return GetValue<int>("ActivityLineNumber"); }
            set { SetValue<int>("ActivityLineNumber", value); }
        }

        public int MaterialCostLineNumber
        {
            get { return GetValue<int>("MaterialCostLineNumber"); }
            set { SetValue<int>("MaterialCostLineNumber", value); }
        }

        public string ItemCode
        {
            get { return GetValue<string>("ItemCode"); }
            set { SetValue<string>("ItemCode", value); }
        }

        public string SerialNumberCode
        {
            get { return GetValue<string>("SerialNumberCode"); }
            set { SetValue<string>("SerialNumberCode", value); }
        }

        /// <summary>
        /// SourceGroupString and SourceGroup share the store key "SourceGroup", so they are two
        /// views of one stored string. Only this string view is mapped, to the column named
        /// SourceGroup. Both setters pass "SourceGroupString", so a change made through either view
        /// names the string property.
        /// </summary>
        [Column("SourceGroup")]
        public string SourceGroupString
        {
            get { return GetValue<string>("SourceGroup"); }
            set { SetValue<string>("SourceGroup", value, "SourceGroupString"); }
        }

        /// <summary>
        /// [Ignore] keeps the enum out of the table; GetEnum reads the same string the column holds
        /// and returns it as MaterialCostSourceGroup.
        /// </summary>
        [Ignore]
        public MaterialCostSourceGroup SourceGroup
        {
            get { return GetEnum<MaterialCostSourceGroup>("SourceGroup"); }
            set { SetEnum<MaterialCostSourceGroup>("SourceGroup", value, "SourceGroupString"); }
        }

        /// <summary>
        /// Same pairing as SourceGroup: the column Source holds the string, and the enum property
        /// below reads it from the same "Source" key.
        /// </summary>
        [Column("Source")]
        public string SourceString
        {
            get { return GetValue<string>("Source"); }
            set { SetValue<string>("Source", value, "SourceString"); }
        }

        /// <summary>
        /// Enum view of the "Source" key, excluded from the table by [Ignore].
        /// </summary>
        [Ignore]
        public MaterialCostSource Source
        {
            get { return GetEnum<MaterialCostSource>("Source"); }
            set { SetEnum<MaterialCostSource>("Source", value, false); }
        }

        public bool IsEstimated
        {
            get { return GetValue<bool>("IsEstimated"); }
            set { SetValue<bool>("IsEstimated", value); }
        }

        /// <summary>
        /// The getter returns 0 rather than null when ActualQuantity is null, so a missing quantity
        /// reads the same as zero. Assigning null while ActualQuantity is null does nothing, so no
        /// empty quantity is created. In every other case the setter builds a new LnQuantity from
        /// the current one and the new value, then assigns it through ActualQuantity. For example,
        /// setting 3 when no quantity exists creates one from null and 3.
        /// </summary>
        public double? ActualQuantityValue
        {
            get
            {
                return ActualQuantity is null ? 0 : ActualQuantity.Value;
            }
            set
            {
                if (value.HasValue || !(ActualQuantity is null))
                    ActualQuantity = new LnQuantity(ActualQuantity, value);
            }
        }

        /// <summary>
        /// Returns null when there is no ActualQuantity. Setting null then is a no-op; otherwise
        /// ActualQuantity is replaced by a new LnQuantity built from the current one with unit set
        /// to the given code.
        /// </summary>
        public string ActualQuantityUnitCode
        {
            get
            {
                return ActualQuantity is null ? null : ActualQuantity.Unit;
            }
            set
            {
                if (value != null || !(ActualQuantity is null))
                    ActualQuantity = new LnQuantity(ActualQuantity, unit: value);
            }
        }

        /// <summary>
        /// Same guard as the unit code: null on an absent quantity changes nothing, and any other
        /// value rebuilds ActualQuantity with the given displayFormat.
        /// </summary>
        public string ActualQuantityDisplayFormat
        {
            get
            {
                return ActualQuantity is null ? null : ActualQuantity.DisplayFormat;
            }
            set
            {
                if (value != null || !(ActualQuantity is null))
                    ActualQuantity = new LnQuantity(ActualQuantity, displayFormat: value);
            }
        }

        /// <summary>
        /// Backing object for the three flat Actual properties. Its setter passes those three names
        /// and TotalUsedQuantityValue. UsedQuantity, LocalCumulativeUsedQuantity and
        /// ToBeDeliveredQuantity also pass TotalUsedQuantityValue, while ToChangeQuantity and
        /// IssuedQuantity do not.
        /// </summary>
        public LnQuantity ActualQuantity
        {
            get { return GetValue<LnQuantity>("ActualQuantity"); }
            set { SetValue<LnQuantity>("ActualQuantity", value, "TotalUsedQuantityValue", "ActualQuantityValue", "ActualQuantityUnitCode", "ActualQuantityDisplayFormat"); }
        }

        /// <summary>
        /// Same pattern as ActualQuantityValue: reads 0 when UsedQuantity is null, and ignores a
        /// null assignment until a quantity exists.
        /// </summary>
        public double? UsedQuantityValue
        {
            get
            {
                return UsedQuantity is null ? 0 : UsedQuantity.Value;
            }
            set
            {
                if (value.HasValue || !(UsedQuantity is null))
                    UsedQuantity = new LnQuantity(UsedQuantity, value);
            }
        }

        /// <summary>
        /// Null when UsedQuantity is absent; a non-null code, or any code once a quantity exists,
        /// rebuilds UsedQuantity with that unit.
        /// </summary>
        public string UsedQuantityUnitCode
        {
            get
            {
                return UsedQuantity is null ? null : UsedQuantity.Unit;
            }
            set
            {
                if (value != null || !(UsedQuantity is null))
                    UsedQuantity = new LnQuantity(UsedQuantity, unit: value);
            }
        }

        /// <summary>
        /// Rebuilds UsedQuantity with the given displayFormat, except when both the value and the
        /// quantity are null.
        /// </summary>
        public string UsedQuantityDisplayFormat
        {
            get
            {
                return UsedQuantity is null ? null : UsedQuantity.DisplayFormat;
            }
            set
            {
                if (value != null || !(UsedQuantity is null))
                    UsedQuantity = new LnQuantity(UsedQuantity, displayFormat: value);
            }
        }

        /// <summary>
        /// Like ActualQuantity, its setter also names TotalUsedQuantityValue along with its own
        /// three flat properties.
        /// </summary>
        public LnQuantity UsedQuantity
        {
            get { return GetValue<LnQuantity>("UsedQuantity"); }
            set { SetValue<LnQuantity>("UsedQuantity", value, "TotalUsedQuantityValue", "UsedQuantityValue", "UsedQuantityUnitCode", "UsedQuantityDisplayFormat"); }
        }

        /// <summary>
        /// ToChangeQuantity follows the same value, unit and display-format pattern, reading 0 when
        /// absent.
        /// </summary>
        public double? ToChangeQuantityValue
        {
            get
            {
                return ToChangeQuantity is null ? 0 : ToChangeQuantity.Value;
            }
            set
            {
                if (value.HasValue || !(ToChangeQuantity is null))
                    ToChangeQuantity = new LnQuantity(ToChangeQuantity, value);
            }
        }

        public string ToChangeQuantityUnitCode
        {
            get
            {
                return ToChangeQuantity is null ? null : ToChangeQuantity.Unit;
            }
            set
            {
                if (value != null || !(ToChangeQuantity is null))
                    ToChangeQuantity = new LnQuantity(ToChangeQuantity, unit: value);
            }
        }

        public string ToChangeQuantityDisplayFormat
        {
            get
            {
                return ToChangeQuantity is null ? null : ToChangeQuantity.DisplayFormat;
            }
            set
            {
                if (value != null || !(ToChangeQuantity is null))
                    ToChangeQuantity = new LnQuantity(ToChangeQuantity, displayFormat: value);
            }
        }

        /// <summary>
        /// Its setter passes only its three flat property names; TotalUsedQuantityValue is not
        /// among them.
        /// </summary>
        public LnQuantity ToChangeQuantity
        {
            get { return GetValue<LnQuantity>("ToChangeQuantity"); }
            set { SetValue<LnQuantity>("ToChangeQuantity", value, "ToChangeQuantityValue", "ToChangeQuantityUnitCode", "ToChangeQuantityDisplayFormat"); }
        }

        /// <summary>
        /// Reads 0 when LocalCumulativeUsedQuantity is null. Any non-null value, or null once a
        /// quantity exists, replaces it with a new LnQuantity built from the current one.
        /// </summary>
        public double? LocalCumulativeUsedQuantityValue
        {
            get
            {
                return LocalCumulativeUsedQuantity is null ? 0 : LocalCumulativeUsedQuantity.Value;
            }
            set
            {
                if (value.HasValue || !(LocalCumulativeUsedQuantity is null))
                    LocalCumulativeUsedQuantity = new LnQuantity(LocalCumulativeUsedQuantity, value);
            }
        }

        /// <summary>
        /// Returns null without a quantity; otherwise rebuilds LocalCumulativeUsedQuantity with the
        /// given unit, under the same null guard as the other unit codes.
        /// </summary>
        public string LocalCumulativeUsedQuantityUnitCode
        {
            get
            {
                return LocalCumulativeUsedQuantity is null ? null : LocalCumulativeUsedQuantity.Unit;
            }
            set
            {
                if (value != null || !(LocalCumulativeUsedQuantity is null))
                    LocalCumulativeUsedQuantity = new LnQuantity(LocalCumulativeUsedQuantity, unit: value);
            }
        }

        public string LocalCumulativeUsedQuantityDisplayFormat
        {
            get
            {
                return LocalCumulativeUsedQuantity is null ? null : LocalCumulativeUsedQuantity.DisplayFormat;
            }
            set
            {
                if (value != null || !(LocalCumulativeUsedQuantity is null))
                    LocalCumulativeUsedQuantity = new LnQuantity(LocalCumulativeUsedQuantity, displayFormat: value);
            }
        }

        /// <summary>
        /// Its setter passes TotalUsedQuantityValue in addition to its own three flat properties.
        /// </summary>
        public LnQuantity LocalCumulativeUsedQuantity
        {
            get { return GetValue<LnQuantity>("LocalCumulativeUsedQuantity"); }
            set { SetValue<LnQuantity>("LocalCumulativeUsedQuantity", value, "TotalUsedQuantityValue", "LocalCumulativeUsedQuantityValue", "LocalCumulativeUsedQuantityUnitCode", "LocalCumulativeUsedQuantityDisplayFormat"); }
        }

        /// <summary>
        /// Same guarded pattern for IssuedQuantity: 0 when absent, and a null assignment is ignored
        /// until a quantity exists.
        /// </summary>
        public double? IssuedQuantityValue
        {
            get
            {
                return IssuedQuantity is null ? 0 : IssuedQuantity.Value;
            }
            set
            {
                if (value.HasValue || !(IssuedQuantity is null))
                    IssuedQuantity = new LnQuantity(IssuedQuantity, value);
            }
        }

        public string IssuedQuantityUnitCode
        {
            get
            {
                return IssuedQuantity is null ? null : IssuedQuantity.Unit;
            }
            set
            {
                if (value != null || !(IssuedQuantity is null))
                    IssuedQuantity = new LnQuantity(IssuedQuantity, unit: value);
            }
        }

        public string IssuedQuantityDisplayFormat
        {
            get
            {
                return IssuedQuantity is null ? null : IssuedQuantity.DisplayFormat;
            }
            set
            {
                if (value != null || !(IssuedQuantity is null))
                    IssuedQuantity = new LnQuantity(IssuedQuantity, displayFormat: value);
            }
        }

        /// <summary>
        /// Like ToChangeQuantity, its setter passes only its own three flat property names and not
        /// TotalUsedQuantityValue.
        /// </summary>
        public LnQuantity IssuedQuantity
        {
            get { return GetValue<LnQuantity>("IssuedQuantity"); }
            set { SetValue<LnQuantity>("IssuedQuantity", value, "IssuedQuantityValue", "IssuedQuantityUnitCode", "IssuedQuantityDisplayFormat"); }
        }

        /// <summary>
        /// ToBeDeliveredQuantity reads 0 when absent; a null assignment on an absent quantity
        /// changes nothing.
        /// </summary>
        public double? ToBeDeliveredQuantityValue
        {
            get
            {
                return ToBeDeliveredQuantity is null ? 0 : ToBeDeliveredQuantity.Value;
            }
            set
            {
                if (value.HasValue || !(ToBeDeliveredQuantity is null))
                    ToBeDeliveredQuantity = new LnQuantity(ToBeDeliveredQuantity, value);
            }
        }

        public string ToBeDeliveredQuantityUnitCode
        {
            get
            {
                return ToBeDeliveredQuantity is null ? null : ToBeDeliveredQuantity.Unit;
            }
            set
            {
                if (value != null || !(ToBeDeliveredQuantity is null))
                    ToBeDeliveredQuantity = new LnQuantity(ToBeDeliveredQuantity, unit: value);
            }
        }

        public string ToBeDeliveredQuantityDisplayFormat
        {
            get
            {
                return ToBeDeliveredQuantity is null ? null : ToBeDeliveredQuantity.DisplayFormat;
            }
            set
            {
                if (value != null || !(ToBeDeliveredQuantity is null))
                    ToBeDeliveredQuantity = new LnQuantity(ToBeDeliveredQuantity, displayFormat: value);
            }
        }

        /// <summary>
        /// Its setter passes TotalUsedQuantityValue and its three flat properties, as
        /// ActualQuantity, UsedQuantity and LocalCumulativeUsedQuantity do.
        /// </summary>
        public LnQuantity ToBeDeliveredQuantity
        {
            get { return GetValue<LnQuantity>("ToBeDeliveredQuantity"); }
            set { SetValue<LnQuantity>("ToBeDeliveredQuantity", value, "TotalUsedQuantityValue", "ToBeDeliveredQuantityValue", "ToBeDeliveredQuantityUnitCode", "ToBeDeliveredQuantityDisplayFormat"); }
        }

        /// <summary>
        /// Plain flag kept under its own store key, separate from SerialNumberCode; no code in this
        /// class ties the two together.
        /// </summary>
        public bool IsSerialized
        {
            get { return GetValue<bool>("IsSerialized"); }
            set { SetValue<bool>("IsSerialized", value); }
        }

        public string WarehouseCode
        {
            get { return GetValue<string>("WarehouseCode"); }
            set { SetValue<string>("WarehouseCode", value); }
        }
    }
}
