/*
 * Stores one note line attached to a serial history order activity as a SQLite row, keyed by a
 * composite string. The key is built from five fields: order type, order code, activity line,
 * detail reference and note line. These same fields form the unique index
 * SerialHistory_Note_LogicalKey, so the table cannot hold two notes with the same logical key,
 * even when their Pk strings differ. The remaining properties carry the note's author,
 * modification data, text and subject.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Interfaces;

using SQLite;

using System;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class SerialHistory_Note : Entity, ISerialHistory
    {
        /// <summary>
        /// Excluded from the table and always null, which leaves Pk as the key.
        /// </summary>
        [Ignore]
        public override int? Id {
            get => default;
            set { /* Do nothing -> override key */ }
        }

        [PrimaryKey, MaxLength(255)]
        public string Pk {
            get => GetValue<string>(nameof(Pk)) ??
                string.Format("{0}{1}{2}{1}{3}{1}{4}{1}{5}", OrderTypeString, PKS, OrderCode, ActivityLineNumber, BusinessObjectDetailReference, NoteLineNumber);
            set => SetNewValue(value);
        }

        /// <summary>
        /// Mapped to the OrderType column and stored under the OrderType key, which it shares with
        /// the enum property below. It is the first column of the unique logical key.
        /// </summary>
        [Column(nameof(OrderType)), MaxLength(15), Indexed(Name = "SerialHistory_Note_LogicalKey", Order = 1, Unique = true)]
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

        [MaxLength(9), Indexed(Name = "SerialHistory_Note_LogicalKey", Order = 2, Unique = true)]
        public string OrderCode {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        [Indexed(Name = "SerialHistory_Note_LogicalKey", Order = 3, Unique = true)]
        public int ActivityLineNumber {
            get => GetValue<int>();
            set => SetNewValue(value);
        }

        [Indexed(Name = "SerialHistory_Note_LogicalKey", Order = 4, Unique = true), MaxLength(70)]
        public string BusinessObjectDetailReference {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [Indexed(Name = "SerialHistory_Note_LogicalKey", Order = 5, Unique = true)]
        public int NoteLineNumber {
            get => GetValue<int>();
            set => SetValue(value);
        }

        [MaxLength(9)]
        public string CreatedByCode {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(35)]
        public string CreatedByName {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public DateTime? CreationDate {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }

        [MaxLength(9)]
        public string LastModifiedByCode {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(35)]
        public string LastModifiedByName {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public DateTime? LastModificationDate {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }

        public string Text {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(30)]
        public string Subject {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public bool IsExternalNote {
            get => GetValue<bool>();
            set => SetValue(value);
        }
    }
}
