/*
 * Holds the header of one serial history order as a SQLite row, one row per order type and order
 * code. The key is a string built from those two fields. The order type is stored as text in the
 * OrderType column, and OrderType exposes the same stored value as an enum. The other fields
 * describe the customer, service type, project, planned window and order text.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Attributes;
using Dorveren.MobileX.MobileService.Core.Interfaces;

using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class SerialHistory_Order : Entity, ISerialHistory
    {
        /// <summary>
        /// Not a column and always null, so Pk serves as the key instead.
        /// </summary>
        [Ignore]
        public override int? Id {
            get => default;
            set { /* Do nothing -> override key */ }
        }

        [PrimaryKey, MaxLength(255)]
        public string Pk {
            // Without an explicitly set value, the key is built from the order type and order
            // code. For example, order code SO1 gives the order type text, PKS and SO1, in that
            // order.
            get => GetValue<string>(nameof(Pk)) ??
                String.Format("{0}{1}{2}", OrderTypeString, PKS, OrderCode);
            set => SetNewValue(value);
        }

        [Column(nameof(OrderType)), MaxLength(15)]
        public string OrderTypeString {
            get => GetValue<string>(nameof(OrderType));
            // Writes under the OrderType key, so the enum property reads the same value.
            set => SetNewValue(value, nameof(OrderType));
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

        [MaxLength(9)]
        public string SoldToBusinessPartnerCode {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        [MaxLength(3)]
        public string ServiceTypeCode {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        [MaxLength(9)]
        public string ProjectCode {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        [MaxLength(30)]
        public string ProjectDescription {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        public DateTime? PlannedStartTime {
            get => GetValue<DateTime?>();
            set => SetNewValue(value);
        }

        public DateTime? PlannedFinishTime {
            get => GetValue<DateTime?>();
            set => SetNewValue(value);
        }

        public string OrderText {
            get => GetValue<string>();
            set => SetNewValue(value);
        }
    }
}
