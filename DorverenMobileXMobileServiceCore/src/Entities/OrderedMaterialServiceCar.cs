using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using System.Linq;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// This class represents an ordered material that comes from a service car.
    /// </summary>
    public class OrderedMaterialServiceCar : OrderedMaterial, IOrderedMaterialServiceCarKey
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
            // A Pk that was set explicitly always wins. Otherwise it is built from the six logical
            // key parts joined by PKS. The doubled braces survive interpolation as {0}..{5}
            // placeholders for string.Format. For example, warehouse W1, item I9, origin O, order
            // 100, line 2, sequence 1 gives "W1" PKS "I9" PKS "O" PKS "100" PKS "2" PKS "1".
            get => GetValue<string>() ?? 
                string.Format($"{{0}}{PKS}{{1}}{PKS}{{2}}{PKS}{{3}}{PKS}{{4}}{PKS}{{5}}",
                WarehouseCode, ItemCode, OrderOriginString, OrderNumber, OrderLineNumber, OrderLineSequenceNumber);
            // The setter passes ServiceOrder as the second type argument, so changing it affects
            // how this key is stored.
            set => SetValue<string, ServiceOrder>(nameof(Pk), value);
        }

        /// <summary>
        /// The warehouse code where this material has been ordered for.
        /// </summary>
        [MaxLength(6)]
        public string WarehouseCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// The item code that is being ordered.
        /// </summary>
        [MaxLength(47)]
        public string ItemCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// The order origin of the material order.
        /// </summary>
        [Column("OrderOrigin")]
        [MaxLength(30)]
        public string OrderOriginString
        {
            // OrderOriginString and OrderOrigin share one stored value under the key OrderOrigin,
            // and that string is part of the built Pk.
            get => GetValue<string>(nameof(OrderOrigin));
            set => SetValue(nameof(OrderOrigin), value);
        }
        /// <summary>
        /// The order origin of the material order.
        /// </summary>
        [Ignore]
        public OrderOrigin OrderOrigin
        {
            get => GetEnum<OrderOrigin>();
            set => SetEnum(value);
        }

        /// <summary>
        /// The order number for warehouse 'ORDER'. Does not apply to field service orders sourced from the warehouse.
        /// </summary>
        [MaxLength(9)]
        public string OrderNumber
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// The order line number for a material order.
        /// </summary>
        public int OrderLineNumber
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// The order sequence number for each line of the material order.
        /// </summary>
        public int OrderLineSequenceNumber
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// Represents the current status of the ordered material.
        /// </summary>
        [Column("Status")]
        [MaxLength(50)]
        public string StatusString
        {
            // The status string and the enum share the key Status. Setting either one also
            // notifies StatusString.
            get => GetValue<string>(nameof(Status));
            set => SetValue(nameof(Status), value, nameof(StatusString));
        }
        /// <summary>
        /// Represents the current status of the ordered material.
        /// </summary>
        [Ignore]
        public OrderedMaterialServiceCarLineStatus Status
        {
            get => GetEnum<OrderedMaterialServiceCarLineStatus>();
            set => SetEnum(nameof(Status), value, nameof(StatusString));
        }

        /// <summary>
        /// Deletes every local service car record, but only when PerformanceImprovements is on and
        /// OrderedMaterials is neither active nor waiting on a feature data update.
        /// </summary>
        public static void DeleteAllIfApplicable(IDataConnection dataConnection)
        {
            // When PerformanceImprovements is off, existing records are always kept.
            if (!FeatureActive.Instance.IsActive("PerformanceImprovements"))
            {
                return;
            }

            // A pending data update for OrderedMaterials also keeps the records, so data is not
            // dropped while the feature is being switched on.
            if (FeatureActive.Instance.IsActive("OrderedMaterials") ||
                Dorveren.MobileX.Common.Entities.FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "OrderedMaterials"))
            {
                return;
            }

            dataConnection.DeleteAll<OrderedMaterialServiceCar>();
        }

        /// <summary>
        /// Deletes ordered materials that are for car activities in warehouses that are not normally accessible
        /// to the mechanic.
        /// </summary>
        /// <param name="dataConnection"></param>
        public static void DeleteNonCarWarehouseRecords(IDataConnection dataConnection)
        {
            // When PerformanceImprovements is off, nothing is deleted.
            if (!FeatureActive.Instance.IsActive("PerformanceImprovements"))
            {
                return;
            }

            // When it stays empty, any ServiceCar with a matching warehouse counts and no
            // warehouse authorization is checked.
            string join = string.Empty;
            // This is the reverse of DeleteAllIfApplicable. Filtering runs only while the feature
            // is active or pending; otherwise nothing happens here.
            if (FeatureActive.Instance.IsActive("OrderedMaterials") ||
                Dorveren.MobileX.Common.Entities.FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "OrderedMaterials"))
            {
                if (!AppCore.CompanyPreferences.CanUseAllWarehouses)
                {
                    // Limits the ServiceCar rows that count to those whose warehouse appears in
                    // WarehouseAuthorization.
                    join = " JOIN WarehouseAuthorization AS WHA ON WHA.WarehouseCode = SVC.WarehouseCode";
                }

                //Delete OrderedMaterialServiceCar records without an enclosing ServiceCar entity because
                //they don't have a record in WarehouseAuthorization
                var records = dataConnection.Query<OrderedMaterialServiceCar>("SELECT * FROM OrderedMaterialServiceCar AS OMS " +
                                                                              "WHERE NOT EXISTS (SELECT * FROM ServiceCar AS SVC" +
                                                                              $"{join} WHERE SVC.WarehouseCode = OMS.WarehouseCode LIMIT 1)");
                // Each record that has no matching service car is removed one at a time through
                // DeleteLocal by its Pk. If no record matches, nothing is deleted.
                foreach (var orderedMaterial in records)
                {
                    dataConnection.DeleteLocal<OrderedMaterialServiceCar>(orderedMaterial.Pk);
                }
            }
        }

        /// <summary>
        /// The Pk is included, so two records can be told apart in logs.
        /// </summary>
        public override string ToString() => $"{GetType().Name} {Pk}";
    }
}
