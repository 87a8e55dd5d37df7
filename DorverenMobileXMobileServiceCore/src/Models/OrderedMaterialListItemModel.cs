/*
 * Builds the list of ordered materials shown for one service order, or for all of them, by joining
 * the results of two queries. The first query returns lines already ordered in
 * OrderedMaterialServiceOrder. The second returns 'on.order' MaterialCost lines that still have a
 * positive quantity to deliver and no ordered row. Rows from the second query come after rows from
 * the first, and IsOrderedMaterialServiceOrderAvailable tells the two kinds apart.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models 
{
    public class OrderedMaterialListItemModel : OrderedMaterialModel
    {
        /// <summary>
        /// Set by the literal 1 or 0 column each query selects, marking whether the row came from
        /// an OrderedMaterialServiceOrder record.
        /// </summary>
        public bool IsOrderedMaterialServiceOrderAvailable { get; set; }

        /// <summary>
        /// A null or empty serviceOrderCode drops the filter, so both queries return rows for every
        /// service order.
        /// </summary>
        public static List<OrderedMaterialListItemModel> GetOrderedMaterials(string serviceOrderCode = null)
        {
            List<OrderedMaterialListItemModel> orderedMaterials;

            // IsTransferWithoutInbound is 1 only for warehouse-to-warehouse lines whose item type
            // is 'from.serv.inv' and whose ship-to warehouse belongs to a ServiceCar without
            // bench-stock inventory management. ServiceCar is reached through the ship-to
            // warehouse join WRH.
            string query = " SELECT OMS.*, 1 AS IsOrderedMaterialServiceOrderAvailable, MTC.ItemCode AS ItemCode, ITM.Description AS ItemDescription, "
                        + " SVO.SoldToBusinessPartner AS ServiceOrderSoldToBusinessPartnerCode, SVO.PlannedStartTime AS OrderPlannedStartDateTime, BSP.Name AS ServiceOrderBusinessPartnerDescription, "
                        + " WRH.Description AS ShipToWarehouseDescription, STBP.Name AS ShipToBusinessPartnerDescription, CRR.Description AS CarrierDescription, "
                        + " CASE WHEN OMS.ShipFromType = 'warehouse' AND OMS.ShipToType = 'warehouse' AND ITM.DeliveryType = 'from.serv.inv' AND SCR.WarehouseCode IS NOT NULL AND NOT SCR.HasInventoryManagementForBenchStock THEN 1 ELSE 0 END AS IsTransferWithoutInbound, "
                        + " CASE WHEN MTC.ToBeDeliveredQuantityValue <> OMS.OrderedQuantityValue AND MTC.IsChecked = 1 THEN MTC.ToBeDeliveredQuantityValue ELSE OMS.OrderedQuantityValue END AS OrderedQuantityValue "

                        + " FROM OrderedMaterialServiceOrder AS OMS LEFT JOIN MaterialCost AS MTC "
                        + " ON OMS.ServiceOrderCode = MTC.ServiceOrderCode "
                        + " AND OMS.ActivityLineNumber = MTC.ActivityLineNumber "
                        + " AND OMS.MaterialCostLineNumber = MTC.MaterialCostLineNumber "
                        + " LEFT JOIN Item AS ITM "
                        + " ON MTC.ItemCode = ITM.ItemCode " 
                        + " LEFT JOIN ServiceOrder AS SVO "
                        + " ON OMS.ServiceOrderCode = SVO.ServiceOrderCode "
                        + " LEFT JOIN BusinessPartner AS BSP "
                        + " ON SVO.SoldToBusinessPartner = BSP.BusinessPartnerCode "
                        + " LEFT JOIN Warehouse AS WRH ON OMS.ShipToType = 'warehouse' AND OMS.ShipToCode = WRH.WarehouseCode "
                        + " LEFT JOIN BusinessPartner AS STBP ON OMS.ShipToType = 'partner' AND OMS.ShipToCode = STBP.BusinessPartnerCode "
                        + " LEFT JOIN Carrier AS CRR ON OMS.CarrierCode = CRR.CarrierCode"
                        + " LEFT JOIN ServiceCar AS SCR ON WRH.WarehouseCode = SCR.WarehouseCode "
                        + (string.IsNullOrEmpty(serviceOrderCode) ? "" : "WHERE OMS.ServiceOrderCode = ?1");

            // The parameter is passed only when the WHERE clause with ?1 was appended, so the
            // bound arguments always match the placeholders.
            if (string.IsNullOrEmpty(serviceOrderCode))
            {
                orderedMaterials = CommonAppCore.DataConnection.Query<OrderedMaterialListItemModel>(query);
            }
            else
            {
                orderedMaterials = CommonAppCore.DataConnection.Query<OrderedMaterialListItemModel>(query, serviceOrderCode);
            }


            // Picks cost lines with Source 'on.order', quantity above zero, checked or with
            // IsChecked null, and no matching ordered row (NOT EXISTS). Shipped quantity is fixed
            // at 0, and to-be-delivered values stand in for the ordered quantity and unit.
            query = " SELECT MTC.*, 0 AS IsOrderedMaterialServiceOrderAvailable, 'whinh.lsta.open' AS RelatedLineStatus, "
                    + " MTC.ToBeDeliveredQuantityValue AS OrderedQuantityValue, MTC.ToBeDeliveredQuantityUnitCode AS OrderedQuantityUnitCode, 0 AS ShippedQuantityValue, ITM.Description AS ItemDescription, "
                    + " SVO.SoldToBusinessPartner AS ServiceOrderSoldToBusinessPartnerCode, SVO.PlannedStartTime AS OrderPlannedStartDateTime"
                    
                    + " FROM MaterialCost AS MTC LEFT JOIN OrderedMaterialServiceOrder AS OMS ON OMS.ServiceOrderCode = MTC.ServiceOrderCode AND OMS.ActivityLineNumber = MTC.ActivityLineNumber AND OMS.MaterialCostLineNumber = MTC.MaterialCostLineNumber"
                    + " LEFT JOIN Item AS ITM"
                    + " ON MTC.ItemCode = ITM.ItemCode "
                    + " LEFT JOIN ServiceOrder AS SVO "
                    + " ON MTC.ServiceOrderCode = SVO.ServiceOrderCode "
                    + " WHERE MTC.Source = " + "'on.order'" + " AND MTC.ToBeDeliveredQuantityValue > 0 "
                    + " AND (MTC.IsChecked = 1 OR MTC.IsChecked IS NULL) "
                    + (string.IsNullOrEmpty(serviceOrderCode) ? "" : "AND MTC.ServiceOrderCode = ?1")
                    + " AND NOT EXISTS ( "
                    + " SELECT * "
                    + " FROM OrderedMaterialServiceOrder AS OMS "
                    + " WHERE OMS.ServiceOrderCode = MTC.ServiceOrderCode "
                    + " AND OMS.ActivityLineNumber = MTC.ActivityLineNumber "
                    + " AND OMS.MaterialCostLineNumber = MTC.MaterialCostLineNumber )";

            if (string.IsNullOrEmpty(serviceOrderCode))
            {
                // Appends to the list from the first query, which therefore must run first.
                orderedMaterials.AddRange(CommonAppCore.DataConnection.Query<OrderedMaterialListItemModel>(query));
            }
            else
            {
                orderedMaterials.AddRange(CommonAppCore.DataConnection.Query<OrderedMaterialListItemModel>(query, serviceOrderCode));
            }

            return orderedMaterials;
        }

    }
}
