/*
 * Loads the detail of one ordered material for a service order, as a single
 * OrderedMaterialInfoModel that the caller binds to a detail view. The key chooses between two SQL
 * queries: one for a line already ordered in OrderedMaterialServiceOrder and one for a
 * MaterialCost line that has no such row. Both queries rename their columns to the model's
 * property names, so the data connection can fill the inherited fields and the extra address
 * fields by name. Lookup tables are all LEFT JOINed, so a missing warehouse, partner, carrier or
 * address gives null descriptions rather than dropping the row.
 */
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models 
{
    /// <summary>
    /// Adds the activity description and two address blocks (ship-from and ship-to), each a name
    /// plus ten preformatted lines, to the inherited ordered-material fields; each is filled only
    /// by the matching column alias in GetOrderedMaterial.
    /// </summary>
    public class OrderedMaterialInfoModel : OrderedMaterialModel
    {
        /// <summary>
        /// Plain auto-property, unlike the address properties, which go through the base
        /// GetValue/SetValue accessors.
        /// </summary>
        public string ActivityDescription { get; set; }
        /// <summary>
        /// Filled from the ADF address join; stays null for material-cost lines, because the second
        /// query selects no address columns.
        /// </summary>
        public string FromAddressName { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine01 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine02 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine03 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine04 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine05 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine06 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine07 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine08 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine09 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedFromAddressLine10 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        /// <summary>
        /// Filled from the ADT address join with the same rules as the ship-from block above.
        /// </summary>
        public string ToAddressName { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine01 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine02 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine03 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine04 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine05 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine06 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine07 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine08 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine09 { get { return GetValue<string>(); } set { SetValue<string>(value); } }
        public string FormattedToAddressLine10 { get { return GetValue<string>(); } set { SetValue<string>(value); } }

        /// <summary>
        /// Returns the first matching row, or null when nothing matches; the key's
        /// ServiceOrderCode, ActivityLineNumber and MaterialCostLineNumber are used in both
        /// branches.
        /// </summary>
        public static OrderedMaterialInfoModel GetOrderedMaterial(IOrderedMaterialServiceOrderKey orderedMaterialKey)
        {
            OrderedMaterialInfoModel orderedMaterial = null;

            // A positive sequence number selects the OrderedMaterialServiceOrder row by all four
            // key parts; zero or a negative value reads the MaterialCost line directly by its
            // three-part key.
            if (orderedMaterialKey.MaterialCostLineSequenceNumber > 0)
            {
                // The CASE takes the to-be-delivered quantity only when the cost line is checked
                // and differs from the order, e.g. IsChecked 1, ToBeDelivered 5, Ordered 3 gives
                // 5; IsChecked 0 gives 3. Each warehouse and partner join also tests ShipToType or
                // ShipFromType, so at most one of each pair yields a description.
                string query = " SELECT OMS.*, MTC.ItemCode AS ItemCode, ITM.Description AS ItemDescription, "
                        + " SVO.SoldToBusinessPartner AS ServiceOrderSoldToBusinessPartnerCode, BSP.Name AS ServiceOrderBusinessPartnerDescription, "
                        + " ACT.Description AS ActivityDescription, WHF.Description AS ShipFromWarehouseDescription, WHT.Description AS ShipToWarehouseDescription, "
                        + " BPF.Name AS ShipFromBusinessPartnerDescription, BPT.Name AS ShipToBusinessPartnerDescription, CRR.Description AS CarrierDescription, "
                        + " CASE WHEN MTC.ToBeDeliveredQuantityValue <> OMS.OrderedQuantityValue AND MTC.IsChecked = 1 THEN MTC.ToBeDeliveredQuantityValue ELSE OMS.OrderedQuantityValue END AS OrderedQuantityValue, "
                        + " ADF.Name AS FromAddressName, ADF.FormattedAddressLine01 AS FormattedFromAddressLine01, ADF.FormattedAddressLine02 AS FormattedFromAddressLine02, ADF.FormattedAddressLine03 AS FormattedFromAddressLine03,"
                        + " ADF.FormattedAddressLine04 AS FormattedFromAddressLine04, ADF.FormattedAddressLine05 AS FormattedFromAddressLine05, ADF.FormattedAddressLine06 AS FormattedFromAddressLine06, ADF.FormattedAddressLine07 AS FormattedFromAddressLine07,"
                        + " ADF.FormattedAddressLine08 AS FormattedFromAddressLine08, ADF.FormattedAddressLine09 AS FormattedFromAddressLine09, ADF.FormattedAddressLine10 AS FormattedFromAddressLine10,"

                        + " ADT.Name AS ToAddressName, ADT.FormattedAddressLine01 AS FormattedToAddressLine01, ADT.FormattedAddressLine02 AS FormattedToAddressLine02, ADT.FormattedAddressLine03 AS FormattedToAddressLine03,"
                        + " ADT.FormattedAddressLine04 AS FormattedToAddressLine04, ADT.FormattedAddressLine05 AS FormattedToAddressLine05, ADT.FormattedAddressLine06 AS FormattedToAddressLine06, ADT.FormattedAddressLine07 AS FormattedToAddressLine07,"
                        + " ADT.FormattedAddressLine08 AS FormattedToAddressLine08, ADT.FormattedAddressLine09 AS FormattedToAddressLine09, ADT.FormattedAddressLine10 AS FormattedToAddressLine10"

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
                        + " LEFT JOIN Activity AS ACT "
                        + " ON OMS.ServiceOrderCode = ACT.ServiceOrderCode "
                        + " AND OMS.ActivityLineNumber = ACT.ActivityLineNumber "
                        + " LEFT JOIN Warehouse AS WHT ON OMS.ShipToType = 'warehouse' AND OMS.ShipToCode = WHT.WarehouseCode "
                        + " LEFT JOIN Warehouse AS WHF ON OMS.ShipFromType = 'warehouse' AND OMS.ShipFromCode = WHF.WarehouseCode "
                        + " LEFT JOIN BusinessPartner AS BPT ON OMS.ShipToType = 'partner' AND OMS.ShipToCode = BPT.BusinessPartnerCode "
                        + " LEFT JOIN BusinessPartner AS BPF ON OMS.ShipFromType = 'partner' AND OMS.ShipFromCode = BPF.BusinessPartnerCode "
                        + " LEFT JOIN Carrier AS CRR ON OMS.CarrierCode = CRR.CarrierCode "
                        + " LEFT JOIN Address AS ADF ON OMS.ShipFromAddressCode = ADF.AddressCode"
                        + " LEFT JOIN Address AS ADT ON OMS.ShipToAddressCode = ADT.AddressCode"

                        + " WHERE OMS.ServiceOrderCode = ?1 AND OMS.ActivityLineNumber = ?2 AND OMS.MaterialCostLineNumber = ?3 AND OMS.MaterialCostLineSequenceNumber = ?4 ";

                // The four arguments bind positionally to ?1..?4 and must stay in this order to
                // match the WHERE clause.
                orderedMaterial = CommonAppCore.DataConnection.Query<OrderedMaterialInfoModel>(query, orderedMaterialKey.ServiceOrderCode, orderedMaterialKey.ActivityLineNumber, orderedMaterialKey.MaterialCostLineNumber, orderedMaterialKey.MaterialCostLineSequenceNumber).FirstOrDefault();
            }
            else
            {
                // Maps MaterialCost columns onto ordered-material names: Carrier becomes
                // CarrierCode, and the to-be-delivered quantity and unit become the ordered
                // quantity and unit. RelatedLineStatus is a fixed literal, because no order line
                // exists to supply it.
                string query = " SELECT MTC.*, MTC.Carrier AS CarrierCode, MTC.ToBeDeliveredQuantityValue AS OrderedQuantityValue, MTC.ToBeDeliveredQuantityUnitCode AS OrderedQuantityUnitCode, 'whinh.lsta.open' AS RelatedLineStatus, "
                        + " MTC.ItemCode AS ItemCode, ITM.Description AS ItemDescription, "
                        + " SVO.SoldToBusinessPartner AS ServiceOrderSoldToBusinessPartnerCode, BSP.Name AS ServiceOrderBusinessPartnerDescription, ACT.Description AS ActivityDescription, CRR.Description AS CarrierDescription"

                        + " FROM MaterialCost AS MTC LEFT JOIN ServiceOrder AS SVO "
                        + " ON MTC.ServiceOrderCode = SVO.ServiceOrderCode "
                        + " LEFT JOIN Item AS ITM "
                        + " ON MTC.ItemCode = ITM.ItemCode "
                        + " LEFT JOIN BusinessPartner AS BSP "
                        + " ON SVO.SoldToBusinessPartner = BSP.BusinessPartnerCode "
                        + " LEFT JOIN Activity AS ACT "
                        + " ON MTC.ServiceOrderCode = ACT.ServiceOrderCode "
                        + " AND MTC.ActivityLineNumber = ACT.ActivityLineNumber "
                        + " LEFT JOIN Carrier AS CRR ON MTC.Carrier = CRR.CarrierCode "
                        + " WHERE MTC.ServiceOrderCode = ?1 AND MTC.ActivityLineNumber = ?2 AND MTC.MaterialCostLineNumber = ?3";

                // Only three parameters are bound here, since this query has no ?4.
                orderedMaterial = CommonAppCore.DataConnection.Query<OrderedMaterialInfoModel>(query, orderedMaterialKey.ServiceOrderCode, orderedMaterialKey.ActivityLineNumber, orderedMaterialKey.MaterialCostLineNumber).FirstOrDefault();
            }

            // Null when the key matched no row in the chosen table.
            return orderedMaterial;
        }

    }
}
