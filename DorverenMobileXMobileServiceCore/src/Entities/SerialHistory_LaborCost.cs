/*
 * Maps one labor line of a serialized item's service history to a SQLite table through the Entity
 * base's value store, keyed by a composed string instead of the disabled integer Id. The order
 * type enum is persisted as its string twin, and the recorded labor time is held as a TimeSpan.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Labor line history, keyed by order type, order code, activity line and labor line.
    /// </summary>
    public class SerialHistory_LaborCost : Entity, Interfaces.ISerialHistory
    {
        [Ignore]
        public override int? Id { get => null; set {} }

        [PrimaryKey, MaxLength(255)]
        public string Pk { get => GetValue<string>() ?? string.Format($"{{0}}{PKS}{{1}}{PKS}{{2}}{PKS}{{3}}", OrderTypeString, OrderCode, ActivityLineNumber, LaborLineNumber); set => SetNewValue(value); }

        #region OrderType

        [Column("OrderType"), MaxLength(15)]
        public string OrderTypeString { get => GetValue<string>(nameof(OrderType)); set => SetValue(nameof(OrderType), value); }

        [Ignore]
        public SerialHistoryOrderType OrderType { get => GetEnum<SerialHistoryOrderType>(); set => SetEnum(nameof(OrderType), value, new[] { nameof(OrderTypeString) }); }

        #endregion OrderType

        public bool ManuallyRetrieved { get => GetValue<bool>(); set => SetNewValue(value); }

        #region OrderCode

        [MaxLength(9)]
        public string OrderCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion OrderCode

        public int ActivityLineNumber { get => GetValue<int>(); set => SetNewValue(value); }
        public int LaborLineNumber { get => GetValue<int>(); set => SetNewValue(value); }

        #region ServiceTaskCode

        /// <summary>
        /// Eight-character task code; it is not part of the key, so several labor lines may share
        /// it.
        /// </summary>
        [MaxLength(8)]
        public string ServiceTaskCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion ServiceTaskCode

        /// <summary>
        /// A non-nullable TimeSpan; an unset value reads as TimeSpan.Zero.
        /// </summary>
        public TimeSpan ActualDuration { get => GetValue<TimeSpan>(); set => SetValue(nameof(ActualDuration), value); }
    }
}
