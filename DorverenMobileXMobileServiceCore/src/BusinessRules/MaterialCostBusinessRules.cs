/*
 * Holds the static business rules for material cost lines. They decide which fields of a line can
 * be edited (source, item, serial number, lot, warehouse, deliver-to), whether a line can be
 * deleted or undone, which warehouse is the default, and what its derived quantities are. Most
 * edit checks call IsEditAllowed first and then narrow the result with the quantity calculators.
 * Those calculators stack: backend used adds the to-be-delivered quantity to the actual quantity
 * for some sources, possible backend adds local cumulative usage, total adds the to-change
 * quantity, and future total adds the used quantity. Allowed sources and destinations come from
 * AppCore company preferences, partly gated by feature flags. Local MaterialCost queries find
 * physical breakdown links and unconfirmed usage, and the alert helpers publish an Alert whose
 * callback publishes a ShowMessage with the same text.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    /// <summary>
    /// The members read app-wide state from AppCore, CommonAppCore and FeatureActive rather than
    /// taking it as arguments, so the same line can get a different answer after company
    /// preferences or feature flags change.
    /// </summary>
    public static class MaterialCostBusinessRules
	{
		#region Types
		/// <summary>
		/// Pairs the department and area warehouse codes, the same two service order level codes
		/// that GetDefaultWarehouseCode falls back to in its last steps.
		/// </summary>
		class ServiceOrderDefaultWarehouseResult : Model
		{
			public string DepartmentWarehouseCode { get; set; }

			public string AreaWarehouseCode { get; set; }
		}
		#endregion

		#region Public methods

		#region Refresh/edit

        /// <summary>
        /// Checks if item is editable
        /// </summary>
        /// <param name="materialCost">material cost</param>
        /// <returns></returns>
        public static bool IsEditAllowed(IValidatableMaterialCostModel materialCost)
        {
            bool result;
            // A rental line is read-only whatever its quantities or warehouse are, and every
            // Is...Enabled check below inherits this through its IsEditAllowed call.
            if (materialCost.Source == Entities.MaterialCostSource.FromRental)
            {
                result = false;
            }
            else
            {
                // An ordered line headed for the service car is locked as soon as the company
                // preference for ordering to the service car is off, including lines created while
                // it was still on.
                if (materialCost.DeliverOrderedMaterialTo == Entities.DeliverTo.ServiceCar && !IsDeliverToAllowed(Entities.DeliverTo.ServiceCar))
                {
                    result = false;
                }
                else
                {
                    // An authorized warehouse is enough on its own; otherwise the line stays
                    // editable only while its total used quantity is exactly zero. Example:
                    // unauthorized warehouse, actual quantity 2, local cumulative 0, to-change -2
                    // gives a total of 0, so the line is editable; with to-change 0 the total is 2
                    // and the line is locked.
                    result = materialCost.HasAuthorizedWarehouse || CalculateTotalUsedQuantity(materialCost) == 0;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks if source is editable
        /// </summary>
        /// <param name="materialCost">material cost</param>
        /// <returns></returns>
        public static bool IsSourceEnabled(IValidatableMaterialCostModel materialCost)
        {
            if (!IsEditAllowed(materialCost))
            {
                return false;
            }

            // Starts enabled, and each rule below can only switch it off. The rules never switch
            // it back on, so their order does not change the result.
            bool enabled = true;

            if (materialCost != null)
            {
                // Row is estimated info row
                if (materialCost.IsEstimated)
                {
                    enabled = false;
                }
                // Used quantity != 0 (cannot change source if there is saved/unsaved used quantity)
                if (CalculatePossibleBackendUsedQuantity(materialCost) != 0)
                {
                    // Uses the possible backend used quantity, which is backend plus local
                    // cumulative. The to-change quantity is not included, so a value pending only
                    // in ToChangeQuantityValue does not lock the source here.
                    enabled = false;
                }
				// source can never be changed
				if (materialCost.Source == MaterialCostSource.OnLocation || materialCost.Source == MaterialCostSource.FromRental)
				{
					enabled = false;
				}
				// Source group is Scrapped or Ordered
				if (materialCost.SourceGroup == MaterialCostSourceGroup.Scrapped || materialCost.SourceGroup == MaterialCostSourceGroup.Ordered)
				{
					enabled = false;
				}
			}

            return enabled;
        }

        /// <summary>
        /// Is source group in material sources editable
        /// </summary>
        /// <param name="sourceGroup">source group</param>
        /// <returns>boolean indicating whether the source group is editable</returns>
        public static bool IsMaterialSourceGroupAllowed(MaterialCostSourceGroup sourceGroup)
		{
            // A group is allowed when at least one of its member sources is allowed. A group with
            // no member sources gives false, because Any over an empty list is false.
            return ConvertMaterialCostSourceGroup(sourceGroup).Any(x => IsMaterialSourceAllowed(x));
        }

        /// <summary>
        /// Is source in material sources editable
        /// </summary>
        /// <param name="materialSource">source</param>
        /// <returns>boolean indicating whether the source is editable</returns>
        public static bool IsMaterialSourceAllowed(MaterialCostSource materialSource)
        {
            // With the MaterialSourceAuthorization feature off, every source is allowed and no
            // company preference is read.
            if (!FeatureActive.Instance.IsActive("MaterialSourceAuthorization"))
            {
                return true;
            }
            // Each case returns false only when its own company preference is off; breaking out of
            // the switch reaches the final return true.
            switch (materialSource)
            {
                case MaterialCostSource.FromCar:
                    if (!AppCore.CompanyPreferences.IsMaterialSourceFromCarAllowed)
                    {
                        return false;
                    }
                    break;
                case MaterialCostSource.FromCustInv:
                    if (!AppCore.CompanyPreferences.IsMaterialSourceFromCustomersInventoryAllowed)
                    {
                        return false;
                    }
                    break;
                case MaterialCostSource.LocalPurchase:
                    if (!AppCore.CompanyPreferences.IsMaterialSourceLocalPurchaseAllowed)
                    {
                        return false;
                    }
                    break;
                case MaterialCostSource.OnLocation:
                    if (!AppCore.CompanyPreferences.IsMaterialSourceOnLocationAllowed)
                    {
                        return false;
                    }
                    break;
                case MaterialCostSource.OnOrder:
                    // OnOrder has no preference of its own. It is allowed when at least one
                    // delivery destination, either location or service car, is allowed by
                    // IsDeliverToAllowed.
                    if (!IsDeliverToAllowed(DeliverTo.Location) && !IsDeliverToAllowed(DeliverTo.ServiceCar))
                    {
                        return false;
                    }
                    break;
                case MaterialCostSource.ReturnByCar:
                    if (!AppCore.CompanyPreferences.IsMaterialReturnByCarAllowed)
                    {
                        return false;
                    }
                    break;
                case MaterialCostSource.ReturnFromLocation:
                    if (!AppCore.CompanyPreferences.IsMaterialReturnFromLocationAllowed)
                    {
                        return false;
                    }
                    break;
                case MaterialCostSource.ToScrap:
                    if (!AppCore.CompanyPreferences.IsMaterialReturnToScrapAllowed)
                    {
                        return false;
                    }
                    break;
                case MaterialCostSource.FromRental:
                    if (!AppCore.CompanyPreferences.IsMaterialSourceFromRentalAllowed)
                    {
                        return false;
                    }
                    break;
                // Any source without its own case is allowed while the feature is on.
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Is deliver to allowed
        /// </summary>
        /// <param name="deliverTo">deliver to</param>
        /// <returns>boolean indicating whether deliver to is allowed</returns>
        public static bool IsDeliverToAllowed(DeliverTo deliverTo)
        {
            bool result = true;

            // Only ServiceCar and Location can be allowed, each by its own preference; any other
            // DeliverTo value falls into the default branch and gives false.
            switch (deliverTo)
            {
                case DeliverTo.ServiceCar:
                    if (!AppCore.CompanyPreferences.IsMaterialSourceOnOrderToServiceCarAllowed)
                    {
                        result = false;
                    }
                    break;
                case DeliverTo.Location:
                    if (!AppCore.CompanyPreferences.IsMaterialSourceOnOrderToLocationAllowed)
                    {
                        result = false;
                    }
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Checks if item is editable
        /// </summary>
        /// <param name="materialCost">material cost</param>
        /// <returns></returns>
        public static bool IsItemEnabled(IValidatableMaterialCostModel materialCost)
        {
            if (!IsEditAllowed(materialCost))
            {
                return false;
            }

            // Starts enabled; each of the two rules below can only disable it.
            bool enabled = true;

            if (materialCost != null)
            {
                // Actual/Unconfirmed quantity != 0
                if (CalculateActualQuantity(materialCost) != 0)
                {
                    // Any nonzero actual quantity, positive or negative, locks the item code,
                    // because booked quantity belongs to that item.
                    enabled = false;
                }
                // Material cost breakdown or used material with physical breakdown replacement
                if ((PhysicalBreakdownChangeActionModel(materialCost) == ChangeAction.Remove) && IsRemoveMaterialCostLineReplaced(CommonAppCore.DataConnection, materialCost.ServiceOrderCode, materialCost.MaterialCostLineNumber, null))
				{
					// Locks a returned or scrapped line in a physical breakdown (action Remove)
					// once another line of the same service order names this line number in
					// ReplacementFor. The database query runs only when the action is Remove,
					// because && short-circuits.
					enabled = false;
				}
			}

            return enabled;
        }

        /// <summary>
        /// Checks if serial number is editable
        /// </summary>
        /// <param name="materialCost">material cost</param>
        /// <returns></returns>
        public static bool IsSerialNumberEnabled(IValidatableMaterialCostModel materialCost)
        {
            if (!IsEditAllowed(materialCost))
            {
                return false;
            }

            // Starts enabled, and it stays enabled when no item code is set yet; all the narrowing
            // below applies only once ItemCode is nonblank.
            bool enabled = true;

            if (materialCost != null && !string.IsNullOrWhiteSpace(materialCost.ItemCode))
            {
                if (materialCost.IsSerialized)
                {
                    // Actual/Unconfirmed quantity != 0 and the saved serial number is not being edited
                    if (CalculateActualQuantity(materialCost) != 0 && (materialCost.Source != MaterialCostSource.OnLocation || !string.IsNullOrEmpty(materialCost.SerialNumberCode))
						&& !string.IsNullOrEmpty(materialCost.Property(nameof(materialCost.SerialNumberCode))?.GetOriginalValue()?.ToString()) && !((materialCost.DirtyFields ?? "").Split(';').Contains(nameof(materialCost.SerialNumberCode))))
                    {
                        // Locks only when all four conditions hold: the actual quantity is
                        // nonzero; the source is not OnLocation or a serial number is present; the
                        // original serial number value was nonempty; and SerialNumberCode is
                        // absent from DirtyFields, a semicolon-separated list of field names in
                        // which null counts as empty. Example: actual 1, source FromCar, original
                        // serial set and DirtyFields "Quantity;LotCode" gives locked; DirtyFields
                        // "SerialNumberCode" keeps it editable.
                        enabled = false;
                    }
                }
                else // SerialNumber is disabled if the code becomes empty and the material is not serialized
                {
                    enabled = false;
                }

				//material cost breakdown or used material with physical breakdown replacement
				if ((PhysicalBreakdownChangeActionModel(materialCost) == ChangeAction.Remove) && IsRemoveMaterialCostLineReplaced(CommonAppCore.DataConnection, materialCost.ServiceOrderCode, materialCost.MaterialCostLineNumber, null))
				{
					// Applies the same breakdown replacement rule as IsItemEnabled, checked after
					// the serialization rules, so it can disable a serial number that those rules
					// left enabled.
					enabled = false;
				}
			}

            return enabled;
        }

        /// <summary>
        /// Checks if lot is editable
        /// </summary>
        /// <param name="materialCost">material cost</param>
        /// <returns></returns>
        public static bool IsLotEnabled(IValidatableMaterialCostModel materialCost)
        {
            if (!IsEditAllowed(materialCost))
            {
                return false;
            }

            // Starts disabled, unlike the other field checks; only the matching cases below switch
            // it on.
            bool enabled = false;

            if (materialCost != null)
            {
                // Needs both lot control in use for the company and a lot-controlled item; failing
                // either leaves the lot disabled.
                if ( AppCore.CompanyPreferences.IsLotControlInUse && materialCost.IsLotControlled == true)
                {
                    // A serialized item whose serial number already carries a lot, in
                    // SerializedItemLotCode, keeps that lot fixed, so the switch is skipped.
                    if (!materialCost.IsSerialized || string.IsNullOrWhiteSpace(materialCost.SerializedItemLotCode))
                    {
                        // Scrapped lines never get an editable lot. Groups with no case here, such
                        // as Rented, fall out of the switch and stay disabled.
                        switch (materialCost.SourceGroup)
                        {
                            case MaterialCostSourceGroup.Scrapped:
                                break;
                            case MaterialCostSourceGroup.Used:
                                {
                                    DeliveryType defaultDeliveryType = materialCost.DefaultDeliveryType;
                                    // For the Used group, only a FromCar line whose default
                                    // delivery type is FromCar or FromWarh and that has no actual
                                    // quantity yet gets an editable lot.
                                    if (materialCost.Source == MaterialCostSource.FromCar
                                        && (defaultDeliveryType == DeliveryType.FromCar || defaultDeliveryType == DeliveryType.FromWarh)
                                        && CalculateActualQuantity(materialCost) == 0)
                                    {
                                        enabled = true;
                                    }
                                }
                                break;
                            case MaterialCostSourceGroup.Returned: 
                                // For the Returned group, any source qualifies as long as nothing
                                // has been booked as actual quantity.
                                if (CalculateActualQuantity(materialCost) == 0)
                                {
                                    enabled = true;
                                }
                                break;
                            case MaterialCostSourceGroup.Ordered:
                                DeliveryType defaultDel = materialCost.DefaultDeliveryType;
                                // For the Ordered group, only OnOrder lines whose default delivery
                                // type is not FromServInv qualify; actual quantity is not checked
                                // in this branch.
                                if (materialCost.Source == MaterialCostSource.OnOrder
                                    && defaultDel != DeliveryType.FromServInv)
                                {
                                    enabled = true;
                                }
                                break;
                        }
                    }
                }
            }

            return enabled;
        }

        /// <summary>
        /// Checks if warehouse is editable
        /// </summary>
        /// <param name="materialCost">material cost</param>
        /// <returns></returns>
        public static bool IsWarehouseEnabled(IValidatableMaterialCostModel materialCost)
        {
            if (!IsEditAllowed(materialCost))
            {
                return false;
            }

            // The rules form an else-if chain, so only the first matching reason is evaluated.
            // Every branch disables, so the order only decides whether the quantity calculation
            // runs.
            bool enabled = true;

            if (materialCost != null)
            {
                // Source is not set
                if (string.IsNullOrEmpty(materialCost.SourceString))
                {
                    // SourceString is tested rather than the Source enum, so a line with an empty
                    // textual source has a disabled warehouse picker.
                    enabled = false;
                }
                // Source is Auth. local purchase, from customer's inventory or on location
                else if (materialCost.Source == MaterialCostSource.LocalPurchase || materialCost.Source == MaterialCostSource.OnLocation
                    || materialCost.Source == MaterialCostSource.FromCustInv)
                {
                    enabled = false;
                }
                // Source is on order and it is not delivered to the service car
                else if (materialCost.Source == MaterialCostSource.OnOrder && materialCost.DeliverOrderedMaterialTo != Entities.DeliverTo.ServiceCar)
                {
                    // An OnOrder line takes a warehouse only when it is delivered to the service
                    // car, which matches GetWarehouses offering car warehouses for OnOrder.
                    enabled = false;
                }
                // Used quantity != 0
                else if (CalculatePossibleBackendUsedQuantity(materialCost) != 0)
                {
                    // Applies the same possible-backend-used rule as IsSourceEnabled, so booked or
                    // locally accumulated usage locks the warehouse.
                    enabled = false;
                }
            }

            return enabled;
        }

        /// <summary>
        /// Re-check if warehouse is the authorized warehouse for the warehouse code
        /// </summary>
        /// <param name="materialCost"></param>
        public static void RefreshHasAuthorizedWarehouse(IValidatableMaterialCostModel materialCost)
        {
            if (string.IsNullOrEmpty(materialCost.WarehouseCode))
            {
                // An empty warehouse counts as authorized, so a line without a warehouse passes
                // the HasAuthorizedWarehouse tests in IsEditAllowed and CanMaterialCostBeDeleted.
                materialCost.HasAuthorizedWarehouse = true;
                return;
            }

            // The list depends on the source: car warehouses for FromCar and OnOrder, authorized
            // warehouses for every other source.
            List<CodeDescriptionEntity> warehouses = GetWarehouses(materialCost.Source);

            // HasAuthorizedWarehouse is a stored flag set only here, by an exact, case-sensitive
            // code match. It must be refreshed after Source or WarehouseCode changes, or the edit
            // and delete checks read a stale value.
            materialCost.HasAuthorizedWarehouse = warehouses.Exists(x => x.Code == materialCost.WarehouseCode);
        }

        #endregion

        #region Defaulting

        /// <summary>
        /// Get default warehouse code
        /// </summary>
        /// <param name="itemDataByLevel"></param>
        /// <param name="serviceOrder"></param>
        /// <returns></returns>
        public static string GetDefaultWarehouseCode(ItemDataByLevel itemDataByLevel, ServiceOrder serviceOrder)
        {
            // Get warehouse from item/activity level and fallback value is serviceOrder.warehouse
            if (!string.IsNullOrWhiteSpace(itemDataByLevel.BusinessPartnerByOffice?.MaterialWarehouseCode))
            {
                // The first nonblank code wins, in this order: business partner by office,
                // business partner, office, item, then the service order's area and department
                // warehouses. Example: business partner codes blank, office "W1", item "W2" gives
                // "W1". itemDataByLevel must not be null, while serviceOrder may be null.
                return itemDataByLevel.BusinessPartnerByOffice.MaterialWarehouseCode;
            }
            if (!string.IsNullOrWhiteSpace(itemDataByLevel.BusinessPartner?.MaterialWarehouseCode))
            {
                return itemDataByLevel.BusinessPartner.MaterialWarehouseCode;
            }
            if (!string.IsNullOrWhiteSpace(itemDataByLevel.Office?.WarehouseCode))
            {
                return itemDataByLevel.Office.WarehouseCode;
            }
            // From this level on the test is IsNullOrEmpty, so a whitespace-only item or service
            // order code is returned as it is, while the three earlier levels skip whitespace.
            if (!string.IsNullOrEmpty(itemDataByLevel.Item?.WarehouseCode))
            {
                return itemDataByLevel.Item.WarehouseCode;
            }
            if (!string.IsNullOrEmpty(serviceOrder?.AreaWarehouseCode))
            {
                return serviceOrder.AreaWarehouseCode;
            }
            if (!string.IsNullOrEmpty(serviceOrder?.DepartmentWarehouseCode))
            {
                return serviceOrder.DepartmentWarehouseCode;
            }
            // Returns null when no level supplies a code.
            return null;
        }

        #endregion
        #region Get methods

        /// <summary>
        /// Get ownership values filter to only allow CompOwned and CustOwned
        /// </summary>
        /// <returns>ownership list</returns>
        public static List<Common.Localization.Reference> GetOwnershipValues()
        {
            // Loads the ItemOwnership reference list and keeps only the entries whose key equals
            // EnumToLnString of CompOwned or CustOwned, so no other ownership value reaches the
            // caller.
            return Common.Localization.Reference.GetReferenceList(CommonAppCore.References, "ItemOwnership", true)
                .Where(x => x.Key == Common.Utils.EnumToLnString(ItemOwnership.CompOwned) || x.Key == Common.Utils.EnumToLnString(ItemOwnership.CustOwned)).ToList();
        }

        /// <summary>
        /// Get warehouses for the warehouse picker
        /// </summary>
        public static List<CodeDescriptionEntity> GetWarehouses()
        {
            // Returns a new empty list on every call; RefreshHasAuthorizedWarehouse uses the
            // source-specific overload below.
            return new List<CodeDescriptionEntity>();
        }

        /// <summary>
        /// Get warehouses for the warehouse picker
        /// </summary>
        /// <returns>warehouses</returns>
        public static List<CodeDescriptionEntity> GetWarehouses(MaterialCostSource source)
        {
            // FromCar and OnOrder lines draw from AppCore.CarWarehousesCache; every other source
            // uses AppCore.AuthorizedWarehousesCache.
            if (source == MaterialCostSource.FromCar || source == MaterialCostSource.OnOrder)
            {
                return AppCore.CarWarehousesCache;
            }
            else
            {
                return AppCore.AuthorizedWarehousesCache;
            }
        }

        #endregion

        /// <summary>
        /// Checks whether a material cost item is deletable
        /// </summary>
        /// <param name="assignment">assignment containing the materialcost</param>
        /// <param name="materialCost">materialCost</param>
        /// <returns></returns>
        public static bool CanMaterialCostBeDeleted(AssignmentModel assignment, IValidatableMaterialCostModel materialCost)
        {
            // Each check below can only clear the result, and none resets it to true. All checks
            // run even after one has failed, so the breakdown query may run for a line that is
            // already undeletable.
            bool result = true;

            // Material warehouse is not authorized, so cannot delete as quantity will not rollback
            if (!materialCost.HasAuthorizedWarehouse)
            {
                result = false;
            }
            // Is rented
            if (materialCost.SourceGroup == MaterialCostSourceGroup.Rented)
            {
                result = false;
            }
            // Info line
            if (materialCost.IsEstimated || !AssignmentBusinessRules.CanAssignmentBeEdited(assignment))
            {
                // Deletion is also blocked whenever AssignmentBusinessRules says the containing
                // assignment cannot be edited, whatever the line itself allows.
                result = false;
            }

			//material cost breakdown or used material with physical breakdown replacement
			if ((PhysicalBreakdownChangeActionModel(materialCost) == ChangeAction.Remove) && IsRemoveMaterialCostLineReplaced(CommonAppCore.DataConnection, materialCost.ServiceOrderCode, materialCost.MaterialCostLineNumber, null))
			{
				// Applies the same replaced-breakdown rule as the edit checks: a Remove line that
				// another line names in ReplacementFor cannot be deleted.
				result = false;
			}

			if (!IsMaterialSourceAllowed(materialCost.Source))
            {
                // While the MaterialSourceAuthorization feature is on, existing lines of a source
                // that the company preferences now disallow become undeletable.
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Checks whether the materialcost item can undo or not
        /// </summary>
        /// <param name="dataconnection"></param>
        /// <param name="materialCostModel"></param>
        /// <param name="assignmentModel"></param>
        /// <returns></returns>
        public static bool CanMaterialCostBeUndone(IDataConnection dataconnection, MaterialCostModel materialCostModel, AssignmentModel assignmentModel)
        {
            bool result = false;

            // Requires an editable assignment first; CanbeUndone and its history lookup run only
            // in that case.
            if (AssignmentBusinessRules.CanAssignmentBeEdited(assignmentModel))
            {
                if (CanbeUndone(dataconnection, materialCostModel))
                    result = true;
            }

            return result;
        }

        /// <summary>
        /// Checks whether the materialcost item can undo or not
        /// </summary>
        /// <param name="dataconnection"></param>
        /// <param name="materialCostModel"></param>
        /// <returns></returns>
        private static bool CanbeUndone(IDataConnection dataconnection, MaterialCostModel materialCostModel)
        {
            // Both conditions are needed: a line number below CommonAppCore.LOCAL_KEY_OFFSET and
            // an entity history record for "MaterialCost" with this Pk. Lines numbered at or above
            // the offset never qualify, and the history lookup is skipped for them.
            if (materialCostModel.MaterialCostLineNumber < CommonAppCore.LOCAL_KEY_OFFSET
             && BaseClassInstances.GetEntityHistoryIdentifyingInfo(dataconnection, "MaterialCost", materialCostModel.Pk) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// calculates current/unsaved actual quantity; is the sum of all the actual quantities loaded from server (actual + complaint + unconfirmed used)
        /// </summary>
        /// <param name="materialCost"></param>
        /// <returns></returns>
        public static double CalculateActualQuantity(IValidatableMaterialCostModel materialCost)
        {
            // A null actual quantity counts as 0, which is what the many "!= 0" and "== 0" tests
            // in this class compare against.
            return materialCost.ActualQuantityValue ?? 0;
        }

        /// <summary>
        /// calculates backend used quantity on material cost. used quantity on external rows = actual quantity + to be delivered quantity. We treat used quantity as
        /// ActualQuantity + ToBeDeliveredQuantity based on that formula user can see to be backorderd quantity in the used quantity field.
        /// </summary>
        /// <param name="materialCost"></param>
        /// <returns></returns>
        public static double CalculateBackendUsedQuantity(IValidatableMaterialCostModel materialCost)
        {
            double used = materialCost.ActualQuantityValue ?? 0;
            MaterialCostSourceGroup mcSource = ConvertMaterialCostSource(materialCost.Source);
            // Adds the to-be-delivered quantity for the Scrapped and Returned groups and for the
            // FromCar source. Example: FromCar, actual 3, to be delivered 2 gives 5; a source
            // whose group is neither Scrapped nor Returned and that is not FromCar gives 3 with
            // the same numbers.
            if (mcSource == MaterialCostSourceGroup.Scrapped || mcSource == MaterialCostSourceGroup.Returned
                || materialCost.Source == MaterialCostSource.FromCar)
            {
                used += materialCost.ToBeDeliveredQuantityValue ?? 0;
            }
            return used;
        }

        /// <summary>
        /// calculates possible backend used quantity; (backendUsed + localCumulativeUsedQuantity)
        /// </summary>
        /// <param name="materialCost"></param>
        /// <returns></returns>
        public static double CalculatePossibleBackendUsedQuantity(IValidatableMaterialCostModel materialCost)
        {
            // Example: backend used 5 plus local cumulative -1 gives 4; a null local cumulative
            // counts as 0 and gives 5.
            return CalculateBackendUsedQuantity(materialCost) + (materialCost.LocalCumulativeUsedQuantityValue ?? 0);
        }
        
        /// <summary>
        /// calculates total used quantity; (backendUsed + localCumulativeUsedQuantity + toChangeQuantity)
        /// </summary>
        /// <param name="materialCost"></param>
        /// <returns></returns>
        public static double CalculateTotalUsedQuantity(IValidatableMaterialCostModel materialCost)
        {
            // Continuing the example: possible backend 4 plus to-change 2 gives a total of 6.
            // IsEditAllowed and AlertIfNoInventory both test this total.
            return CalculatePossibleBackendUsedQuantity(materialCost) + (materialCost.ToChangeQuantityValue ?? 0);
        }

        /// <summary>
        /// calculates future total used quantity, the expected used quantity after all edited amounts has been saved (backend used, future complaint, future unconfirmed used)
        /// </summary>
        /// <param name="materialCost"></param>
        /// <returns></returns>
        public static double CalculateFutureTotalUsedQuantity(IValidatableMaterialCostModel materialCost)
        {
            // Continuing the example: total 6 plus used quantity 1 gives a future total of 7; a
            // null used quantity adds nothing.
            return CalculateTotalUsedQuantity(materialCost) + (materialCost.UsedQuantityValue ?? 0);
        }

        /// <summary>
        /// convert materia cost source to material cost source group (mob 8150)
        /// </summary>
        /// <param name="materialCostSource"></param>
        /// <returns></returns>
        public static MaterialCostSourceGroup ConvertMaterialCostSource(MaterialCostSource materialCostSource)
        {
            // Integer division drops the ones digit, so sources are grouped by their tens.
            // Example: a source with underlying value 23 gives 23 / 10 = 2, then 2 * 10 = 20, the
            // group value for every source from 20 to 29.
            int result = ((int)materialCostSource) / 10 * 10;
            // The cast does not validate, so a tens value with no named group member still comes
            // back as an unnamed MaterialCostSourceGroup value.
            return (MaterialCostSourceGroup)result;
        }

        /// <summary>
        /// Convert material cost source group to list of material cost source
        /// </summary>
        /// <param name="materialCostSourceGroup"></param>
        /// <returns></returns>
        public static List<MaterialCostSource> ConvertMaterialCostSourceGroup(MaterialCostSourceGroup materialCostSourceGroup)
        {
            List<MaterialCostSource> materialCostSources = new List<MaterialCostSource>();
            // Goes through every defined MaterialCostSource value and keeps those whose tens value
            // matches the group, making this the inverse of ConvertMaterialCostSource.
            foreach (MaterialCostSource materialCostSource in Enum.GetValues(typeof(MaterialCostSource)))
            {
                if (ConvertMaterialCostSource(materialCostSource) == materialCostSourceGroup)
                {
                    materialCostSources.Add(materialCostSource);
                }
            }

            // Returns an empty list when no source maps to the group, which
            // IsMaterialSourceGroupAllowed then treats as not allowed.
            return materialCostSources;
        }

        /// <summary>
        /// Check if to change the dilver to is enabled, see cluster 09 comment part E, Note 14
        /// </summary>
        /// <param name="materialCost">material cost model</param>
        /// <returns></returns>
        public static bool IsDelivertoEnabled(IValidatableMaterialCostModel materialCost)
        {
            // See S8406 business rule change 2
            // Only when item/service was ordered
            if (materialCost.SourceGroup != MaterialCostSourceGroup.Ordered)
            {
                // Only lines in the Ordered group can have their destination changed.
                return false;
            }

            // Neither allready delivered nor received/shipped yet
            if (!CanChangeOrderedMaterialDestination(materialCost))
            {
                return false;
            }

            if (!IsDeliverToAllowed(DeliverTo.ServiceCar))
            {
                // Only the service car preference is consulted here; the location preference does
                // not enable the switch.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Indicates if user can still change the destination of an ordered item or service.
        /// from Dorveren.FSM_MobileWorkerManager_Java, but changed  rule  that the item or service has not been received/shipped
        /// </summary>
        /// <param name="materialCostModel">material cost model</param>
        /// <returns></returns>
        public static bool CanChangeOrderedMaterialDestination(IValidatableMaterialCostModel materialCostModel)
        {
            bool result;
            // If record doesn't exists anymore, or has an invalid state, ignore calculation, as result won't be used in all cases
            if (materialCostModel.State != UpdatableEntityState.New)
            {
                // Only lines still in the New state qualify; any other state returns false without
                // touching the database.
                result = false;
            }
            else if (MaterialCost.MaterialCostDeleteModel.GetLocalDeletionList(CommonAppCore.DataConnection, materialCostModel.Pk)?.FirstOrDefault()?.HasBeenSynced ?? false)
            {
                // Is the backend change of the destination blocked by a pending backend delete action?
                result = false;
            }
            else
            {
                // Reached when the line is New and either there is no local deletion list or
                // entry, or the first entry has not been synced yet. Only that first entry is
                // examined, and a missing one counts as not synced through ?? false.
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Retrieves the physical breakdown action that the cost line change represents
        /// </summary>
        /// <param name="materialCost">material cost item</param>
        /// <returns>physical breakdown action</returns>
        public static ChangeAction PhysicalBreakdownChangeActionEntity(MaterialCost materialCost)
        {
            if (materialCost == null)
            {
              // A null entity yields None, so callers can pass lookups that found nothing.
              return ChangeAction.None;
            }

            return PhysicalBreakdownChangeAction(materialCost.ParentSerialNumber, materialCost.Source, materialCost.ReplacementFor);
        }

        /// <summary>
        /// Gives the same result as the entity version but reads a model; the edit and delete
        /// checks in this class use this form.
        /// </summary>
        public static ChangeAction PhysicalBreakdownChangeActionModel(IValidatableMaterialCostModel materialCost)
        {
            if (materialCost == null)
            {
                return ChangeAction.None;
            }

            return PhysicalBreakdownChangeAction(materialCost.ParentSerialNumber, materialCost.Source, materialCost.ReplacementFor);
        }

        /// <summary>
        /// A line without a parent serial number is not part of a breakdown. Used with
        /// ReplacementFor above 0 gives Replace, Returned or Scrapped gives Remove, and Used with 0
        /// gives Install. Anything else, including Used with a negative ReplacementFor, gives None.
        /// Example: parent serial set, source in the Used group, ReplacementFor 7 gives Replace.
        /// </summary>
        private static ChangeAction PhysicalBreakdownChangeAction(string parentSerialNumber, MaterialCostSource source, int replacementFor)
        {
            if (string.IsNullOrEmpty(parentSerialNumber))
            {
                return ChangeAction.None;
            }

            MaterialCostSourceGroup sourceGroup = ConvertMaterialCostSource(source);

            //used ... is replaced by others
            if (sourceGroup == MaterialCostSourceGroup.Used && replacementFor > 0)
            {
                return ChangeAction.Replace;
            }

            //returned, scrap
            if (sourceGroup == MaterialCostSourceGroup.Returned || sourceGroup == MaterialCostSourceGroup.Scrapped)
            {
                return ChangeAction.Remove;
            }

            // Used & no replacementFor indicates a new add/install of an item into the parent
            if (sourceGroup == MaterialCostSourceGroup.Used
                && replacementFor == 0)
            {
                return ChangeAction.Install;
            }

            return ChangeAction.None;
        }

        /// <summary>
        /// True when some line of the same service order names materialCostLineNumber in its
        /// ReplacementFor, optionally ignoring one line number.
        /// </summary>
        public static bool IsRemoveMaterialCostLineReplaced(IDataConnection dataConnection, string serviceOrderCode, int materialCostLineNumber, int? excludeMaterialCostLineNumber = null)
        {
            return GetRemoveMaterialCostLineReplacedLine(dataConnection, serviceOrderCode, materialCostLineNumber, excludeMaterialCostLineNumber) != null;
        }

        public static MaterialCost GetRemoveMaterialCostLineReplacedLine(IDataConnection dataConnection, string serviceOrderCode, int materialCostLineNumber, int? excludeMaterialCostLineNumber = null)
        {
            // Selects only the Pk column, so the other fields of the returned MaterialCost are not
            // read from the row. The ?3 clause is added only when an exclusion is given, matching
            // the argument count passed below.
            string queryStatement = "SELECT MCT.Pk "
                 + " FROM MaterialCost AS MCT "
                 + " WHERE MCT.ServiceOrderCode = ?1 AND MCT.ReplacementFor = ?2 "
                 + (excludeMaterialCostLineNumber.HasValue ? "AND MCT.MaterialCostLineNumber <> ?3 " : "");
            List<MaterialCost> materialCosts;

            if (excludeMaterialCostLineNumber.HasValue)
            {
                materialCosts = dataConnection.Query<MaterialCost>(queryStatement, serviceOrderCode, materialCostLineNumber, excludeMaterialCostLineNumber.Value);
            }
            else
            {
                materialCosts = dataConnection.Query<MaterialCost>(queryStatement, serviceOrderCode, materialCostLineNumber);
            }

            // Returns the first match or null. The query has no ORDER BY, so when several lines
            // match, it does not fix which one comes back.
            return materialCosts.FirstOrDefault();
        }

        /// <summary>
        /// Finds a line on the service order for this item and serial number that sits inside a
        /// physical breakdown, that is, one with a nonblank ParentItem and ParentSerialNumber.
        /// </summary>
        public static MaterialCost GetSerializedItemMaterialCostForServiceOrderPhysicalBreakdownChange(IDataConnection connection, 
            string serviceOrder, string itemCode, string serialNumber, List<MaterialCostSource> materialCostSources = null, int? excludeMaterialCostLineNumber = null)
        {
            // A blank item code or serial number returns null without querying.
            if (string.IsNullOrEmpty(itemCode) || string.IsNullOrEmpty(serialNumber))
            {
                return null;
            }

            string queryStatement = "SELECT MCT.* "
                                    + "FROM MaterialCost AS MCT "
                                    + "WHERE MCT.ServiceOrderCode = ?1 "
                                    + "AND COALESCE(MCT.ParentItem,'') <> '' "
                                    + "AND COALESCE(MCT.ParentSerialNumber,'') <> '' "
                                    + "AND MCT.ItemCode = ?2 "
                                    + "AND MCT.SerialNumberCode = ?3 "
                                    + (excludeMaterialCostLineNumber.HasValue ? "AND MCT.MaterialCostLineNumber <> ?4 " : "");

            // A null source list means no source filter at all, while an empty list returns null,
            // meaning that no line can match.
            if (materialCostSources != null)
            {
                if (materialCostSources.Count == 0)
                {
                    return null;
                }
                // Builds an OR chain of inlined source literals. Example: two sources give " AND (
                // MCT.Source = '<first>' OR MCT.Source = '<second>' ) ".
                string sourcesFilter = " AND (";
                for (int i = 0; i < materialCostSources.Count; i++)
                {
                    if (i == 0)
                    {
                        sourcesFilter += " MCT.Source = '" + Dorveren.MobileX.Common.Utils.EnumToLnString(materialCostSources[i]) + "' ";
                    }
                    else
                    {
                        sourcesFilter += " OR MCT.Source = '" + Dorveren.MobileX.Common.Utils.EnumToLnString(materialCostSources[i]) + "' ";
                    }
                }

                sourcesFilter += ") ";

                // Appended after the optional ?4 clause; because it holds literals and no
                // placeholders, the parameter numbering stays the same.
                queryStatement += sourcesFilter;
            }
            
            MaterialCost materialCost = null;
            // The argument list must match the ?4 placeholder, so the query is called with or
            // without the exclusion value depending on whether it was supplied.
            if (!excludeMaterialCostLineNumber.HasValue)
            {
                materialCost = connection.Query<MaterialCost>(queryStatement, serviceOrder, itemCode, serialNumber).FirstOrDefault();
            }
            else
            {
                materialCost = connection.Query<MaterialCost>(queryStatement, serviceOrder, itemCode, serialNumber, excludeMaterialCostLineNumber).FirstOrDefault();
            }

            return materialCost;
        }

        /// <summary>
        /// Checks whether the service order already has a line under the given parent item and
        /// serial that has no position (null or 0), the given item code, no serial number and the
        /// same lot.
        /// </summary>
        public static bool ExistsNonLinkedAnonymousItemAndLotForServiceOrderParentPhysicalBreakdown(IDataConnection connection,
            string serviceOrder, string parentItem, string parentSerialNumber, string itemCode, string lotcode, int? excludeMaterialCostLineNumber = null)
        {
            // COALESCE on both sides makes a null lot code match lines whose LotCode is null or
            // empty. The ?6 clause is added only when an exclusion is given, and LIMIT 1 stops at
            // the first hit.
            string queryStatement = "SELECT MCT.Pk " + 
                                    " FROM MaterialCost AS MCT " + 
                                    " WHERE MCT.ServiceOrderCode = ?1 " + 
                                    " AND MCT.ParentItem = ?2 " + 
                                    " AND MCT.ParentSerialNumber = ?3 " + 
                                    " AND COALESCE(MCT.Position,0) = 0 " +
                                    " AND MCT.ItemCode = ?4 " + 
                                    " AND COALESCE(MCT.SerialNumberCode,'') = '' " + 
                                    " AND COALESCE(MCT.LotCode,'') = COALESCE(?5,'') " + 
                                    (excludeMaterialCostLineNumber.HasValue ? "AND MCT.MaterialCostLineNumber <> ?6 " : "") + 
                                    " LIMIT 1";

            MaterialCost materialCost = null;

            materialCost = excludeMaterialCostLineNumber.HasValue
                ? connection.Query<MaterialCost>(queryStatement, serviceOrder, parentItem, parentSerialNumber, itemCode, lotcode, excludeMaterialCostLineNumber).FirstOrDefault()
                : connection.Query<MaterialCost>(queryStatement, serviceOrder, parentItem, parentSerialNumber, itemCode, lotcode).FirstOrDefault();

            return materialCost != null;
        }

        /// <summary>
        /// Retrieves the assignment item model and physical breakdown change model for a change
        /// </summary>
        /// <param name="serviceOrderActivity">service order activity</param>
        /// <param name="physicalBreakdownItemViewModel">physical breakdown item viewmodel</param>
        /// <param name="physicalBreakdownChange">physicalbreakdownchange model</param>
        /// <param name="callBack">callback to execute</param>
        public static void RetrieveServiceOrderContextModels(IAssignmentKey serviceOrderActivity,
            PhysicalBreakdownListItemViewModel physicalBreakdownItemViewModel, MaterialCostPhysicalBreakdownChangeArgs physicalBreakdownChange, Action<MaterialCostPhysicalBreakdownChangeArgs> callBack)
        {
            // Queues a named job: BeginRetrieveServiceOrderContextModels fills the args, and the
            // completion delegate hands them to callBack when one is given. With no callback, the
            // job still runs but its result is dropped.
            CommonAppCore.JobQueue.AddJob(
                "RetrieveServiceOrderContextModels",
                (JobResult<MaterialCostPhysicalBreakdownChangeArgs> x) => BeginRetrieveServiceOrderContextModels(x, serviceOrderActivity, physicalBreakdownItemViewModel, physicalBreakdownChange),
                (JobResult<MaterialCostPhysicalBreakdownChangeArgs> r) =>
                {
                    if (callBack != null)
                    {
                        callBack(r.Value);
                    }
                },
                "Assignment", "MaterialCost");
        }

        private static JobResult<MaterialCostPhysicalBreakdownChangeArgs> BeginRetrieveServiceOrderContextModels(JobResult<MaterialCostPhysicalBreakdownChangeArgs> jobResult, 
            IAssignmentKey serviceOrderActivity, PhysicalBreakdownListItemViewModel physicalBreakdownItemViewModel, MaterialCostPhysicalBreakdownChangeArgs physicalBreakdownChange)
        {
            // The assignment is loaded before anything else, so the callback receives Assignment
            // even when no material cost change gets mapped.
            physicalBreakdownChange.Assignment = AssignmentModel.GetAssignmentModel(CommonAppCore.DataConnection, serviceOrderActivity);

            if (physicalBreakdownItemViewModel?.ModelInstance.MaterialCostChanges != null && physicalBreakdownItemViewModel.ModelInstance.MaterialCostChanges.Count > 0)
            {
                // Skipped for an Install that adds to the parent (AddTo true); every other case
                // looks for the related material cost lines.
                if (physicalBreakdownChange.ChangeAction != ChangeAction.Install || !physicalBreakdownChange.AddTo)
                {
                    foreach (PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange mc in physicalBreakdownItemViewModel.ModelInstance.MaterialCostChanges)
                    {
                        ChangeAction changeAction = PhysicalBreakdownChangeActionEntity(mc);
                        // Only changes with a real breakdown action that belong to this activity's
                        // service order get an item view model.
                        if (changeAction != ChangeAction.None && serviceOrderActivity.ServiceOrderCode == mc.ServiceOrderCode)
                        {
                            ActivityMaterialCostItemViewModel itemViewModel = ActivityMaterialCostItemViewModel.GetMaterialCostItemViewModel(mc.ServiceOrderCode,
                                                                        mc.ActivityLineNumber, mc.MaterialCostLineNumber);
                            physicalBreakdownChange.SetItemViewModel(changeAction, itemViewModel);
                        }
                    }
                    if (physicalBreakdownChange.GetItemViewModel() != null)
                    {
                        // The args' SourceGroup is derived from the source of the item view model
                        // that was set, using the tens grouping of ConvertMaterialCostSource.
                        physicalBreakdownChange.SourceGroup = BusinessRules.MaterialCostBusinessRules.ConvertMaterialCostSource(physicalBreakdownChange.GetItemViewModel().ModelInstance.Source);
                    }
                }
            }

            // Always returns the same args object it received, filled or not.
            jobResult.Value = physicalBreakdownChange;
            return jobResult;
        }

        public static string GetPhysicalBreakdownChangeLabel(ChangeAction changeAction, MaterialCostSourceGroup materialCostSourceGroup, bool edit)
        {
            string labelKey;

            // A Remove label gets a suffix naming the kind of removal. Example: Remove, Returned
            // and edit false gives "<remove label> (<ReturnMaterial item text>)".
            if (changeAction == ChangeAction.Remove)
            {
                // The edit variant uses the enum label key built with the "edit" qualifier; both
                // keys are looked up in the PhysicalBreakdownChangeAction group.
                labelKey = edit ?
                    Common.Utils.GetEnumLabelKey((ChangeAction.Remove), "edit") :
                    Common.Utils.GetEnumLabelKey((ChangeAction.Remove));

                string suffixKey = null;

                // Only the Returned and Scrapped groups set a suffix key.
                switch (materialCostSourceGroup)
                {
                    case MaterialCostSourceGroup.Returned:
                        suffixKey = "ReturnMaterial";
                        break;
                    case MaterialCostSourceGroup.Scrapped:
                        suffixKey = "ScrapMaterial";
                        break;
                }

                return string.Format(
                    "{0} ({1})"
                    , CommonAppCore.LabelDictionary[labelKey, "PhysicalBreakdownChangeAction"].LabelText
                    , CommonAppCore.LabelDictionary[suffixKey].ItemText);
            }
            else
            {
                // Every action other than Remove gets its plain label, with no suffix.
                labelKey = edit ? Common.Utils.GetEnumLabelKey(changeAction, "edit") : Common.Utils.GetEnumLabelKey(changeAction);
                return CommonAppCore.LabelDictionary[labelKey, "PhysicalBreakdownChangeAction"].LabelText;
            }
        }

        /// <summary>
        /// Checks if unconfirmed used material exists for ServiceOrder / Activity / Item
        /// </summary>
        /// <param name="materialCost"></param>
        /// <returns></returns>
        public static bool IsUnconfirmedUsedMaterial(IValidatableMaterialCostModel materialCost, bool usedQuantityChangedAlready)
        {
            // Narrows the check to this one line by passing its service order, activity line
            // number and material cost line number to the private query.
            return UnconfirmedUsedMaterialsExists(CommonAppCore.DataConnection, materialCost.ServiceOrderCode, materialCost.ActivityLineNumber, materialCost.MaterialCostLineNumber);
        }

        public static bool UnconfirmedUsedMaterialsExists(IDataConnection connection, string serviceOrder, int activityLineNumber)
        {
            // Passes 0 as the material line, so every line of the activity is searched.
            return UnconfirmedUsedMaterialsExists(connection, serviceOrder, activityLineNumber, 0);
        }

        private static bool UnconfirmedUsedMaterialsExists(IDataConnection connection, string serviceOrder, int activityLineNumber = 0, int materialLine = 0)
        {
            // Matches estimated lines with no HandledByCode whose delivery type and source form
            // one of three pairs: FromWarh with FromCar, ToWarh with ReturnByCar, or ToWarh with
            // ReturnFromLocation. ActivityLineNumber is always bound to ?2 and is also inlined as
            // a literal when positive; the material line is inlined only when positive.
            string queryStatement = "SELECT MCT.Pk " + 
                " FROM MaterialCost AS MCT " + 
                " WHERE MCT.ServiceOrderCode = ?1 "+ 
                " AND MCT.ActivityLineNumber = ?2" + 
                    (activityLineNumber > 0 ? " AND MCT.ActivityLineNumber = '"+ activityLineNumber.ToString() + "'" : "") +
                    (materialLine > 0 ? " AND MCT.MaterialCostLineNumber = '" + materialLine.ToString() + "'" : "") +
                " AND MCT.IsEstimated " +
                " AND COALESCE(MCT.HandledByCode, '') = '' " +
                " AND ((MCT.DeliveryType = '" + Common.Utils.EnumToLnString(DeliveryType.FromWarh) + 
                        "' AND MCT.Source = '" + Common.Utils.EnumToLnString(MaterialCostSource.FromCar) + 
                    "') OR (MCT.DeliveryType = '" + Common.Utils.EnumToLnString(DeliveryType.ToWarh) + 
                        "' AND MCT.Source = '" + Common.Utils.EnumToLnString(MaterialCostSource.ReturnByCar) + 
                    "') OR (MCT.DeliveryType = '" + Common.Utils.EnumToLnString(DeliveryType.ToWarh) + 
                        "' AND MCT.Source = '" + Common.Utils.EnumToLnString(MaterialCostSource.ReturnFromLocation) + 
                "')) " +
                " LIMIT 1";

            MaterialCost materialCost = null;

            // Only the service order and activity line number are bound as parameters; the other
            // filters are already part of the SQL text.
            materialCost = connection.Query<MaterialCost>(queryStatement, serviceOrder, activityLineNumber).FirstOrDefault();

            if (materialCost != null)
                return true;
            else
                return false;
        }

        public static void AlertIfNoSerialNumberFilledIfUsedFromCar(IValidatableMaterialCostModel modelInstance, string itemDisplayText, bool returnMaterial)
        {
            // Returns do nothing here; only a FromCar line that is being used is checked.
            if (!returnMaterial)
            {
                if (modelInstance != null && modelInstance.Source == Entities.MaterialCostSource.FromCar)
                {
                    if (modelInstance.IsSerialized && string.IsNullOrWhiteSpace(modelInstance.SerialNumberCode))
                    {
                        // A serialized FromCar line with a blank serial number publishes an Alert,
                        // and its callback publishes a ShowMessage with the same
                        // SerialNumberIsNotFilled text for the item.
                        CommonAppCore.EventBus.Publish(new Alert(modelInstance, CommonAppCore.MessageDictionary["SerialNumberIsNotFilled", (itemDisplayText)], null, x =>
                            CommonAppCore.EventBus.Publish(new ShowMessage(modelInstance, CommonAppCore.MessageDictionary["SerialNumberIsNotFilled", (itemDisplayText)], null)
                            )));
                    }
                }
            }
        }

        public static void AlertIfNoLotFilledIfUsedFromCar(IValidatableMaterialCostModel modelInstance, string itemDisplayText, bool returnMaterial)
        {
            if (!returnMaterial)
            {
                if (modelInstance != null && modelInstance.Source == Entities.MaterialCostSource.FromCar)
                {
                    if (modelInstance.IsLotControlled && string.IsNullOrWhiteSpace(modelInstance.LotCode))
                    {
                        // Mirrors the serial number alert for lots: a lot-controlled FromCar line
                        // with a blank LotCode triggers LotIsNotFilledForMaterial.
                        CommonAppCore.EventBus.Publish(new Alert(modelInstance, CommonAppCore.MessageDictionary["LotIsNotFilledForMaterial", (itemDisplayText)], null, x =>
                            CommonAppCore.EventBus.Publish(new ShowMessage(modelInstance, CommonAppCore.MessageDictionary["LotIsNotFilledForMaterial", (itemDisplayText)], null)
                            )));
                    }
                }
            }
        }

        public static void AlertIfNoInventory(IValidatableMaterialCostModel modelInstance)
        {
            // Both the CheckInventoryOfUsedMaterial and WarehouseItemInventory features must be
            // on, or no inventory check runs.
            if (!FeatureActive.Instance.IsActive("CheckInventoryOfUsedMaterial") || !FeatureActive.Instance.IsActive("WarehouseItemInventory"))
            {
                return;//no predict inventory
            }
            // Checks only FromCar lines that do not have delivery type FromServInv, with both
            // warehouse and item set and a total used quantity above 0. A zero or negative total
            // returns without querying.
            if (modelInstance == null || modelInstance.Source != MaterialCostSource.FromCar || modelInstance.DeliveryType == DeliveryType.FromServInv ||
                string.IsNullOrWhiteSpace(modelInstance.WarehouseCode) || string.IsNullOrWhiteSpace(modelInstance.ItemCode) || CalculateTotalUsedQuantity(modelInstance) <= 0)
            {
                return;//no need to predict
            }

            if (!InventoryByWarehouseListItemModel.InventoryAvailableForWarehouseItem(CommonAppCore.DataConnection, modelInstance.WarehouseCode, modelInstance.ItemCode))
            {    
                // Alerts when no inventory is recorded for this warehouse and item. The item code
                // is trimmed in the message but the warehouse code is not, and the Alert is given
                // the OK label text while the follow-up ShowMessage repeats the message.
                CommonAppCore.EventBus.Publish(new Alert(modelInstance, CommonAppCore.MessageDictionary["NoInventoryAvailableForWarehouseItem", (modelInstance.WarehouseCode), (modelInstance.ItemCode.Trim())], CommonAppCore.LabelDictionary["OK"].LabelText, x =>
                    CommonAppCore.EventBus.Publish(new ShowMessage(modelInstance, CommonAppCore.MessageDictionary["NoInventoryAvailableForWarehouseItem", (modelInstance.WarehouseCode), (modelInstance.ItemCode.Trim())], null) ))
                );
            }
        }
        #endregion
    }
}
