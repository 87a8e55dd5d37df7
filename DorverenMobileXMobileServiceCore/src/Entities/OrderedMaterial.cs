using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using SQLite;
using System;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// This is the main class representing the details for each ordered material object. The 
    /// two subclasses that implement this class, OrderedMaterialServiceCar and OrderedMaterialServiceOrder
    /// simply add where each is being shipped from to the base class. Each OrderedMaterial object 
    /// contains quantity information consisting of an instance of LnQuantity. There are overridden
    /// overloaded properties as well as shortcut properties that have been created to serialize these
    /// instances to and from the CSOM. There are also properties to represent ShipFromType and ShipFromCode.
    /// These are currently not used, but are still present to support integration with current and
    /// future integration with Ln.
    /// </summary>
    public class OrderedMaterial : Entity
    {
        #region Shortcut Properties
        /// <summary>
        /// Ordered materials are keyed by the string Pk of each subclass, so the inherited integer
        /// Id always reads as null, ignores writes and is kept out of the table by [Ignore].
        /// </summary>
        [Ignore]
        public override int? Id
        {
            get => null;
            set { }
        }
        /// <summary>
        /// This is the shortcut property for the ordered quantity.
        /// </summary>
        public double? OrderedQuantityValue
        {
            get => OrderedQuantity?.Value;
            set
            {
                // A new LnQuantity is built only when there is something to store. Setting null on
                // a record that has no quantity leaves OrderedQuantity null instead of creating an
                // empty one.
                if (value != null || OrderedQuantity != null)
                {
                    // The quantity is rebuilt from the current one plus the new value, not changed
                    // in place, so the SetValue on OrderedQuantity sees a new instance.
                    OrderedQuantity = new LnQuantity(OrderedQuantity, value);
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// Stored column for the unit part of OrderedQuantity, limited to 3 characters. It follows
        /// the same null rule as OrderedQuantityValue.
        /// </summary>
        [MaxLength(3)]
        public string OrderedQuantityUnitCode
        {
            get => OrderedQuantity?.Unit;
            set
            {
                if (value != null || OrderedQuantity != null)
                {
                    OrderedQuantity = new LnQuantity(OrderedQuantity, unit: value);
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// Stored column for the display format part of OrderedQuantity, limited to 20 characters.
        /// </summary>
        [MaxLength(20)]
        public string OrderedQuantityDisplayFormat
        {
            get => OrderedQuantity?.DisplayFormat;
            set
            {
                if (value != null || OrderedQuantity != null)
                {
                    OrderedQuantity = new LnQuantity(OrderedQuantity, displayFormat: value);
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// In-memory quantity, not a column. It is persisted only through the three shortcut
        /// columns above, so a new part of LnQuantity also needs its own shortcut column.
        /// </summary>
        [Ignore]
        public LnQuantity OrderedQuantity
        {
            get => GetValue<LnQuantity>();
            set => SetValue(value);
        }

        /// <summary>
        /// This is the shortcut property for the shipped quantity.
        /// </summary>
        public double? ShippedQuantityValue
        {
            get => ShippedQuantity?.Value;
            set
            {
                // Same rule as the ordered quantity: a null value on a record with no shipped
                // quantity changes nothing.
                if (value != null || ShippedQuantity != null)
                {
                    ShippedQuantity = new LnQuantity(ShippedQuantity, value);
                    RaisePropertyChanged();
                }
            }
        }
        [MaxLength(3)]
        public string ShippedQuantityUnitCode
        {
            get => ShippedQuantity?.Unit;
            set
            {
                if (value != null || ShippedQuantity != null)
                {
                    ShippedQuantity = new LnQuantity(ShippedQuantity, unit: value);
                    RaisePropertyChanged();
                }
            }
        }
        [MaxLength(20)]
        public string ShippedQuantityDisplayFormat
        {
            get => ShippedQuantity?.DisplayFormat;
            set
            {
                if (value != null || ShippedQuantity != null)
                {
                    ShippedQuantity = new LnQuantity(ShippedQuantity, displayFormat: value);
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// In-memory shipped quantity, persisted only through the shortcut columns above.
        /// </summary>
        [Ignore]
        public LnQuantity ShippedQuantity
        {
            get => GetValue<LnQuantity>();
            set => SetValue(value);
        }

        /// <summary>
        /// This is the shortcut property for the received quantity.
        /// </summary>
        public double? ReceivedQuantityValue
        {
            get => ReceivedQuantity?.Value;
            set
            {
                // Same rule as the ordered quantity: a null value on a record with no received
                // quantity changes nothing.
                if (value != null || ReceivedQuantity != null)
                {
                    ReceivedQuantity = new LnQuantity(ReceivedQuantity, value);
                    RaisePropertyChanged();
                }
            }
        }
        [MaxLength(3)]
        public string ReceivedQuantityUnitCode
        {
            get => ReceivedQuantity?.Unit;
            set
            {
                if (value != null || ReceivedQuantity != null)
                {
                    ReceivedQuantity = new LnQuantity(ReceivedQuantity, unit: value);
                    RaisePropertyChanged();
                }
            }
        }
        [MaxLength(20)]
        public string ReceivedQuantityDisplayFormat
        {
            get => ReceivedQuantity?.DisplayFormat;
            set
            {
                if (value != null || ReceivedQuantity != null)
                {
                    ReceivedQuantity = new LnQuantity(ReceivedQuantity, displayFormat: value);
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// In-memory received quantity, persisted only through the shortcut columns above.
        /// </summary>
        [Ignore]
        public LnQuantity ReceivedQuantity
        {
            get => GetValue<LnQuantity>();
            set => SetValue(value);
        }

        #endregion
        
        /// <summary>
        /// The feature enhancement for dashboards introduces lazy loading of certain 
        /// details. Does not apply to the horizon enhancement.
        /// </summary>
        public DateTime? PlannedReceiptDateTime
        {
            get => GetValue<DateTime?>();
            // Unlike the other properties this uses SetNewValue, so any change to how it is stored
            // should keep that call.
            set => SetNewValue(value);
        }

        /// <summary>
        /// The shipping location type of this material. This physical location is for receiving purposes 
        /// since the material's source is why we can create service order or car activities to receive this
        /// material.
        /// </summary>
        [Column("ShipFromType")]
        [MaxLength(25)]
        public string ShipFromTypeString
        {
            // The string column and the ShipFromType enum share one stored value under the key
            // ShipFromType. Both setters also notify ShipFromTypeString, so bindings to either one
            // update.
            get => GetValue<string>(nameof(ShipFromType));
            set => SetValue(nameof(ShipFromType), value, nameof(ShipFromTypeString));
        }

        /// <summary>
        /// Represents the shipping location type of this material.
        /// </summary>
        [Ignore]
        public ShipFromType ShipFromType
        {
            // The enum is not a column. It is saved only as its string form through
            // ShipFromTypeString.
            get => GetEnum<ShipFromType>();
            set => SetEnum(nameof(ShipFromType), value, nameof(ShipFromTypeString));
        }

        /// <summary>
        /// When ShipFromType is WAREHOUSE, this is the actualy warehouse code that this material is shipping from.
        /// </summary>
        [MaxLength(6)]
        public string ShipFromCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// The code of the carrier used to ship the service order lines. Does not apply to ordered material activities.
        /// </summary>
        [MaxLength(3)]
        public string CarrierCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
    }
}
