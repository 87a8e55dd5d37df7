using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// This class represents an ordered material that comes from a Field Service Order.
    /// </summary>
    public class OrderedMaterialServiceOrder : OrderedMaterial, IOrderedMaterialServiceOrderKey
    {
        /// <summary>
        /// The unique id for this specific ordered material. The primary key is intentionally
        /// not set as an auto incrementing integer because this must support very easy 
        /// updates and so this consists of the logical key as the primary key. These keys
        /// are deterministic and can be generated via code and have no need to be meaningful.
        /// Warehouse code is an important consideration because as material orders sourced from
        /// different warehouses can be ordered and sent to a field service order, this ensures
        /// there will not be any conflicting material order line numbers. When a material order
        /// line is sourced from the corporate or divisional office then Ln will generate special
        /// warehouse codes to either OFFICE or DIVISION.
        /// </summary>
        [PrimaryKey]
        [MaxLength(255)]
        public string Pk
        {
            // A Pk that was set explicitly always wins. Otherwise it is built from the four
            // logical key columns joined by PKS. For example, service order S1, activity line 10,
            // cost line 3, sequence 0 gives "S1" PKS "10" PKS "3" PKS "0".
            get => GetValue<string>() ??
                string.Format($"{{0}}{PKS}{{1}}{PKS}{{2}}{PKS}{{3}}",
                ServiceOrderCode, ActivityLineNumber, MaterialCostLineNumber, MaterialCostLineSequenceNumber);
            // The setter passes ServiceOrder as the second type argument, so changing it affects
            // how this key is stored.
            set => SetValue<string, ServiceOrder>(nameof(Pk), value);
        }

        /// <summary>
        /// These four columns form a unique index in orders 1 to 4, the same parts as the built Pk.
        /// SQLite rejects a second row with the same combination even when its Pk differs.
        /// </summary>
        [MaxLength(9)]
        [Indexed(Name = nameof(OrderedMaterialServiceOrder) + "_LogicalKey", Order = 1, Unique = true)]
        public string ServiceOrderCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// The activity line number where Dorveren Ln hooks in the material cost line.
        /// </summary>
        [Indexed(Name = nameof(OrderedMaterialServiceOrder) + "_LogicalKey", Order = 2, Unique = true)]
        public int ActivityLineNumber
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// The material cost line number. This is a reference to the MaterialCostLineNumbers
        /// section of the service order.
        /// </summary>
        [Indexed(Name = nameof(OrderedMaterialServiceOrder) + "_LogicalKey", Order = 3, Unique = true)]
        public int MaterialCostLineNumber
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// The material cost line sequence number. There can be 0 to many elements in the MaterialCostLineNumbers
        /// section of the service order.
        /// </summary>
        [Indexed(Name = nameof(OrderedMaterialServiceOrder) + "_LogicalKey", Order = 4, Unique = true)]
        public int MaterialCostLineSequenceNumber
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// Represents the RelatedBusinessObjectType enumeration for an OrderedMaterialServiceOrder. See
        /// RelatedBusinessObjectType for details.
        /// </summary>
        [Column("RelatedBusinessObjectType")]
        [MaxLength(40)]
        public string RelatedBusinessObjectTypeString
        {
            // The string column and the enum share the key RelatedBusinessObjectType. Unlike the
            // status properties, this setter names no extra property to notify.
            get => GetValue<string>(nameof(RelatedBusinessObjectType));
            set => SetValue(nameof(RelatedBusinessObjectType), value);
        }
        /// <summary>
        /// Represents the RelatedBusinessObjectType enumeration for an OrderedMaterialServiceOrder. See
        /// RelatedBusinessObjectType for details.
        /// </summary>
        [Ignore]
        public RelatedBusinessObjectType RelatedBusinessObjectType
        {
            get => GetEnum<RelatedBusinessObjectType>();
            set => SetEnum(value);
        }

        /// <summary>
        /// The order number that this material is being sourced from. This could either be a department order or a
        /// service order.
        /// </summary>
        [MaxLength(9)]
        public string RelatedBusinessObject
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// The order line that this material is being sourced from.
        /// </summary>
        public int RelatedBusinessObjectLine
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// The order detail line when sourcing this material from a department order.
        /// </summary>
        public int RelatedBusinessObjectDetailLine
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// This represents the status of the line that this specific material cost line is 
        /// tied to. This information is critical since if the line status (either department order or service order line)
        /// is canceled, then this ordered material will also immediately be cancelled.
        /// </summary>
        [Column("RelatedLineStatus")]
        [MaxLength(25)]
        public string RelatedLineStatusString
        {
            // The string and the enum share the key RelatedLineStatus. Setting either one also
            // notifies RelatedLineStatusString.
            get => GetValue<string>(nameof(RelatedLineStatus));
            set => SetValue(nameof(RelatedLineStatus), value, nameof(RelatedLineStatusString));
        }
        /// <summary>
        /// This represents the status of the line that this specific material cost line is 
        /// tied to. This information is critical since if the line status (either department order or service order line)
        /// is canceled, then this ordered material will also immediately be cancelled.
        /// </summary>
        [Ignore]
        public RelatedLineStatus RelatedLineStatus
        {
            get => GetEnum<RelatedLineStatus>();
            set => SetEnum(nameof(RelatedLineStatus), value, nameof(RelatedLineStatusString));
        }

        /// <summary>
        /// The shipping location type of this material. This physical location is for receiving purposes 
        /// since the material's source is why we can create service order or car activities to receive this
        /// material.
        /// </summary>
        [Column("ShipToType")]
        [MaxLength(25)]
        public string ShipToTypeString
        {
            // The string and the enum share the key ShipToType. Setting either one also notifies
            // ShipToTypeString.
            get => GetValue<string>(nameof(ShipToType));
            set => SetValue(nameof(ShipToType), value, nameof(ShipToTypeString));
        }

        /// <summary>
        /// The enum is not a column. It is saved only through ShipToTypeString.
        /// </summary>
        [Ignore]
        public ShipToType ShipToType
        {
            get => GetEnum<ShipToType>();
            set => SetEnum(nameof(ShipToType), value, nameof(ShipToTypeString));
        }

        /// <summary>
        /// When ShipToType is service order ship to code.
        /// </summary>
        [MaxLength(6)]
        public string ShipToCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
        /// <summary>
        /// Stored address code, limited to 9 characters.
        /// </summary>
        [MaxLength(9)]
        public string ShipFromAddressCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
        [MaxLength(9)]
        public string ShipToAddressCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Deletes every local service order record, but only when PerformanceImprovements is on
        /// and OrderedMaterials is neither active nor waiting on a feature data update.
        /// </summary>
        public static void DeleteAllIfApplicable(IDataConnection dataConnection)
        {
            if (!FeatureActive.Instance.IsActive("PerformanceImprovements"))
            {
                return;
            }

            // A pending data update for OrderedMaterials also keeps the records.
            if (FeatureActive.Instance.IsActive("OrderedMaterials") ||
                Dorveren.MobileX.Common.Entities.FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "OrderedMaterials"))
            {
                return;
            }

            dataConnection.DeleteAll<OrderedMaterialServiceOrder>();
        }

        /// <summary>
        /// The Pk is included, so two records can be told apart in logs.
        /// </summary>
        public override string ToString() => $"{GetType().Name} {Pk}";
    }
}
