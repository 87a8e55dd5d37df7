/*
 * Builds the entries of a position picker for material cost lines. The entries are the physical
 * breakdown positions under a serialized parent, a line made from an existing material cost, and a
 * fixed install line at position 0. Each entry sets Value, DisplayText, ItemDisplayText and
 * ItemSubDisplayText, with ItemDisplayText copying DisplayText.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.Entities;
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityMaterialCostPositionItemModel : SubComboBoxItemModel
    {
        public string Item { get; set; }

        public string SerialNumber { get; set; }

        public string ItemDescription { get; set; }

        public static List<ActivityMaterialCostPositionItemModel> GetPositionLines(IDataConnection dataConnection, string parentItem, string parentSerialNumber, string item = null)
        {
            // Without a parent serial number no breakdown is looked up: an empty list is returned
            // and no query runs.
            if (String.IsNullOrEmpty(parentSerialNumber))
            {
                return new List<ActivityMaterialCostPositionItemModel>();
            }

            // Numbered placeholders ?1, ?2 and ?3 bind to the arguments by position. Rows whose
            // Status is Removed are left out, while rows with no Status are kept.
            var sql = "SELECT PBR.Position AS Value, PBR.Item, PBR.SerialNumber, ITM.Description AS ItemDescription"
                + " FROM PhysicalBreakdown AS PBR LEFT JOIN Item AS ITM ON ITM.ItemCode = PBR.Item"
                + " WHERE PBR.ParentItem = ?1 AND PBR.ParentSerialNumber = ?2 " + (item != null ? "AND PBR.Item == ?3" : "")
                + " AND (PBR.Status IS NULL OR PBR.Status <> '"+Dorveren.MobileX.Common.Utils.EnumToLnString(InstallationStatus.Removed) + "')";
            var returnValue = dataConnection.Query<ActivityMaterialCostPositionItemModel>(sql, parentItem, parentSerialNumber, item);
            foreach (var positionLine in returnValue)
            {
                // Example: position 3 gives a DisplayText of "3 " followed by the readable
                // identifier of the child item and its serial number.
                positionLine.DisplayText = positionLine.Value + " " + Model.ComposeReadableIdentifier(nameof(Item), positionLine.Item, positionLine.SerialNumber);
                positionLine.ItemDisplayText = positionLine.DisplayText;
                positionLine.ItemSubDisplayText = positionLine.ItemDescription;
            }
            return returnValue;
        }

        public static ActivityMaterialCostPositionItemModel CreatePositionLineFromMaterialCost(IDataConnection connection, MaterialCost materialCost)
        {
            var returnValue = new ActivityMaterialCostPositionItemModel();
            var item = connection.Read<Item>(materialCost.ItemCode);
            // Value holds the position, while the display text below starts with the material cost
            // line number.
            returnValue.Value = materialCost.Position.ToString();
            returnValue.DisplayText = materialCost.MaterialCostLineNumber + " " + Model.ComposeReadableIdentifier(nameof(Item), materialCost.ItemCode, materialCost.SerialNumberCode);
            returnValue.ItemDisplayText = returnValue.DisplayText;
            // When no Item row is found for the item code, the sub text stays null.
            returnValue.ItemSubDisplayText = item?.Description;
            return returnValue;
        }

        public static ActivityMaterialCostPositionItemModel CreateInstallPositionLine()
        {
            // The label comes from CommonAppCore.LabelDictionary under "install" and
            // "PhysicalBreakdownChangeAction", and its text follows the leading 0.
            var returnValue = new ActivityMaterialCostPositionItemModel {
                Value =  "0",
                DisplayText = string.Format("0 {0}", CommonAppCore.LabelDictionary["install", "PhysicalBreakdownChangeAction"].LabelText)
            };
            returnValue.ItemDisplayText = returnValue.DisplayText;
            returnValue.ItemSubDisplayText = "";
            return returnValue;
        }
    }
}
