/*
 * Service car entity, each car optionally tied to a warehouse, plus static helpers that find which
 * car warehouses still lack certain local data. GenerateDependentAuthorizedCarWarehouseObjects
 * runs three warehouse queries, each enabled only by certain backend features, and adds each
 * warehouse code they return to a SynchronizationDict under an entity type name. The three queries
 * share one shape: car warehouses that are non-null and non-empty, optionally narrowed to
 * authorized warehouses and to given car codes, then filtered by a NOT EXISTS test.
 * GetServiceCarWarehouses runs such a query once for all cars or once per key and collects
 * distinct codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class ServiceCar : CodeDescriptionEntityBase
    {
        public ServiceCar()
        {
            CodeDescriptionQuery = delegate (IDataConnection connection, ReadableIdentifierType readableIdentifierType)
            {
                var sql = "SELECT Id, ServiceCarCode AS Code, Description, WarehouseCode FROM ServiceCar"
                    + QueryOrderByPart(readableIdentifierType, "ServiceCarCode", "Description");

                return connection.Query<CodeDescriptionEntity>(sql);
            };
        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        [Column("ServiceCarCode"), MaxLength(10), Indexed]
        public override string Code { get; set; }

        [MaxLength(30)]
        public override string Description { get; set; }

        // FK, no relation defined in SQLite DB
        [MaxLength(6)]
        public string WarehouseCode { get; set; }

        public bool HasInventoryManagementForBenchStock { get; set; }

        /// <summary>
        /// Uses the shared app connection; each entry of objectKeys holds a service car code at
        /// index 0.
        /// </summary>
        public static SynchronizationDict GenerateDependentObjects(List<string[]> objectKeys)
        {
            return GenerateDependentAuthorizedCarWarehouseObjects(CommonAppCore.DataConnection, objectKeys);
        }

        /// <summary>
        /// A null objectKeys checks every service car, while a list limits each query to the cars
        /// named in it; an empty list therefore runs no warehouse queries and returns an empty
        /// dictionary.
        /// </summary>
        public static SynchronizationDict GenerateDependentAuthorizedCarWarehouseObjects(IDataConnection connection, List<string[]> objectKeys = null)
        {
            SynchronizationDict dependentObjects = new SynchronizationDict();

            // Runs once, before the three lookups below read the company preferences.
            CommonAppCore.CommonCompanyPreferences.Refresh(CommonAppCore.DataConnection);

            SortedSet<string> carWarehousesWithoutWarehouseItemData = GetCarWarehousesWithoutWarehouseItemData(connection, objectKeys);
            SortedSet<string> carWarehousesWithoutServiceInventoryOrder = GetCarWarehousesWithoutServiceInventoryOrder(connection, objectKeys);
            SortedSet<string> carWarehousesWithoutOrderedMaterialServiceCar = GetCarWarehousesWithoutOrderedMaterialServiceCar(connection, objectKeys);

            // Each warehouse code becomes a one-element key under the WarehouseItem type name;
            // e.g. a car warehouse W1 with no matching warehouse items adds the key ["W1"] for
            // WarehouseItem.
            foreach (string whCode in carWarehousesWithoutWarehouseItemData)
            {
                dependentObjects.Add(typeof(WarehouseItem).Name, new string[] { whCode });
            }

            foreach (string whCode in carWarehousesWithoutServiceInventoryOrder)
            {
                dependentObjects.Add(typeof(ServiceInventoryOrder).Name, new string[] { whCode });
            }

            foreach (string whCode in carWarehousesWithoutOrderedMaterialServiceCar)
            {
                dependentObjects.Add(typeof(ServiceInventoryOrder).Name, new string[] { whCode });
            }

            return dependentObjects;
        }

        /// <summary>
        /// Returns an empty set unless both PerformanceImprovements and BenchStock exist; otherwise
        /// finds car warehouses holding no WarehouseItem for a service item whose delivery type is
        /// FromServInv.
        /// </summary>
        private static SortedSet<string> GetCarWarehousesWithoutWarehouseItemData(IDataConnection connection, List<string[]> objectKeys)
        {
            if (!BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "PerformanceImprovements") ||
                !BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "BenchStock"))
            {
                return new SortedSet<string>();
            }
            
            string sqlServiceCarWhs, whaJoin = "";

            // When not every warehouse may be used, the inner join keeps only cars whose warehouse
            // has a WarehouseAuthorization row.
            if (!AppCore.CompanyPreferences.CanUseAllWarehouses)
            {
                whaJoin = " JOIN WarehouseAuthorization AS WHA ON WHA.WarehouseCode = SVC.WarehouseCode";
            }

            // ?1 is added only when a key list is given, since GetServiceCarWarehouses then binds
            // one car code per run and passes no argument for a null list; the delivery type enum
            // is turned into its string form and written into the SQL as a quoted literal.
            sqlServiceCarWhs = "SELECT SVC.WarehouseCode FROM ServiceCar AS SVC" + whaJoin
                + " WHERE SVC.WarehouseCode IS NOT NULL AND SVC.WarehouseCode <> '' "
                + ((objectKeys != null) ? " AND SVC.ServiceCarCode = ?1" : "")
                + " AND NOT EXISTS (SELECT * FROM WarehouseItem AS WHI JOIN Item AS ITM ON ITM.ItemCode = WHI.ItemCode "
                + "WHERE WHI.WarehouseCode = SVC.WarehouseCode AND ITM.IsServiceItem = 1 AND ITM.DeliveryType = '"
                + Dorveren.MobileX.Common.Utils.EnumToLnString(DeliveryType.FromServInv)
                + "' LIMIT 1)";

            return GetServiceCarWarehouses(connection, sqlServiceCarWhs, objectKeys);
        }

        /// <summary>
        /// Needs PerformanceImprovements and at least one of BenchStock or OrderedMaterials, else
        /// returns an empty set.
        /// </summary>
        private static SortedSet<string> GetCarWarehousesWithoutServiceInventoryOrder(IDataConnection connection, List<string[]> objectKeys)
        {
            if (!BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "PerformanceImprovements"))
            {
                return new SortedSet<string>();
            }

            if (!BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "BenchStock") &&
                !BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "OrderedMaterials"))
            {
                return new SortedSet<string>();
            }

            string sqlServiceCarWhs, whaJoin = "", dpJoin = "";

            if (!AppCore.CompanyPreferences.CanUseAllWarehouses)
            {
                whaJoin = " JOIN WarehouseAuthorization AS WHA ON WHA.WarehouseCode = SVC.WarehouseCode";
            }

            // With OrderedMaterials any ServiceInventoryOrder row for the warehouse counts; with
            // only BenchStock a row counts only for a service item delivered FromServInv. So a
            // warehouse holding just non-service orders is returned in the BenchStock-only case
            // but not when OrderedMaterials exists.
            if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "OrderedMaterials"))
            {
                dpJoin = " AND NOT EXISTS (SELECT * FROM ServiceInventoryOrder AS SIO "
                    + "WHERE SIO.WarehouseCode = SVC.WarehouseCode LIMIT 1)";
            }
            else
            {
                dpJoin = " AND NOT EXISTS (SELECT * FROM ServiceInventoryOrder AS SIO "
                    + "JOIN Item AS ITM ON ITM.ItemCode = SIO.ItemCode "
                    + "WHERE SIO.WarehouseCode = SVC.WarehouseCode AND ITM.IsServiceItem = 1 AND ITM.DeliveryType = '"
                    + Dorveren.MobileX.Common.Utils.EnumToLnString(DeliveryType.FromServInv)
                    + "' LIMIT 1)";
            }

            // The condition chosen above is appended last, after the optional car-code filter.
            sqlServiceCarWhs = "SELECT SVC.WarehouseCode FROM ServiceCar AS SVC" + whaJoin
                + " WHERE SVC.WarehouseCode IS NOT NULL AND SVC.WarehouseCode <> '' "
                + ((objectKeys != null) ? " AND SVC.ServiceCarCode = ?1" : "")
                + dpJoin;

            return GetServiceCarWarehouses(connection, sqlServiceCarWhs, objectKeys);
        }

        /// <summary>
        /// Needs both PerformanceImprovements and OrderedMaterials; returns car warehouses with no
        /// OrderedMaterialServiceCar row.
        /// </summary>
        private static SortedSet<string> GetCarWarehousesWithoutOrderedMaterialServiceCar(IDataConnection connection, List<string[]> objectKeys)
        {            
            if (!BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "PerformanceImprovements")
                || !BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "OrderedMaterials"))
            {
                return new SortedSet<string>();
            }
            
            string sqlServiceCarWhs, whaJoin = "";

            if (!AppCore.CompanyPreferences.CanUseAllWarehouses)
            {
                whaJoin = " JOIN WarehouseAuthorization AS WHA ON WHA.WarehouseCode = SVC.WarehouseCode";
            }

            sqlServiceCarWhs = "SELECT SVC.WarehouseCode FROM ServiceCar AS SVC" + whaJoin
                + " WHERE SVC.WarehouseCode IS NOT NULL AND SVC.WarehouseCode <> '' "
                + ((objectKeys != null) ? " AND SVC.ServiceCarCode = ?1" : "")
                + " AND NOT EXISTS (SELECT * FROM OrderedMaterialServiceCar AS OMS WHERE OMS.WarehouseCode = SVC.WarehouseCode LIMIT 1)";

            return GetServiceCarWarehouses(connection, sqlServiceCarWhs, objectKeys);
        }

        /// <summary>
        /// Runs the query once without arguments when objectKeys is null, otherwise once per key,
        /// binding the key's first element to ?1.
        /// </summary>
        private static SortedSet<string> GetServiceCarWarehouses(IDataConnection connection, string sqlServiceCarWhs, List<string[]> objectKeys)
        {
            SortedSet<string> serviceCarWarehouses = new SortedSet<string>();
            var serviceCars = new List<ServiceCar>();

            if (objectKeys == null)
            {
                serviceCars = connection.Query<ServiceCar>(sqlServiceCarWhs);
            }
            else
            {
                foreach (string[] serviceCarKey in objectKeys)
                {
                    // Only the first row per key is kept; a car whose warehouse fails the filter,
                    // or an unknown car code, adds nothing.
                    ServiceCar serviceCar = connection.Query<ServiceCar>(sqlServiceCarWhs, serviceCarKey[0]).FirstOrDefault();

                    if (serviceCar != null)
                    {
                        serviceCars.Add(serviceCar);
                    }
                }
            }

            // Several cars can share a warehouse, so codes are gathered into a sorted set that
            // holds each code once.
            foreach (ServiceCar serviceCar in serviceCars)
            {
                if (!serviceCarWarehouses.Contains(serviceCar.WarehouseCode))
                {
                    serviceCarWarehouses.Add(serviceCar.WarehouseCode);
                }
            }

            return serviceCarWarehouses;
        }

        /// <summary>
        /// Lists the warehouse codes of all service cars, limited to authorized warehouses unless
        /// all warehouses may be used; it checks no backend feature and no related data.
        /// </summary>
        public static SortedSet<string> GetAuthorizedCarWarehouses(IDataConnection dataConnection)
        {
            SortedSet<string> carWarehouses = new SortedSet<string>();

            string sqlServiceCars, whaJoin = "";

            if (!AppCore.CompanyPreferences.CanUseAllWarehouses)
            {
                whaJoin = " JOIN WarehouseAuthorization AS WHA ON WHA.WarehouseCode = SVC.WarehouseCode";
            }

            sqlServiceCars = "SELECT SVC.WarehouseCode FROM ServiceCar AS SVC" + whaJoin
                + " WHERE SVC.WarehouseCode IS NOT NULL AND SVC.WarehouseCode <> ''";

            foreach (ServiceCar serviceCar in dataConnection.Query<ServiceCar>(sqlServiceCars))
            {
                if (!carWarehouses.Contains(serviceCar.WarehouseCode))
                {
                    carWarehouses.Add(serviceCar.WarehouseCode);
                }
            }

            return carWarehouses;
        }
    }

}
