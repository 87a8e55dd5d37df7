/*
 * Lists ordered materials for one service car warehouse, optionally narrowed to a single item.
 * Placed orders from OrderedMaterialServiceCar come first. Pending ServiceInventoryOrder rows are
 * appended after them, each with zero shipped and received quantities and a fixed open status.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class OrderedMaterialServiceCarListItemModel : OrderedMaterialServiceCarModel
    {
        /// <summary>
        /// carWarehouseCode is always bound as ?1; itemCode adds a ?2 filter to both queries only
        /// when it is not null or empty.
        /// </summary>
        internal static List<OrderedMaterialServiceCarListItemModel> GetOrderedMaterials(string carWarehouseCode, string itemCode = null)
        {
            List<OrderedMaterialServiceCarListItemModel> orderedMaterials;

            // The IsTransferWithoutInbound CASE follows the same rule as the single-item service
            // car lookup, with ServiceCar joined directly on the order's warehouse code.
            string query = " SELECT OMC.*,  ITM.Description AS ItemDescription, WRH.Description AS CarWarehouseDescription, CRR.Description AS CarrierDescription, CASE WHEN OMC.ShipFromType = 'warehouse' AND ITM.DeliveryType = 'from.serv.inv' AND NOT SCR.HasInventoryManagementForBenchStock THEN 1 ELSE 0 END AS IsTransferWithoutInbound "
                         + " FROM OrderedMaterialServiceCar AS OMC "
                         + " LEFT JOIN Item AS ITM "
                         + " ON OMC.ItemCode = ITM.ItemCode"
                         + " LEFT JOIN Warehouse AS WRH ON OMC.WarehouseCode = WRH.WarehouseCode "
                         + " LEFT JOIN Carrier AS CRR ON OMC.CarrierCode = CRR.CarrierCode "
                         + " LEFT JOIN ServiceCar AS SCR ON OMC.WarehouseCode = SCR.WarehouseCode"
                         + " WHERE OMC.WarehouseCode = ?1 " + (string.IsNullOrEmpty(itemCode) ? "" : "AND OMC.ItemCode = ?2");

            // The argument count must match whether the ?2 clause was appended above.
            if (string.IsNullOrEmpty(itemCode))
            {
                orderedMaterials = CommonAppCore.DataConnection.Query<OrderedMaterialServiceCarListItemModel>(query, carWarehouseCode);
            }
            else
            {
                orderedMaterials = CommonAppCore.DataConnection.Query<OrderedMaterialServiceCarListItemModel>(query, carWarehouseCode, itemCode);
            }

            // Pending inventory orders need a positive ordered quantity and a TransactionId;
            // shipped and received quantities are fixed at 0.
            query = " SELECT SIO.*,  SIO.OrderedQuantityValue AS OrderedQuantityValue, SIO.OrderedQuantityUnitCode AS OrderedQuantityUnitCode, 0 AS ShippedQuantityValue, 0 AS ReceivedQuantityValue, 'whinh.lsta.open' AS Status, ITM.Description AS ItemDescription, WRH.Description AS CarWarehouseDescription "
                    + " FROM ServiceInventoryOrder AS SIO "
                    + " LEFT JOIN Item AS ITM "
                    + " ON SIO.ItemCode = ITM.ItemCode "
                    + " LEFT JOIN Warehouse AS WRH ON SIO.WarehouseCode = WRH.WarehouseCode WHERE SIO.WarehouseCode = ?1 AND SIO.OrderedQuantityValue > 0 "
                    + " and SIO.TransactionId IS NOT NULL " + (string.IsNullOrEmpty(itemCode) ? "" : "AND SIO.ItemCode = ?2");

            if (string.IsNullOrEmpty(itemCode))
            {
                // Appends to the first list, so placed orders always come before inventory orders.
                orderedMaterials.AddRange(CommonAppCore.DataConnection.Query<OrderedMaterialServiceCarListItemModel>(query, carWarehouseCode));
            }
            else
            {
                orderedMaterials.AddRange(CommonAppCore.DataConnection.Query<OrderedMaterialServiceCarListItemModel>(query, carWarehouseCode, itemCode));
            }

            return orderedMaterials;
        }
    }
}
