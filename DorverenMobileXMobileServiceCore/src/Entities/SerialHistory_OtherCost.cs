/*
 * Stores one other cost line of a serial history order activity as a SQLite row with a composite
 * string key. Pk is built from order type, order code, activity line and cost line unless it is
 * set explicitly. Enums are persisted as text in columns named after the enum properties. The
 * cost's quantity is kept as one LnQuantity value, persisted through three flat columns. Frequency
 * and duration are plain columns.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Attributes;
using Dorveren.MobileX.MobileService.Core.Interfaces;

using SQLite;

using System;

using ComplexTypes = Dorveren.MobileX.Common.ComplexTypes;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class SerialHistory_OtherCost : Entity, ISerialHistory
    {
        /// <summary>
        /// Excluded from the table and always null, so only Pk identifies a row.
        /// </summary>
        [Ignore]
        public override int? Id {
            get => default;
            set { /* Do nothing -> override key */ }
        }

        [PrimaryKey, MaxLength(255)]
        public string Pk {
            get => GetValue<string>(nameof(Pk)) ?? 
                string.Format("{0}{1}{2}{1}{3}{1}{4}", OrderTypeString, PKS, OrderCode, ActivityLineNumber, OtherCostLineNumber);
            set => SetNewValue(value);
        }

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

        public int OtherCostLineNumber {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// Both cost type properties read and write the value stored under the OtherCostType key,
        /// and the column keeps its text form.
        /// </summary>
        [Column(nameof(OtherCostType)), MaxLength(15)]
        public string OtherCostTypeString {
            get => GetValue<string>(nameof(OtherCostType));
            set => SetValue(nameof(OtherCostType), value);
        }
        [Ignore]
        public OtherCost.CostType OtherCostType {
            get => GetEnum<OtherCost.CostType>();
            set => SetEnum(nameof(OtherCostType), value, false);
        }

        [Column(nameof(OtherCostTravelType)), MaxLength(15)]
        public string OtherCostTravelTypeString {
            get => GetValue<string>(nameof(OtherCostTravelType));
            set => SetValue(nameof(OtherCostTravelType), value);
        }
        [Ignore]
        public OtherCost.TravelType OtherCostTravelType {
            get => GetEnum<OtherCost.TravelType>();
            set => SetEnum(nameof(OtherCostTravelType), value, false);
        }

        public string Description {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(47)]
        public string ItemCode {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(30)]
        public string SerialNumberCode {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Nullable, so an unknown frequency is kept apart from zero.
        /// </summary>
        public int? ActualFrequency {
            get => GetValue<int?>();
            set => SetValue(value);
        }

        /// <summary>
        /// Rebuilds ActualQuantity from the current one with only the value replaced. Nothing
        /// happens when both the new value and the quantity are null, so an empty column does not
        /// create an empty quantity. The notice is raised here because the write goes to
        /// ActualQuantity.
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

        [MaxLength(3)]
        public string ActualQuantityUnitCode {
            get => this.ActualQuantity?.Unit;
            set {
                if (value != null || this.ActualQuantity != null) {
                    // A null unit is passed to LnQuantity as an empty string.
                    this.ActualQuantity = new ComplexTypes.LnQuantity(this.ActualQuantity, unit: value ?? "");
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
        /// Non-nullable, so a line without a duration holds TimeSpan.Zero.
        /// </summary>
        public TimeSpan ActualDuration {
            get => GetValue<TimeSpan>();
            set => SetValue(value);
        }

        /// <summary>
        /// Not a column. Only the flat value, unit and display format properties persist it.
        /// </summary>
        [Ignore]
        public ComplexTypes.LnQuantity ActualQuantity {
            get => GetValue<ComplexTypes.LnQuantity>();
            set => SetValue(value);
        }
    }
}
