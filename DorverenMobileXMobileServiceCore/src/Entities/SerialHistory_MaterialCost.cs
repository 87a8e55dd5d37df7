/*
 * Holds one material cost line of a serial history order as a SQLite row, keyed by a composite
 * string rather than by Entity's Id. Property values live in the Entity value store through
 * GetValue and SetNewValue or SetValue. Each enum is persisted as text through a string property
 * mapped to the enum's column name, and both properties share one stored value. ActualQuantity is
 * not a column itself. Its value, unit and display format are persisted through three flat
 * columns, and setting any of them rebuilds the quantity.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Attributes;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;

using SQLite;

using ComplexTypes = Dorveren.MobileX.Common.ComplexTypes;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class SerialHistory_MaterialCost : Entity, ISerialHistory
    {
        /// <summary>
        /// Id is excluded from the table and always reads as null. Writes to it are discarded, so
        /// Pk is the only key.
        /// </summary>
        [Ignore]
        public override int? Id {
            get => default;
            set { /* Do nothing -> override key */ }
        }

        [PrimaryKey, MaxLength(255)]
        public string Pk {
            get => GetValue<string>(nameof(Pk)) ??
                String.Format("{0}{1}{2}{1}{3}{1}{4}", OrderTypeString, PKS, OrderCode, ActivityLineNumber, MaterialCostLineNumber);
            set => SetNewValue(value);
        }

        /// <summary>
        /// Mapped to the OrderType column and stored under the OrderType key, so this text and the
        /// enum property below are two views of one value.
        /// </summary>
        [Column(nameof(OrderType)), MaxLength(15)]
        public string OrderTypeString {
            get => GetValue<string>(nameof(OrderType));
            set => SetValue(nameof(OrderType), value);
        }
        [Ignore]
        public SerialHistoryOrderType OrderType {
            get => GetEnum<SerialHistoryOrderType>();
            set => SetEnum(nameof(OrderType), value, nameof(OrderTypeString));
        }

        public bool ManuallyRetrieved {
            get => GetValue<bool>();
            set => SetNewValue(value);
        }

        [MaxLength(9)]
        public string OrderCode {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        public int ActivityLineNumber {
            get => GetValue<int>();
            set => SetNewValue(value);
        }

        public int MaterialCostLineNumber {
            get => GetValue<int>();
            set => SetNewValue(value);
        }

        [Column(nameof(SourceGroup))]
        public String SourceGroupString {
            get => GetValue<string>(nameof(SourceGroup));
            set => SetValue(nameof(SourceGroup), value, nameof(SourceGroupString));
        }
        [Ignore]
        public MaterialCostSourceGroup SourceGroup {
            get => GetEnum<MaterialCostSourceGroup>();
            set => SetEnum(nameof(SourceGroup), value, nameof(SourceGroupString));
        }

        [Column(nameof(SourceCode)), MaxLength(20)]
        public string SourceCodeString {
            get => GetValue<string>(nameof(SourceCode));
            set => SetValue(nameof(SourceCode), value, nameof(SourceCodeString));
        }
        [Ignore]
        public MaterialCostSource SourceCode {
            get => GetEnum<MaterialCostSource>();
            set => SetEnum(nameof(SourceCode), value, nameof(SourceCodeString));
        }

        [MaxLength(47)]
        public string ItemCode {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        [MaxLength(30)]
        public string SerialNumberCode {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        /// <summary>
        /// Setting a value rebuilds ActualQuantity from the current one with only the value
        /// replaced. Setting null while no quantity exists does nothing, so loading an empty column
        /// leaves ActualQuantity null. The change notice is raised by hand because the write goes
        /// to ActualQuantity's key, not to this property's own key.
        /// </summary>
        public double? ActualQuantityValue {
            get => this.ActualQuantity?.Value;
            set {
                if (value != null || this.ActualQuantity != null) {
                    this.ActualQuantity = new ComplexTypes.LnQuantity(this.ActualQuantity, value);
                    RaisePropertyChanged("ActualQuantityValue");
                }
            }
        }

        /// <summary>
        /// Works like ActualQuantityValue but replaces only the unit. A null unit is passed through
        /// unchanged.
        /// </summary>
        [MaxLength(3)]
        public string ActualQuantityUnitCode {
            get => this.ActualQuantity?.Unit;
            set {
                if (value != null || this.ActualQuantity != null) {
                    this.ActualQuantity = new ComplexTypes.LnQuantity(this.ActualQuantity, unit: value);
                    RaisePropertyChanged("ActualQuantityUnitCode");
                }
            }
        }

        [MaxLength(20)]
        public string ActualQuantityDisplayFormat {
            get => this.ActualQuantity?.DisplayFormat;
            set {
                if (value != null || this.ActualQuantity != null) {
                    this.ActualQuantity = new ComplexTypes.LnQuantity(this.ActualQuantity, displayFormat: value);
                    RaisePropertyChanged("ActualQuantityDisplayFormat");
                }
            }
        }

        /// <summary>
        /// Ignored by SQLite. Its parts reach the table only through the three flat properties
        /// above.
        /// </summary>
        [Ignore]
        public ComplexTypes.LnQuantity ActualQuantity {
            get => GetValue<ComplexTypes.LnQuantity>();
            set => SetValue(value);
        }
    }
}
