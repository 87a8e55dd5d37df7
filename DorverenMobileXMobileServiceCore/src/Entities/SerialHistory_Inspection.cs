/*
 * Maps one inspection measurement recorded against a serialized item to a SQLite table, using the
 * Entity base's value store for each property. Its string key combines order type, order code,
 * activity line and the inspection guid, and the integer Id is disabled. Order type and inspection
 * status are enums persisted through string columns that share their stored value.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Inspection measurement history, keyed by order type, order code, activity line and
    /// InspectionGuid.
    /// </summary>
    public class SerialHistory_Inspection : Entity, Interfaces.ISerialHistory
    {
        [Ignore]
        public override int? Id { get => null; set {} }

        /// <summary>
        /// The fourth key part is the InspectionGuid text, not a line number; string.Format writes
        /// a null guid as an empty part, leaving the key ending in PKS.
        /// </summary>
        [PrimaryKey, MaxLength(255)]
        public string Pk { get => GetValue<string>() ?? string.Format($"{{0}}{PKS}{{1}}{PKS}{{2}}{PKS}{{3}}", OrderTypeString, OrderCode, ActivityLineNumber, InspectionGuid); set => SetNewValue(value); }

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

        #region InspectionGuid

        [MaxLength(50)]
        public string InspectionGuid { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion InspectionGuid

        #region ItemCode

        [MaxLength(47)]
        public string ItemCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion ItemCode

        #region SerialNumberCode

        [MaxLength(30)]
        public string SerialNumberCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion SerialNumberCode

        #region MeasurementCode

        [MaxLength(6)]
        public string MeasurementCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion MeasurementCode

        #region PositionCode

        [MaxLength(8)]
        public string PositionCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion PositionCode

        public DateTime? MeasuredTime { get => GetValue<DateTime?>(); set => SetNewValue(value); }
        public double? MeasuredValueNumeric { get => GetValue<double?>(); set => SetNewValue(value); }
        /// <summary>
        /// Stored as a nullable integer despite the name; the type is kept as is.
        /// </summary>
        public int? MeasuredValueAlphaNumeric { get => GetValue<int?>(); set => SetNewValue(value); }

        #region HandledByCode

        [MaxLength(9)]
        public string HandledByCode { get => GetValue<string>(); set => SetNewValue(value); }

        #endregion HandledByCode

        public string Text { get => GetValue<string>(); set => SetNewValue(value); }

        #region InspectionStatus

        /// <summary>
        /// Persisted text for the status, under the column InspectionStatus, sharing its stored
        /// value with the ignored enum below.
        /// </summary>
        [Column("InspectionStatus"), MaxLength(15)]
        public string InspectionStatusString { get => GetValue<string>(nameof(InspectionStatus)); set => SetValue(nameof(InspectionStatus), value); }

        /// <summary>
        /// Its setter passes false to SetEnum, where the order type setters in these entities pass
        /// a list holding the string property's name.
        /// </summary>
        [Ignore]
        public InspectionStatus InspectionStatus { get => GetEnum<InspectionStatus>(); set => SetEnum(nameof(InspectionStatus), value, false); }
        #endregion InspectionStatus
    }
}
