/*
 * Records a serial-numbered item as a SQLite row keyed by item code and serial number, along with
 * when it was last viewed. The Entity Id is neither stored nor kept, so the composite Pk
 * identifies each row.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Interfaces;

using SQLite;

using System;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class SerialHistory_SerializedItem : Entity, ISerialHistory
    {
        [Ignore]
        public override int? Id {
            get => default;
            set { /* Do nothing -> override key */ }
        }

        [PrimaryKey, MaxLength(255)]
        public string Pk {
            // Unless set explicitly, the key is item code, PKS, serial number. For example, item
            // I1 with serial S1 gives I1, PKS, S1.
            get => GetValue<string>(nameof(Pk)) ?? string.Format("{0}{1}{2}", ItemCode, PKS, SerialNumberCode);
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

        public DateTime? LastViewed {
            get => GetValue<DateTime?>();
            set => SetNewValue(value);
        }
    }
}
