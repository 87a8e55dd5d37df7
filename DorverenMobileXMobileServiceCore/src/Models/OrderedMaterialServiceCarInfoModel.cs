/*
 * Loads one ordered material for a service car warehouse, as a single
 * OrderedMaterialServiceCarInfoModel. When the key carries an order number, it reads the placed
 * order line from OrderedMaterialServiceCar. Otherwise it reads a pending ServiceInventoryOrder
 * for the warehouse and item, mapped onto the same model with a fixed open status.
 */
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models 
{
    public class OrderedMaterialServiceCarInfoModel : OrderedMaterialServiceCarModel
    {
        /// <summary>
        /// Returns the first matching row, or null when none matches.
        /// </summary>
        public static OrderedMaterialServiceCarInfoModel GetOrderedMaterial(IOrderedMaterialServiceCarKey orderedMaterialKey)
        {
            OrderedMaterialServiceCarInfoModel orderedMaterial = null;

            // A blank, empty or null OrderNumber means no placed order line exists, so the
            // inventory-order query is used instead.
            if (!string.IsNullOrWhiteSpace(orderedMaterialKey.OrderNumber))
            {
                // IsTransferWithoutInbound is 1 when the item ships from a warehouse, the item's
                // delivery type is 'from.serv.inv' and the car's ServiceCar record has no
                // bench-stock inventory management; ServiceCar is reached through the car
                // warehouse join CWH.
                string query = " SELECT OMC.*, ITM.ItemCode AS ItemCode, ITM.Description AS ItemDescription, BPF.Name AS ShipFromBusinessPartnerDescription, "
                        + " CWH.Description AS CarWarehouseDescription, WHF.Description AS ShipFromWarehouseDescription, "
                        + " BPF.Name AS ShipFromBusinessPartnerDescription, CRR.Description AS CarrierDescription, "
                        + " CASE WHEN OMC.ShipFromType = 'warehouse' AND ITM.DeliveryType = 'from.serv.inv' AND NOT SCR.HasInventoryManagementForBenchStock THEN 1 ELSE 0 END AS IsTransferWithoutInbound "

                        + " FROM OrderedMaterialServiceCar AS OMC"
                        + " LEFT JOIN Item AS ITM "
                        + " ON OMC.ItemCode = ITM.ItemCode "
                        + " LEFT JOIN Warehouse AS CWH ON OMC.WarehouseCode = CWH.WarehouseCode "
                        + " LEFT JOIN Warehouse AS WHF ON OMC.ShipFromType = 'warehouse' AND OMC.ShipFromCode = WHF.WarehouseCode "
                        + " LEFT JOIN BusinessPartner AS BPF ON OMC.ShipFromType = 'partner' AND OMC.ShipFromCode = BPF.BusinessPartnerCode "
                        + " LEFT JOIN Carrier AS CRR ON OMC.CarrierCode = CRR.CarrierCode "
                        + " LEFT JOIN ServiceCar AS SCR ON CWH.WarehouseCode = SCR.WarehouseCode"
                        + " WHERE OMC.WarehouseCode = ?1 AND OMC.ItemCode = ?2 AND OMC.OrderOrigin = ?3 AND OMC.OrderNumber = ?4 AND OMC.OrderLineNumber = ?5 AND OMC.OrderLineSequenceNumber = ?6";

                // Six arguments bind to ?1..?6 in WHERE-clause order; the order origin is passed
                // as its string form.
                orderedMaterial = CommonAppCore.DataConnection.Query<OrderedMaterialServiceCarInfoModel>(query, orderedMaterialKey.WarehouseCode, orderedMaterialKey.ItemCode, 
                    orderedMaterialKey.OrderOriginString, orderedMaterialKey.OrderNumber, orderedMaterialKey.OrderLineNumber, 
                    orderedMaterialKey.OrderLineSequenceNumber).FirstOrDefault();
            }
            else
            {
                // Only inventory orders with a positive quantity and a TransactionId are read;
                // Status is a fixed literal, since these rows have no order status.
                string query = " SELECT SIO.*,  SIO.OrderedQuantityValue AS OrderedQuantityValue, SIO.OrderedQuantityUnitCode AS OrderedQuantityUnitCode, 'whinh.lsta.open' AS Status, ITM.Description AS ItemDescription, WRH.Description AS CarWarehouseDescription "
                         + " FROM ServiceInventoryOrder AS SIO "
                         + " LEFT JOIN Item AS ITM "
                         + " ON SIO.ItemCode = ITM.ItemCode "
                         + " LEFT JOIN Warehouse AS WRH ON SIO.WarehouseCode = WRH.WarehouseCode WHERE SIO.WarehouseCode = ?1 AND SIO.ItemCode = ?2 AND SIO.OrderedQuantityValue > 0 and SIO.TransactionId IS NOT NULL";

                // With no ORDER BY, the row taken when several orders match the warehouse and item
                // is left to the database.
                orderedMaterial = CommonAppCore.DataConnection.Query<OrderedMaterialServiceCarInfoModel>(query, orderedMaterialKey.WarehouseCode, orderedMaterialKey.ItemCode).FirstOrDefault();
            }
            return orderedMaterial;
        }
    }
}
