/*
 * Supplies rules for other cost lines on an activity. It maps cost and travel types to their
 * LnString codes and fills defaults into a new other cost from tool or inventory items and company
 * travel settings. It also decides whether a line may be deleted and builds the list of cost types
 * a user may pick. The deletion check reuses IsTravelDistanceForOtherEmployee and the assignment
 * edit rule, and the picker list depends on per-department company preferences read through
 * AppCore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public static class OtherCostBusinessRules
    {
        /// <summary>
        /// Given the current other cost lnstring type return the new value.
        /// </summary>
        /// <returns>New other cost lnstring type</returns>
        public static string GetDefaultCostType(string currentType)
        {
            // Tool and Rental are mapped back to Other, so a line coming from one of those types
            // starts as Other. Every other value, including null, is returned unchanged.
            if (currentType == Utils.EnumToLnString(CostAndTravelType.Tool) || currentType == Utils.EnumToLnString(CostAndTravelType.Rental))
            {
                return Utils.EnumToLnString(CostAndTravelType.Other);
            }

            return currentType;
        }

        /// <summary>
        /// Set default values for Tool : Description.
        /// </summary>
        public static void SetDefaultToolingValues(int? itemId, ActivityNewOtherCostModel ActivityNewOtherCost)
        {
            // itemId must have a value, because the cast to int throws on null. The tool record
            // read by that id supplies the code used to look up the item.
            Item item = Item.GetItemByCode(CommonAppCore.DataConnection.Read<ToolItem>((int)itemId).Code);

            if (item != null)
            {
                ActivityNewOtherCost.Description = item.Description;
            }

        }

        /// <summary>
        /// Set default values for ITEMS - Measurement Code and Quantity.
        /// </summary>
        public static void SetDefaultOtherValues(string itemCode, ActivityNewOtherCostModel activityNewOtherCost)
        {
            Item item = Item.GetItemByCode(itemCode);

            // When no item matches the code, the model is left untouched. Otherwise the unit codes
            // take the item's inventory unit, and UnitCostPrice is cleared to null.
            if (item != null)
            {
                activityNewOtherCost.Description = item.Description;
                activityNewOtherCost.ActualQuantityUnitCode = item.InventoryUnitCode;
                activityNewOtherCost.EstimatedQuantityUnitCode = item.InventoryUnitCode;
                activityNewOtherCost.ActualQuantityUnitCode = item.InventoryUnitCode;
                activityNewOtherCost.UnitCostPrice = null;
            }
        }

        /// <summary>
        /// Set default values for Unit Xode for Travel Distance.
        /// </summary>
        public static void SetDefaultTravelDistanceValues(ActivityNewOtherCostModel activityNewOtherCost)
        {
            // Only mileage travel gets a unit, taken from the company's travel distance unit for
            // the cost's office. Other travel types get an empty unit code.
            if (activityNewOtherCost.OtherCostTravelType == Entities.OtherCost.TravelType.Mileage)
            {
                activityNewOtherCost.ActualQuantityUnitCode = AppCore.CompanyPreferences.GetTravelDistanceUnit(activityNewOtherCost.Office);
            }
            else
            {
                activityNewOtherCost.ActualQuantityUnitCode = "";
            }
        }

        public static bool CanOtherCostBeDeleted(AssignmentModel assignment, ActivityOtherCostItemModel otherCost)
        {
            // Deletion needs all four conditions. The line must not be estimated, must not be a
            // rental, and must not be a travel distance line handled by another engineer, and the
            // assignment must still be editable.
            if (!otherCost.IsEstimated && 
                otherCost.OtherCostType != OtherCost.CostType.Rental &&
                !IsTravelDistanceForOtherEmployee(otherCost) &&
                AssignmentBusinessRules.CanAssignmentBeEdited(assignment))
                return true;

            return false;
        }

        public static bool IsTravelDistanceForOtherEmployee(OtherCostModel otherCostModel)
        {
            // Returns true only when the PersonalTravelDistance feature is active, the line is
            // mileage travel, and HandledByCode is non-blank and differs from the current service
            // engineer id. For example, a mileage line carrying another engineer's code returns
            // true, while a blank HandledByCode returns false.
            if (Common.FeatureActive.Instance.IsActive("PersonalTravelDistance") &&
                otherCostModel?.OtherCostType == OtherCost.CostType.Travel &&
                otherCostModel?.OtherCostTravelType == OtherCost.TravelType.Mileage)
            {
                if (!String.IsNullOrWhiteSpace(otherCostModel?.HandledByCode))
                {
                    if (otherCostModel?.HandledByCode != AppCore.CompanyPreferences.ServiceEngineerId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsFrequencyApplicable(OtherCostModel otherCostModel)
        {
            // Frequency applies to cost types other than Other and Rental, and only when a
            // non-zero actual frequency is set. A null or 0 frequency returns false. The model
            // itself must not be null.
            if (otherCostModel.OtherCostType != OtherCost.CostType.Other && otherCostModel.OtherCostType != OtherCost.CostType.Rental && otherCostModel.ActualFrequency != null && otherCostModel.ActualFrequency != 0)
                return true;
            else
                return false;
        }

        public static string OtherCostLnString(OtherCost.CostType costType, OtherCost.TravelType travelType)
        {
            string LNString = "";

            // Travel splits by travel type into callout charge, distance or time codes. An
            // unmatched travel type and an unmatched cost type both yield the Unknown code.
            if (costType == OtherCost.CostType.Travel)
            {
                if (travelType == OtherCost.TravelType.CoutCharge)
                {
                    LNString = Utils.EnumToLnString(CostAndTravelType.TravelCalloutCharge);
                }
                else if (travelType == OtherCost.TravelType.Mileage)
                {
                    LNString = Utils.EnumToLnString(CostAndTravelType.TravelDistance);
                }
                else if (travelType == OtherCost.TravelType.Time)
                {
                    LNString = Utils.EnumToLnString(CostAndTravelType.TravelTime);
                }
                else
                {
                    LNString = Utils.EnumToLnString(CostAndTravelType.Unknown);
                }
            }
            else if (costType == OtherCost.CostType.Tool)
            {
                LNString = Utils.EnumToLnString(CostAndTravelType.Tool);
            }
            else if (costType == OtherCost.CostType.Other)
            {
                LNString = Utils.EnumToLnString(CostAndTravelType.Other);
            }
            else if (costType == OtherCost.CostType.Rental)
            {
                LNString = Utils.EnumToLnString(CostAndTravelType.Rental);
            }
            else
            {
                LNString = Utils.EnumToLnString(CostAndTravelType.Unknown);
            }

            return LNString;
        }

        public static List<Reference> GetCostTypeValues(AssignmentModel assignment)
        {
            List<Reference> otherCostValues = new List<Reference>();

            // The list always starts from the Other reference. Travel entries are added only when
            // the department allows travel lines in general and also allows that specific travel
            // kind.
            otherCostValues = Reference.GetReferenceList(CommonAppCore.References, "CostAndTravelType", false)
                                 .Where(x => x.Key == Utils.EnumToLnString(CostAndTravelType.Other)).ToList();

            if (AppCore.CompanyPreferences.IsCreatingTravelLinesAllowed(assignment.ServiceDepartmentCode))
            {
                if (AppCore.CompanyPreferences.IsCreatingTravelDistanceLinesAllowed(assignment.ServiceDepartmentCode))
                {
                    otherCostValues.AddRange(Reference.GetReferenceList(CommonAppCore.References, "CostAndTravelType", false)
                                            .Where(x => x.Key == Utils.EnumToLnString(CostAndTravelType.TravelDistance)));
                }

                if (AppCore.CompanyPreferences.IsCreatingTravelTimeLinesAllowed(assignment.ServiceDepartmentCode))
                {
                    otherCostValues.AddRange(Reference.GetReferenceList(CommonAppCore.References, "CostAndTravelType", false)
                                            .Where(x => x.Key == Utils.EnumToLnString(CostAndTravelType.TravelTime)));
                }

                if (AppCore.CompanyPreferences.IsCreatingCalloutLinesAllowed(assignment.ServiceDepartmentCode))
                {
                    otherCostValues.AddRange(Reference.GetReferenceList(CommonAppCore.References, "CostAndTravelType", false)
                                            .Where(x => x.Key == Utils.EnumToLnString(CostAndTravelType.TravelCalloutCharge)));
                }
            }

            // With more than one entry, the list is sorted by Value. For example, Other plus
            // TravelTime come back ordered by their Value text.
            if (otherCostValues.Count > 1)
            {
                otherCostValues = otherCostValues.OrderBy(x => x.Value).ToList();
            }
            return otherCostValues;
        }
    }
}
