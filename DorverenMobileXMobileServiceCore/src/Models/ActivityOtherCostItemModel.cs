/*
 * Loads the non-labor cost lines of one service order activity from the local database into view
 * models, and formats their actual quantity unit for display. ReadOtherCostItems does the work.
 * One SQL query joins each OtherCost row with its service order, its unit's rounding factor, its
 * item description, a lock marker and its upsync queue time. The rows are then narrowed in memory
 * by cost type. GetOtherCostItems returns the whole list for the activity, while GetOtherCostItem
 * passes a line number so the same query matches at most that line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using static Dorveren.MobileX.MobileService.Core.Entities.OtherCost;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityOtherCostItemModel : OtherCostModel
    {
        /// <summary>
        /// Gets/sets ActualQuantityUnitCode with frequency UI-specific format
        /// </summary>        
        public string ActualQuantityUnitCodeWithFrequency {
            // When a frequency applies, the unit is shown through the "QuantityTimesFrequency"
            // message template, filled with the unit taken from ActualQuantity and with
            // ActualFrequency. Otherwise the stored unit code is returned unchanged.
            get { return (OtherCostBusinessRules.IsFrequencyApplicable(this) ? CommonAppCore.MessageDictionary["QuantityTimesFrequency", ((LnComplexUnit)ActualQuantity)?.Unit, ActualFrequency.ToString()] : ActualQuantityUnitCode); }
            // The setter rebuilds ActualQuantity from the current one, passing value: null and a
            // new unit. When a frequency applies it appends " x " and ActualFrequency, so "h" with
            // frequency 3 becomes "h x 3". Nothing happens when both the new value and the current
            // quantity are null.
            set { if (value != null || ActualQuantity != null) { LnQuantity quantityWFrequency = ActualQuantity; string qtyUnitcode = OtherCostBusinessRules.IsFrequencyApplicable(this) ? value + " x " + ActualFrequency.ToString() : value; ActualQuantity = new LnQuantity(quantityWFrequency, value: null, unit: qtyUnitcode); } }
        }
        public double? RoundingFactor { get { return GetValue<double?>(); } set { SetValue(value); } }        
        public string ItemDescription { get { return GetValue<string>(); } set { SetValue(value); } }
        public bool HasLock { get { return GetValue<bool>(); } set { SetValue(value); } }
        public DateTime? UpSyncQueueLocalChangeTime { get { return GetValue<DateTime?>(); } set { SetValue(value); } }

        /// <summary>
        /// Returns the line matched by all three keys, or null when no row survives both the query
        /// and the cost-type filter.
        /// </summary>
        public static ActivityOtherCostItemModel GetOtherCostItem(string serviceOrderCode, int activityLineNumber, int otherCostLineNumber)
        {
            List<ActivityOtherCostItemModel> listOfOtherCost = ReadOtherCostItems(serviceOrderCode, activityLineNumber, otherCostLineNumber);

            return listOfOtherCost.FirstOrDefault();
        }

        public static List<ActivityOtherCostItemModel> GetOtherCostItems(string serviceOrderCode, int activityLineNumber)
        {
            return ReadOtherCostItems(serviceOrderCode, activityLineNumber);
        }

        /// <summary>
        /// The placeholders are positional. ?1 is the lock object type "ServiceOrder", ?2 the
        /// service order code, ?3 the activity line and ?4 the other cost line. ?4 is added to the
        /// WHERE text and to the argument array only when otherCostLineNumber is given.
        /// </summary>
        public static List<ActivityOtherCostItemModel> ReadOtherCostItems(string serviceOrderCode, int activityLineNumber, int? otherCostLineNumber = null)
        {
            List<ActivityOtherCostItemModel> otherCostItemList;
            bool showOnlyOneOtherCostItem = otherCostLineNumber != null;
            // Travel lines of type 'total' or 'time' are excluded. The explicit IS NULL test keeps
            // rows without a travel type, which the inequality checks alone would drop because a
            // comparison with NULL is never true. HasLock is 1 when a LockIndicator row exists for
            // this OtherCost Pk under the order. Rows come back in other cost line order.
            string query = $@"SELECT 
                    OCT.Id AS Id
                    , OCT.Pk
                    , OCT.ServiceOrderCode
                    , OCT.ActivityLineNumber
                    , OCT.OtherCostLineNumber
                    , OCT.Description
                    , OCT.OtherCostType
                    , OCT.CostStatus
                    , OCT.IsChecked
                    , OCT.IsEstimated
                    , OCT.UpSyncQueueId
                    , OCT.ActualQuantityDisplayFormat
                    , OCT.ActualQuantityUnitCode
                    , OCT.ActualQuantityValue
                    , OCT.EstimatedQuantityDisplayFormat
                    , OCT.EstimatedQuantityUnitCode
                    , OCT.EstimatedQuantityValue
                    , OCT.ActualFrequency
                    , OCT.ItemCode
                    , OCT.SerialNumberCode
                    , OCT.OtherCostTravelType
                    , OCT.LocalChangeTime
                    , OCT.HandledByCode
                    , SOR.SoldToBusinessPartner AS SoldToBusinessPartner
                    , SOR.Site AS Site
                    , UNT.RoundingFactor AS RoundingFactor
                    , ITM.Description AS ItemDescription
                    , USQ.LocalChangeTime AS UpSyncQueueLocalChangeTime
                    , CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock 
                    FROM OtherCost AS OCT 
                    LEFT JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = ?2  
                    LEFT JOIN Unit AS UNT ON UNT.UnitCode = OCT.ActualQuantityUnitCode 
                    LEFT JOIN Item AS ITM ON ITM.ItemCode = OCT.ItemCode 
                    LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = ?1 AND LIR.ObjectPk = OCT.ServiceOrderCode AND LIR.EntityType = 'OtherCost' AND LIR.EntityPk = OCT.Pk 
                    LEFT JOIN UpSyncQueue AS USQ ON OCT.UpSyncQueueId = USQ.Id                     
                    WHERE OCT.ServiceOrderCode = ?2 AND OCT.ActivityLineNumber = ?3 {(!showOnlyOneOtherCostItem ? "" : "AND OCT.OtherCostLineNumber = ?4")} AND ((OCT.OtherCostTravelType != 'total' 
                    AND OCT.OtherCostTravelType != 'time') OR OCT.OtherCostTravelType IS NULL) 
                    ORDER BY OCT.OtherCostLineNumber";

            if (!showOnlyOneOtherCostItem)
            {
                otherCostItemList = CommonAppCore.DataConnection.Query<ActivityOtherCostItemModel>(query, new object[]{ "ServiceOrder", serviceOrderCode, activityLineNumber});
            }
            else
            {
                otherCostItemList = CommonAppCore.DataConnection.Query<ActivityOtherCostItemModel>(query, new object[]{ "ServiceOrder", serviceOrderCode, activityLineNumber, otherCostLineNumber});
            }

            // Cost types missing from this list are dropped after the query, so rental lines are
            // filtered out while the "RentalAgreements" feature is inactive.
            List<CostType> supportedOtherCostTypes = new List<CostType>();
            supportedOtherCostTypes.Add(CostType.Travel);
            supportedOtherCostTypes.Add(CostType.Tool);
            supportedOtherCostTypes.Add(CostType.Other);
            if (FeatureActive.Instance.IsActive("RentalAgreements"))
            {
                supportedOtherCostTypes.Add(CostType.Rental);
            }
            
            otherCostItemList = otherCostItemList.Where(x => supportedOtherCostTypes.Any(y => y == x.OtherCostType)).ToList();
            return otherCostItemList;
        }
    }
}
