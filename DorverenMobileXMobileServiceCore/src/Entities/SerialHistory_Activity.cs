/*
 * Maps one activity line of a serialized item's service history to a SQLite table, with every
 * property read and written through the Entity base's value store. The primary key is a string
 * composed from order type, order code and activity line, and the integer Id is disabled. The
 * order type and warranty type enums are persisted through string twins that share their stored
 * value.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Activity line from a serialized item's history, keyed by order type, order code and activity
    /// line.
    /// </summary>
    public class SerialHistory_Activity : Entity, Interfaces.ISerialHistory
    {
        /// <summary>
        /// Always reads as null and drops assignments; the Ignore attribute keeps it out of the
        /// table, leaving Pk as the only key.
        /// </summary>
        [Ignore]
        public override int? Id { get => null; set {} }

        [PrimaryKey, MaxLength(255)]
        public string Pk { get => GetValue<string>() ?? string.Format($"{{0}}{PKS}{{1}}{PKS}{{2}}", OrderTypeString, OrderCode, ActivityLineNumber); set => SetNewValue(value); }

        #region OrderType

        /// <summary>
        /// Stored under the name OrderType and mapped to a column of that name, so the persisted
        /// text and the ignored enum read the same value.
        /// </summary>
        [Column("OrderType"), MaxLength(15)]
        public string OrderTypeString { get => GetValue<string>(nameof(OrderType)); set => SetValue(nameof(OrderType), value); }

        /// <summary>
        /// The enum shares its value with OrderTypeString; nameof(OrderTypeString) is passed to
        /// SetEnum.
        /// </summary>
        [Ignore]
        public SerialHistoryOrderType OrderType { get => GetEnum<SerialHistoryOrderType>(); set => SetEnum(nameof(OrderType), value, new[] { nameof(OrderTypeString) }); }

        #endregion OrderType

        public bool ManuallyRetrieved { get => GetValue<bool>(); set => SetNewValue(value); }

        #region OrderCode

        [MaxLength(9)]
        public string OrderCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion OrderCode

        public int ActivityLineNumber { get => GetValue<int>(); set => SetNewValue(value); }

        #region ItemCode

        [MaxLength(47)]
        public string ItemCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion ItemCode

        #region SerialNumberCode

        [MaxLength(30)]
        public string SerialNumberCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion SerialNumberCode


        public string Description { get => GetValue<string>(); set => SetNewValue(value); }
        public DateTime? ActivityPlannedStartTime { get => GetValue<DateTime?>(); set => SetNewValue(value); }
        public DateTime? ActivityPlannedFinishTime { get => GetValue<DateTime?>(); set => SetNewValue(value); }

        #region ContractCode

        [MaxLength(9)]
        public string ContractCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion ContractCode

        #region WarrantyType

        /// <summary>
        /// Same pairing as the order type: this string is the persisted column, and the ignored
        /// enum below reads and writes the same stored value.
        /// </summary>
        [Column("WarrantyType"), MaxLength(15)]
        public string WarrantyTypeString { get => GetValue<string>(nameof(WarrantyType)); set => SetValue(nameof(WarrantyType), value); }

        [Ignore]
        public WarrantyType WarrantyType { get => GetEnum<WarrantyType>(); set => SetEnum(nameof(WarrantyType), value, new[] { nameof(WarrantyTypeString) }); }

        #endregion WarrantyType

        #region WarrantyCode

        [MaxLength(16)]
        public string WarrantyCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion WarrantyCode

        public string ActivityText { get => GetValue<string>(); set => SetNewValue(value); }
    }
}
