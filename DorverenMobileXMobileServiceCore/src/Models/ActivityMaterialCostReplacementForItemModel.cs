/*
 * Lists the serialized material cost lines of a service order that were returned by car, returned
 * from location or sent to scrap. They are returned as combo box entries whose Value is the
 * material cost line number.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.Entities;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityMaterialCostReplacementForItemModel : SubComboBoxItemModel
    {
        public string ItemCode { get; set; }

        public string SerialNumberCode { get; set; }

        public string ItemDescription { get; set; }

        public static List<ActivityMaterialCostReplacementForItemModel> GetReplacementForLines(IDataConnection dataConnection, string serviceOrderCode)
        {
            // COALESCE makes a null serial number count as empty, so lines without a serial number
            // are dropped. The Source must be one of the three values inserted as string literals.
            var sql = "SELECT MCT.MaterialCostLineNumber AS Value, MCT.ItemCode, MCT.SerialNumberCode, ITM.Description AS ItemDescription"
                + " FROM MaterialCost AS MCT LEFT JOIN Item AS ITM ON ITM.ItemCode = MCT.ItemCode"
                + " WHERE MCT.ServiceOrderCode = ?1 AND COALESCE(MCT.SerialNumberCode, '') <> '' AND (MCT.Source = '" + Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.ReturnByCar) 
                    + "' OR MCT.Source = '" + Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.ReturnFromLocation) 
                    + "' OR MCT.Source = '" + Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.ToScrap) + "')";
            var returnValue = dataConnection.Query<ActivityMaterialCostReplacementForItemModel>(sql, serviceOrderCode);
            foreach (var replacementForItem in returnValue)
            {
                // DisplayText is only the readable identifier of item and serial number, and the
                // item description becomes the sub text.
                replacementForItem.DisplayText = Model.ComposeReadableIdentifier(nameof(Item), replacementForItem.ItemCode, replacementForItem.SerialNumberCode);
                replacementForItem.ItemDisplayText = replacementForItem.DisplayText;
                replacementForItem.ItemSubDisplayText = replacementForItem.ItemDescription;
            }
            return returnValue;
        }
    }
}
