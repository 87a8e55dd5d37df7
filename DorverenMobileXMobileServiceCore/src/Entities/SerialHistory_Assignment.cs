/*
 * Maps one engineer assignment from a serialized item's service history to a SQLite table through
 * the Entity base's value store. Rows are keyed by a composed string rather than the disabled
 * integer Id. The order type enum is persisted as its string twin.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Engineer assignment history, keyed by order type, order code, activity line and assignment
    /// line.
    /// </summary>
    public class SerialHistory_Assignment : Entity, Interfaces.ISerialHistory
    {
        [Ignore]
        public override int? Id { get => null; set {} }

        /// <summary>
        /// Falls back to order type, order code, activity line and assignment line joined by PKS,
        /// so two assignments on one activity differ only in the last part.
        /// </summary>
        [PrimaryKey, MaxLength(255)]
        public string Pk { get => GetValue<string>() ?? string.Format($"{{0}}{PKS}{{1}}{PKS}{{2}}{PKS}{{3}}", OrderTypeString, OrderCode, ActivityLineNumber, AssignmentLineNumber); set => SetNewValue(value); }

        #region OrderType

        [Column("OrderType"), MaxLength(15)]
        public string OrderTypeString { get => GetValue<string>(nameof(OrderType)); set => SetValue(nameof(OrderType), value); }

        /// <summary>
        /// nameof(OrderTypeString) is passed to SetEnum.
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
        /// <summary>
        /// Last key part; once a Pk value has been stored, changing this number no longer changes
        /// the key that Pk returns.
        /// </summary>
        public int AssignmentLineNumber { get => GetValue<int>(); set => SetNewValue(value); }

        #region ServiceEngineerId

        [MaxLength(9)]
        public string ServiceEngineerId { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion ServiceEngineerId

        public string AssignmentText { get => GetValue<string>(); set => SetNewValue(value); }
    }
}
