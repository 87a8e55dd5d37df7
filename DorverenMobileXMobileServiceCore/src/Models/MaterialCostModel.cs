/*
 * Stores a material cost line for a service order activity, adding extra property-bag values on
 * top of the inherited MaterialCost record, and guards every write through the static Insert and
 * Update paths. Insert first checks that the owning activity exists. It then fills the site,
 * validates, and inserts a MaterialCost built from the model. Update snapshots the model, applies
 * derived values in AddCustomChanges, validates, and then copies only the dirty values onto the
 * row read back by primary key. Validate clears and rebuilds the model's errors, and both paths
 * skip the database write when it returns WriteState.NotValid. After a successful write, each path
 * calls UpdateOriginalValues so later dirty checks start from the saved state.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Each property below reads and writes a named slot in the inherited property bag through
    /// GetValue/SetValue or GetEnum/SetEnum. The slot name string, not the C# property name, is the
    /// key that IsDirty(name) calls and PropertyBag lookups use. The write paths and Validate work
    /// on the model through IValidatableMaterialCostModel.
    /// </summary>
    public class MaterialCostModel : MaterialCost, IValidatableMaterialCostModel
    {
        /// <summary>
        /// SourceGroupString and SourceGroup share the "SourceGroup" slot, so setting either
        /// changes what the other returns. The string form is bound to the SQLite column of that
        /// name. The enum form is ignored by SQLite and converts through GetEnum/SetEnum.
        /// </summary>
        [SQLite.Column("SourceGroup")]
        public String SourceGroupString
        {
            get { return GetValue<String>("SourceGroup"); }
            set { SetValue<String>("SourceGroup", value); }
        }

        [SQLite.Ignore]
        public MaterialCostSourceGroup SourceGroup
        {
            get { return GetEnum<MaterialCostSourceGroup>("SourceGroup"); }
            set { SetEnum<MaterialCostSourceGroup>("SourceGroup", value); }
        }

        public Boolean IsSerialized
        {
            get { return GetValue<Boolean>("IsSerialized"); }
            set { SetValue<Boolean>("IsSerialized", value); }
        }

        public Boolean IsLotControlled
        {
            get { return GetValue<Boolean>("IsLotControlled"); }
            set { SetValue<Boolean>("IsLotControlled", value); }
        }

        public String SerializedItemLotCode
        {
            get { return GetValue<String>("SerializedItemLotCode"); }
            set { SetValue<String>("SerializedItemLotCode", value); }
        }

        public Boolean SerializedItemIsServiceItem
        {
            get { return GetValue<Boolean>("SerializedItemIsServiceItem"); }
            set { SetValue<Boolean>("SerializedItemIsServiceItem", value); }
        }

        public Entities.SerializedItemStatus SerializedItemStatusString
        {
            get { return GetEnum<Entities.SerializedItemStatus>("SerializedItemStatus"); }
            set { SetEnum<Entities.SerializedItemStatus>("SerializedItemStatus", value); }
        }

        /// <summary>
        /// Reads and writes the same "SerializedItemStatus" slot as SerializedItemStatusString
        /// above. Validate tests this value against Actv and Wkcn when a serialized service item is
        /// used or ordered.
        /// </summary>
        public Entities.SerializedItemStatus SerializedItemStatus
        {
            get { return GetEnum<Entities.SerializedItemStatus>("SerializedItemStatus"); }
            set { SetEnum<Entities.SerializedItemStatus>("SerializedItemStatus", value); }
        }

        public String ItemSignalCode
        {
            get { return GetValue<String>("ItemSignalCode"); }
            set { SetValue<String>("ItemSignalCode", value); }
        }

        /// <summary>
        /// DefaultDeliveryTypeString is the form bound to the SQLite column "DefaultDeliveryType".
        /// The enum property below is ignored by SQLite and shares its slot.
        /// </summary>
        [SQLite.Column("DefaultDeliveryType")]
        public String DefaultDeliveryTypeString
        {
            get { return GetValue<String>("DefaultDeliveryType"); }
            set { SetValue<String>("DefaultDeliveryType", value); }
        }

        [SQLite.Ignore]
        public Entities.DeliveryType DefaultDeliveryType
        {
            get { return GetEnum<Entities.DeliveryType>("DefaultDeliveryType"); }
            // Unlike SourceGroup, the setter passes the companion property name
            // DefaultDeliveryTypeString to SetEnum as a third argument.
            set { SetEnum<Entities.DeliveryType>("DefaultDeliveryType", value, "DefaultDeliveryTypeString"); }
        }

        public Boolean HasAuthorizedWarehouse
        {
            get { return GetValue<Boolean>("HasAuthorizedWarehouse"); }
            set { SetValue<Boolean>("HasAuthorizedWarehouse", value); }
        }


        public Boolean IsParentSerialized
        {
            get { return GetValue<Boolean>("IsParentSerialized"); }
            set { SetValue<Boolean>("IsParentSerialized", value); }
        }

        public Entities.ItemType ItemType
        {
            // Read with GetValue rather than GetEnum. Validate refuses every save, dirty or not,
            // while this holds ItemType.Equipment.
            get { return GetValue<Entities.ItemType>("ItemType"); }
            set { SetValue<Entities.ItemType>("ItemType", value); }
        }

        #region Model handling

        #region Static

        /// <summary>
        /// Returns an empty WriteResult without touching the database when the model is clean and
        /// forceWrite is false. Otherwise the activity named by ServiceOrderCode and
        /// ActivityLineNumber must exist; if it doesn't, the result is NoUpdatableRecordFound and
        /// no validation runs. The row inserted is the MaterialCost returned by
        /// New&lt;MaterialCost&gt;(validatableModel). Original values are reset only after a
        /// successful insert, so a failed insert leaves the model dirty and ready to be retried.
        /// </summary>
        public new static WriteResult Insert(IDataConnection connection, IValidatableMaterialCostModel validatableModel, Boolean forceWrite = false)
        {
            if (!validatableModel.IsDirty() && !forceWrite)
            {
                return new WriteResult();
            }

            WriteResult result = new WriteResult();

            if (Activity.ActivityExists(connection, validatableModel.ServiceOrderCode, validatableModel.ActivityLineNumber))
            {
                // The site is filled from the warehouse before validation because the multi-site
                // rule in Validate checks ItemCode against ActualSite.
                SetSite(validatableModel);

                SetDeliveryType(validatableModel);

                result = Validate(connection, validatableModel);

                // NotValid is the only state that blocks the insert. On any other state, the
                // insert's own result replaces the validation result.
                if (result.WriteState != WriteState.NotValid)
                {
                    result = New<MaterialCost>(validatableModel).Insert(connection);

                    if (result.IsSuccessful)
                    {
                        validatableModel.UpdateOriginalValues();
                    }
                }
            }
            else
            {
                result.WriteState = WriteState.NoUpdatableRecordFound;
            }

            return result;
        }

        /// <summary>
        /// Skips the write unless the model is dirty, forceWrite is set, or updateAction is
        /// ForcedChange; a forced change can move quantities even on a clean model. After
        /// validation the stored row is read again by Pk, and only the model's dirty values are
        /// copied onto it. Columns the model did not change therefore keep their current database
        /// values. When validation fails, the model is restored from the snapshot.
        /// </summary>
        public new static WriteResult Update(IDataConnection connection, IValidatableMaterialCostModel validatableModel, MaterialCost originalEntityInstance = null, UpdateAction updateAction = UpdateAction.None, Boolean forceWrite = false)
        {
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.ForcedChange)
            {
                return new WriteResult();
            }

            // Snapshot of every property taken before AddCustomChanges mutates the model, so a
            // failed validation can restore the caller's exact state: Regular copies every value,
            // OnlyDirty then adds the original values of the dirty ones.
            MaterialCostModel originalStateModel = new MaterialCostModel();
            originalStateModel.PropertyBag.Fill(validatableModel, CloneAction.Regular);
            originalStateModel.PropertyBag.Update(validatableModel, CloneAction.OnlyDirty);

            // Runs before Validate, so the validated and saved values are the derived ones: zeroed
            // used quantity, forced-dirty flags, refreshed site, IsChecked and HandledByCode.
            AddCustomChanges(validatableModel, updateAction);

            WriteResult result = Validate(connection, validatableModel);

            if (result.WriteState != WriteState.NotValid)
            {
                // When no row exists for the Pk, the result is OriginalObjectHasChanged. Nothing
                // is written, and the model is not restored from the snapshot on this path.
                MaterialCost originalEntity = connection.Read<MaterialCost>(validatableModel.Pk);

                if (originalEntity == null)
                {
                    result.WriteState = WriteState.OriginalObjectHasChanged;
                    return result;
                }

                // Only the model's dirty values overwrite the freshly read row before it is saved.
                originalEntity.UpdateOnlyDirty(validatableModel);

                result = originalEntity.Save(connection);
                if (result.IsSuccessful)
                {
                    validatableModel.UpdateOriginalValues();
                }
            }
            else
            {
                // Restores the caller's model from the snapshot in the same two steps used to take
                // it. This undoes what AddCustomChanges changed, so the caller can correct the
                // reported errors and call Update again.
                validatableModel.PropertyBag.Fill(originalStateModel, CloneAction.Regular);
                validatableModel.PropertyBag.Update(originalStateModel, CloneAction.OnlyDirty);
            }

            return result;
        }

        /// <summary>
        /// Derives the values that Update validates and saves but the user does not enter directly.
        /// With ForcedChange, the whole used quantity moves into the quantity to change. For
        /// example, ToChangeQuantity 2 and UsedQuantity 3 become ToChangeQuantity 5 and
        /// UsedQuantity 0. It also refreshes the site when the warehouse is involved, recomputes
        /// IsChecked, and stamps the handler on every call.
        /// </summary>
        private static void AddCustomChanges(IValidatableMaterialCostModel validatableModel, UpdateAction updateAction)
        {
            // A null used quantity becomes 0, so the sum below and the later quantity checks
            // always work on a number.
            validatableModel.UsedQuantityValue = validatableModel.UsedQuantityValue ?? 0;

            // A line read without a warehouse (a local purchase) has none in its bag yet.
            if (!validatableModel.PropertyBag.Contains("WarehouseCode"))
            {
                // Adding the slot with a null value ensures the Properties["WarehouseCode"] lookup
                // below finds an entry.
                validatableModel.PropertyBag.Add<string>("WarehouseCode", null);
            }
            Property warehouseCodeProperty = validatableModel.PropertyBag.Properties["WarehouseCode"];

            if (updateAction == UpdateAction.ForcedChange)
            {
                // Null counts as 0 on both sides. For example, ToChangeQuantity null and
                // UsedQuantity 3 give 3, and UsedQuantity is then set to 0 below.
                validatableModel.ToChangeQuantityValue = (validatableModel.ToChangeQuantityValue ?? 0) + (validatableModel.UsedQuantityValue ?? 0);

                Property toChangeQuantityProperty = validatableModel.PropertyBag.Properties["ToChangeQuantity"];

                // The flag is forced only when the property is not already dirty. This keeps the
                // quantity flagged even when the sum equals its original value, such as
                // ToChangeQuantity 3 with UsedQuantity 0 giving 3 again.
                if (!toChangeQuantityProperty.IsDirty())
                {
                    toChangeQuantityProperty.IsForcedDirty = true;
                }

                validatableModel.UsedQuantityValue = 0;

                // A nonzero quantity to change, with a warehouse set, also forces WarehouseCode
                // dirty. That in turn makes the site refresh below run even though the code itself
                // did not change.
                if (validatableModel.ToChangeQuantityValue != 0
                    && !String.IsNullOrEmpty(validatableModel.WarehouseCode)
                    && !warehouseCodeProperty.IsDirty())
                {
                    warehouseCodeProperty.IsForcedDirty = true;
                }
            }

            // The site is refreshed when the warehouse changed, was forced dirty, or the record is
            // new. An untouched warehouse keeps its stored site and skips the warehouse lookup.
            if (warehouseCodeProperty.IsDirty() || warehouseCodeProperty.IsForcedDirty || validatableModel.EntityState == EntityState.New)
            {
                // sets the ActualSite field in MaterialCostModel
                SetSite(validatableModel);
            }

            // Set/Remove IsChecked flag
            if (validatableModel.IsDirty("ActualQuantityValue") || validatableModel.EntityState == EntityState.New)
            {
                // A positive actual quantity marks the line checked, and 0 or a negative value
                // clears it. The flag is recomputed only when the actual quantity changed or the
                // line is new; otherwise IsChecked is left as it is.
                if (validatableModel.ActualQuantityValue > 0)
                {
                    validatableModel.IsChecked = true;
                }
                else
                {
                    validatableModel.IsChecked = false;
                }
            }

            // Every update records the configured service engineer as the handler, whatever else
            // changed.
            validatableModel.HandledByCode = AppCore.CompanyPreferences.ServiceEngineerId;

            SetDeliveryType(validatableModel);
        }

        /// <summary>
        /// Acts only when multi-site is active. ActualSite then becomes the Site of the warehouse
        /// looked up by WarehouseCode, or null when the lookup returns null. With multi-site off,
        /// ActualSite keeps its current value. The lookup uses CommonAppCore.DataConnection, not a
        /// connection passed in by the caller.
        /// </summary>
        private static void SetSite(IValidatableMaterialCostModel validatableModel)
        {
            if (CommonAppCore.CommonCompanyPreferences.IsMultiSiteActive())
            {
                Warehouse warehouse = Warehouse.GetWarehouse(CommonAppCore.DataConnection, validatableModel.WarehouseCode);
                validatableModel.ActualSite = warehouse?.Site;
            }
        }

        private static void SetDeliveryType(IValidatableMaterialCostModel validatableModel)
        {
        }

        /// <summary>
        /// Validate the material cost before saving (Insert/Update).
        /// Dynamic addition of errors always consider the IsDirty("<PropName>") or IsSameAsFromDB("<PropName>") to avoid being unable to save records if something in the database has changed.
        /// </summary>
        /// <param name="validatableModel">Validatable model</param>
        /// <returns>Write result</returns>
        private static WriteResult Validate(IDataConnection connection, IValidatableMaterialCostModel validatableModel)
        {
            // The result keeps its default write state unless an error is added. Clearing first
            // makes each call reflect only the current values, not errors left over from an
            // earlier attempt.
            WriteResult result = new WriteResult();
            validatableModel.ClearErrors();

            // Local purchases and lines from customer inventory carry no warehouse. This clears it
            // on the model itself, not just for the check, and does so before the warehouse rules
            // below so they see the null.
            if (validatableModel.Source == MaterialCostSource.LocalPurchase || validatableModel.Source == MaterialCostSource.FromCustInv)
            {
                validatableModel.WarehouseCode = null;
            }

            if (String.IsNullOrEmpty(validatableModel.ItemCode))
            {
                validatableModel.AddError("ItemCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Item"].LabelText);
            }

            // A warehouse is required except for these cases: car stock delivered from service
            // inventory (FromCar with FromServInv), on-location direct deliveries, and the
            // ToScrap, LocalPurchase, FromCustInv and OnOrder sources. For example, OnLocation
            // with DirectDelivery and no warehouse passes, but OnLocation with any other delivery
            // type fails.
            if (validatableModel.Source != MaterialCostSource.FromCar || validatableModel.DeliveryType != DeliveryType.FromServInv)
            {
                if (!(validatableModel.Source == MaterialCostSource.OnLocation && validatableModel.DeliveryType == DeliveryType.DirectDelivery)
                    && validatableModel.Source != MaterialCostSource.ToScrap && validatableModel.Source != MaterialCostSource.LocalPurchase
                    && validatableModel.Source != MaterialCostSource.FromCustInv && validatableModel.Source != MaterialCostSource.OnOrder
                    && String.IsNullOrEmpty(validatableModel.WarehouseCode))
                {
                    validatableModel.AddError("WarehouseCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Warehouse"].LabelText);
                }
            }

            // Computed once here and reused by the serialized, negative and issued-quantity rules
            // below. The Remove branch computes it again from the same model.
            Double futureTotalUsedQuantity = MaterialCostBusinessRules.CalculateFutureTotalUsedQuantity(validatableModel);

            if (validatableModel.IsDirty("UsedQuantity")) //This will throw error for values below 0 during core test, but it is fine for mobile client
            {
                Double usedQuantity = validatableModel.UsedQuantityValue ?? 0D;

                if (validatableModel.IsSerialized)
                {
                    // A serialized line can use none or the single unit. A used quantity of 0 or 1
                    // passes, while 0.5 or 2 fails, and the future total may not exceed 1.
                    if (usedQuantity != 0 && usedQuantity != 1)
                    {
                        validatableModel.AddError("UsedQuantityValue", "ItemSerializedQuantityMustBeZeroOrOne");
                    }

                    if (futureTotalUsedQuantity > 1)
                    {
                        validatableModel.AddError("UsedQuantityValue", "TotalItemSerializedQuantityIsMaxOne");
                    }
                }
            }

            // This rule does not depend on dirtiness, so a negative future total blocks every save
            // of the line.
            if (futureTotalUsedQuantity < 0)
            {
                validatableModel.AddError("UsedQuantityValue", "MaterialCostTotalUsedQuantityCannotBeNegative");
            }

            // Applies to on-location lines that were not created locally: the future total may not
            // exceed the issued quantity, with null issued counting as 0. A direct delivery is
            // excused only when its own used quantity is 0 or less. For example, with issued 2 and
            // total 3, DirectDelivery with used 1 fails, but used 0 passes.
            if (!IsLocallyCreated(validatableModel.MaterialCostLineNumber)
                && validatableModel.Source == MaterialCostSource.OnLocation
                && futureTotalUsedQuantity > (validatableModel.IssuedQuantityValue ?? 0))
            {
                if (validatableModel.DeliveryType != DeliveryType.DirectDelivery || !(validatableModel.UsedQuantity.Value <= 0))
                {
                    validatableModel.AddError("UsedQuantityValue", "TotalQuantityExceedsIssuedQuantity", futureTotalUsedQuantity, validatableModel.IssuedQuantityValue ?? 0);
                }
            }

            // Ordered material needs a delivery target. This is checked only when the line is new
            // or the target changed.
            if (validatableModel.IsDirty("DeliverOrderedMaterialTo") || validatableModel.EntityState == EntityState.New)
            {
                if (validatableModel.Source == MaterialCostSource.OnOrder && String.IsNullOrEmpty(validatableModel.DeliverOrderedMaterialToString))
                {
                    validatableModel.AddError("DeliverOrderedMaterialTo", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["DeliverTo"].LabelText);
                }
            }

            // Ordered material delivered to the service car also needs a warehouse. It is
            // rechecked when either the target or the warehouse changed.
            if (validatableModel.IsDirty("DeliverOrderedMaterialTo") || validatableModel.IsDirty("WarehouseCode") || validatableModel.EntityState == EntityState.New)
            {
                if (validatableModel.Source == MaterialCostSource.OnOrder && validatableModel.DeliverOrderedMaterialTo == DeliverTo.ServiceCar)
                {
                    if (String.IsNullOrEmpty(validatableModel.WarehouseCode))
                    {
                        validatableModel.AddError("WarehouseCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Warehouse"].LabelText);
                    }
                }
            }

            if (validatableModel.Source == MaterialCostSource.OnOrder)
            {
                // On-order lines may not use the FromServInv delivery type. The error message
                // names the trimmed item code.
                if (validatableModel.DeliveryType == DeliveryType.FromServInv)
                {
                    validatableModel.AddError("ItemCode", "ItemXCanOnlyBeOrderedFromTheBenchStockScreen", validatableModel.ItemCode?.Trim());
                }

                Double? toBeDeliveredQuantity = validatableModel.ToBeDeliveredQuantityValue;

                // toBeDeliveredQuantity is nullable. Null fails the serialized 0-or-1 rule because
                // null != 0 and null != 1 are both true. It passes the non-serialized rule because
                // null < 0 is false.
                if (validatableModel.IsSerialized)
                {
                    if (toBeDeliveredQuantity != 0 && toBeDeliveredQuantity != 1)
                    {
                        validatableModel.AddError("ToBeDeliveredQuantityValue", "ItemSerializedQuantityMustBeZeroOrOne");
                    }
                }
                else
                {
                    if (toBeDeliveredQuantity < 0)
                    {
                        validatableModel.AddError("ToBeDeliveredQuantityValue", "ValidationFieldCannotBeNegative", CommonAppCore.LabelDictionary["ToOrderQuantity"].LabelText);
                    }
                }
            }

            // Applies to ordered or used lines. A serialized service item with a serial set must
            // have status Actv or Wkcn; any other status is refused. The check runs only when the
            // line is new or its item or serial changed.
            if (validatableModel.Source == MaterialCostSource.OnOrder || validatableModel.SourceGroup == MaterialCostSourceGroup.Used)
            {
                if (validatableModel.IsDirty("ItemCode") || validatableModel.IsDirty("SerialNumberCode") || validatableModel.EntityState == EntityState.New)
                {
                    if (validatableModel.IsSerialized && !String.IsNullOrEmpty(validatableModel.SerialNumberCode) && validatableModel.SerializedItemIsServiceItem
                        && validatableModel.SerializedItemStatus != SerializedItemStatus.Actv
                        && validatableModel.SerializedItemStatus != SerializedItemStatus.Wkcn)
                    {
                        validatableModel.AddError("SerialNumberCode", "SerializedItemStatusMustBeActiveOrWorkingCondition");
                    }
                }
            }

            // Runs only when warehouse, ActualSite and item are all non-blank; if any is blank,
            // the item-by-site lookup is skipped. ActualSite is the value SetSite filled in before
            // validation.
            if (CommonAppCore.CommonCompanyPreferences.IsMultiSiteActive() && !String.IsNullOrWhiteSpace(validatableModel.WarehouseCode)
                && !String.IsNullOrWhiteSpace(validatableModel.ActualSite) && !String.IsNullOrWhiteSpace(validatableModel.ItemCode) && !ItemBySite.Exists(validatableModel.ItemCode, validatableModel.ActualSite))
            {
                validatableModel.AddError("WarehouseCode", "NotAllowedToUseWarehouseXOfSiteYForItemZ", validatableModel.WarehouseCode, validatableModel.ActualSite, validatableModel.ItemCode);
            }

            #region BOM validations

            // The BOM rules use the group derived from Source, not the stored SourceGroup
            // property, and reduce the line to one ChangeAction. A used line becomes Replace when
            // ReplacementFor is above 0, or Install when it names a parent. A returned or scrapped
            // line becomes Remove when it names a parent or a position above 0. Anything else
            // stays None and skips these rules.
            MaterialCostSourceGroup group = MaterialCostBusinessRules.ConvertMaterialCostSource(validatableModel.Source);

            ChangeAction action = ChangeAction.None;

            if (group == MaterialCostSourceGroup.Used)
            {
                if (validatableModel.ReplacementFor > 0)
                {
                    action = ChangeAction.Replace;
                }
                else if (!String.IsNullOrEmpty(validatableModel.ParentItem) || !String.IsNullOrEmpty(validatableModel.ParentSerialNumber))
                {
                    action = ChangeAction.Install;
                }
            }
            else if (group == MaterialCostSourceGroup.Returned || group == MaterialCostSourceGroup.Scrapped)
            {
                if (!String.IsNullOrEmpty(validatableModel.ParentItem) || !String.IsNullOrEmpty(validatableModel.ParentSerialNumber) || validatableModel.Position > 0)
                {
                    action = ChangeAction.Remove;
                }
            }

            //We can't compare with null, so if ParentItem/ParentSerialNumber is empty bail them
            if (action != ChangeAction.None)
            {
                // Every parent-linked action needs both a parent item and a parent serial. Each
                // one is checked when the line is new or that field changed.
                if (validatableModel.IsDirty("ParentItem") || validatableModel.EntityState == EntityState.New)
                {
                    if (String.IsNullOrEmpty(validatableModel.ParentItem))
                    {
                        validatableModel.AddError("ParentItem", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["ParentItem"].LabelText);
                    }
                }
                if (validatableModel.IsDirty("ParentSerialNumber") || validatableModel.EntityState == EntityState.New)
                {
                    if (String.IsNullOrEmpty(validatableModel.ParentSerialNumber))
                    {
                        validatableModel.AddError("ParentSerialNumber", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["ParentSerialNumber"].LabelText);
                    }
                }
            }

            // Replace and Remove need a position other than 0. A serialized install must use
            // position 0, while a non-serialized install may use any position.
            if (action == ChangeAction.Replace || action == ChangeAction.Remove)
            {
                if ((validatableModel.IsDirty("Position") || validatableModel.EntityState == EntityState.New) && validatableModel.Position == 0)
                {
                    validatableModel.AddError("Position", "ValidationFieldCannotBeEmpty");
                }
            }
            else if (action == ChangeAction.Install)
            {
                if (validatableModel.IsDirty("Position") || validatableModel.EntityState == EntityState.New)
                {
                    if (validatableModel.Position != 0 && validatableModel.IsSerialized)
                    {
                        validatableModel.AddError("Position", "ValidationFieldMustBeZero");
                    }
                }
            }

            // Specific file validation
            if (action == ChangeAction.Replace)
            {
                // The referenced line must exist on the same service order and be a Remove line. A
                // Remove line that another line already replaces is refused.
                if (validatableModel.IsDirty("ReplacementFor") || validatableModel.EntityState == EntityState.New)
                {
                    MaterialCost wasRemovedFromParent = MaterialCost.GetMaterialCostServiceOrderByLineNumber(CommonAppCore.DataConnection, validatableModel.ServiceOrderCode, validatableModel.ReplacementFor);

                    if (wasRemovedFromParent == null || MaterialCostBusinessRules.PhysicalBreakdownChangeActionEntity(wasRemovedFromParent) != ChangeAction.Remove)
                    {
                        validatableModel.AddError("ReplacementFor", "ReplacementForFieldDoesNotReferToRemovedMaterial");
                    }
                    else if (MaterialCostBusinessRules.IsRemoveMaterialCostLineReplaced(connection, wasRemovedFromParent.ServiceOrderCode, wasRemovedFromParent.MaterialCostLineNumber, validatableModel.MaterialCostLineNumber))
                    {
                        validatableModel.AddError("ReplacementFor", "RemovedMaterialCostIsAlreadyReplaced");
                    }
                }
            }

            if (action == ChangeAction.Install || action == ChangeAction.Replace)
            {
                if (validatableModel.EntityState == EntityState.New
                    || validatableModel.IsDirty("ItemCode") || validatableModel.IsDirty("SerialNumberCode") || validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position"))
                {
                    // Looks for an earlier install of the same item and serial on the service
                    // order, across every source in the Used group. This line's own number is
                    // passed along to the lookup.
                    List<MaterialCostSource> installSources = MaterialCostBusinessRules.ConvertMaterialCostSourceGroup(MaterialCostSourceGroup.Used);

                    MaterialCost alreadyInstalledItem = MaterialCostBusinessRules.GetSerializedItemMaterialCostForServiceOrderPhysicalBreakdownChange(connection, validatableModel.ServiceOrderCode, validatableModel.ItemCode, validatableModel.SerialNumberCode, installSources, validatableModel.MaterialCostLineNumber);

                    if (alreadyInstalledItem != null)
                    {
                        validatableModel.AddError("SerialNumberCode", "SerializedItemAlreadyInstalled", validatableModel.ItemCode, validatableModel.SerialNumberCode);
                    }
                }
            }
            else if (action == ChangeAction.Remove)
            {
                if (validatableModel.EntityState == EntityState.New
                    || validatableModel.IsDirty("ItemCode") || validatableModel.IsDirty("SerialNumberCode") || validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position"))
                {
                    // Both returned and scrapped sources count as an earlier removal of the same
                    // item and serial.
                    List<MaterialCostSource> removeSources = new List<MaterialCostSource>();
                    removeSources.AddRange(MaterialCostBusinessRules.ConvertMaterialCostSourceGroup(MaterialCostSourceGroup.Returned));
                    removeSources.AddRange(MaterialCostBusinessRules.ConvertMaterialCostSourceGroup(MaterialCostSourceGroup.Scrapped));

                    MaterialCost alreadyRemovedItem = MaterialCostBusinessRules.GetSerializedItemMaterialCostForServiceOrderPhysicalBreakdownChange(connection, validatableModel.ServiceOrderCode, validatableModel.ItemCode, validatableModel.SerialNumberCode, removeSources, validatableModel.MaterialCostLineNumber);

                    if (alreadyRemovedItem != null)
                    {
                        validatableModel.AddError("SerialNumberCode", "SerializedItemAlreadyRemoved", validatableModel.ItemCode, validatableModel.SerialNumberCode);
                    }
                }
            }

            // Physical breakdown validation
            if (action == ChangeAction.Install && validatableModel.Position != 0)
            {
                if (validatableModel.IsDirty("ItemCode") || validatableModel.IsDirty("SerialNumberCode")
                                                         || validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position")
                                                         || validatableModel.EntityState == EntityState.New)
                {
                    // An install at a position that already holds a different item fails. An empty
                    // position passes, and so does one holding the same item whatever its serial.
                    PhysicalBreakdown existingPhysicalBreakdown = connection.Read<PhysicalBreakdown>(PhysicalBreakdown.GetPhysicalBreakdownPk(validatableModel.ParentItem, validatableModel.ParentSerialNumber, validatableModel.Position));

                    if (existingPhysicalBreakdown != null && validatableModel.ItemCode != existingPhysicalBreakdown.Item)
                    {
                        validatableModel.AddError("Position", "ItemXNotPresentUnderParentSerializedItemX", validatableModel.ItemCode + " " + validatableModel.SerialNumberCode, validatableModel.ParentItem, validatableModel.ParentSerialNumber);
                    }
                }
            }

            if (action == ChangeAction.Remove)
            {
                if (validatableModel.IsDirty("ItemCode") || validatableModel.IsDirty("SerialNumberCode")
                                                         || validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position")
                                                         || validatableModel.EntityState == EntityState.New)
                {
                    PhysicalBreakdown existingPhysicalBreakdown = connection.Read<PhysicalBreakdown>(PhysicalBreakdown.GetPhysicalBreakdownPk(validatableModel.ParentItem, validatableModel.ParentSerialNumber, validatableModel.Position));

                    // Removal must match both the item and the serial at the parent position,
                    // unlike the install check. No row at that position is not an error here.
                    if (existingPhysicalBreakdown != null)
                    {
                        // A part without a serial has none, empty or null.
                        if (validatableModel.ItemCode != existingPhysicalBreakdown.Item || (validatableModel.SerialNumberCode ?? "") != (existingPhysicalBreakdown.SerialNumber ?? ""))
                        {
                            validatableModel.AddError("Position", "ItemXNotPresentUnderParentSerializedItemX", validatableModel.ItemCode + " " + validatableModel.SerialNumberCode, validatableModel.ParentItem, validatableModel.ParentSerialNumber);
                        }
                    }
                }

                // Quantity edits also recheck the amount against the row at the position. For
                // example, a future used total of 3 with 2 mounted fails with OnlyXItemsPresent
                // and reports 2.
                if (validatableModel.IsDirty("UsedQuantity") || validatableModel.IsDirty("ToChangeQuantity")
                    || validatableModel.IsDirty("ItemCode") || validatableModel.IsDirty("SerialNumberCode")
                    || validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position")
                    || validatableModel.EntityState == EntityState.New)
                {
                    PhysicalBreakdown existingPhysicalBreakdown = connection.Read<PhysicalBreakdown>(PhysicalBreakdown.GetPhysicalBreakdownPk(validatableModel.ParentItem, validatableModel.ParentSerialNumber, validatableModel.Position));

                    if (existingPhysicalBreakdown != null)
                    {
                        //Cannot remove more than there is mounted.
                        Double totalUsedQuantity = MaterialCostBusinessRules.CalculateFutureTotalUsedQuantity(validatableModel);

                        if (totalUsedQuantity > existingPhysicalBreakdown.QuantityValue)
                        {
                            validatableModel.AddError("Position", "OnlyXItemsPresent", existingPhysicalBreakdown.QuantityValue, validatableModel.ItemCode?.Trim() + (!String.IsNullOrEmpty(validatableModel.SerialNumberCode) ? " " + validatableModel.SerialNumberCode : ""));
                        }
                    }
                }
            }

            if (action == ChangeAction.Replace || action == ChangeAction.Install)
            {
                // Cannot install/replace a serialized item into a serialized parent whose current owner is different from the Sold To BP of the actual servce order
                if (validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position") || validatableModel.EntityState == EntityState.New)
                {
                    SerializedItem serializedParent = SerializedItem.GetSerializedItem(connection, validatableModel.ParentItem, validatableModel.ParentSerialNumber);

                    if (serializedParent != null)
                    {
                        // An empty Sold To on the service order skips the owner rule. Otherwise,
                        // the parent's owner must equal the Sold To exactly.
                        String serviceOrderSoldTo = connection.Read<ServiceOrder>(validatableModel.ServiceOrderCode).SoldToBusinessPartner;

                        if (!String.IsNullOrEmpty(serviceOrderSoldTo) && serializedParent.OwnerCode != serviceOrderSoldTo)
                        {
                            validatableModel.AddError("ParentSerialNumber", "SoldToBPDoesNotMatchSerializedItemOwner");
                        }
                    }
                }
            }
            else if (action == ChangeAction.Remove)
            {
                // Cannot remove a serialized item from a serialized parent belonging to an internal owner or whose current owner is different from the Sold To BP of the service order
                if (validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position") || validatableModel.EntityState == EntityState.New)
                {
                    SerializedItem serializedParent = SerializedItem.GetSerializedItem(connection, validatableModel.ParentItem, validatableModel.ParentSerialNumber);

                    if (serializedParent != null)
                    {
                        String serviceOrderSoldTo = connection.Read<ServiceOrder>(validatableModel.ServiceOrderCode).SoldToBusinessPartner;

                        // With a Sold To set, a parent with an empty owner is refused first, as
                        // internally owned. Any other owner must equal the Sold To, and separate
                        // error keys show the user which case applies.
                        if (!String.IsNullOrEmpty(serviceOrderSoldTo))
                        {
                            if (String.IsNullOrEmpty(serializedParent.OwnerCode))
                            {
                                validatableModel.AddError("SerialNumber", "InternallyOwnedSerializedItemCannotBeReturnedToWh");
                            }
                            else if (serializedParent.OwnerCode != serviceOrderSoldTo)
                            {
                                validatableModel.AddError("SerialNumber", "OwnerOfSerializedItemDiffersFromSoldToBPOfOrder");
                            }
                        }
                    }
                }
            }

            if (action == ChangeAction.Install || action == ChangeAction.Replace)
            {
                if (validatableModel.EntityState == EntityState.New
                    || validatableModel.IsDirty("ItemCode") || validatableModel.IsDirty("SerialNumberCode") || validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position"))
                {
                    // Only serialized items get these uniqueness and loop checks. A non-serialized
                    // install is handled by the anonymous item and lot rule further down.
                    if (validatableModel.IsSerialized)
                    {
                        //Validate if there is already another installation group for this Item/Serial
                        InstallationGroup alreadyDefinedInInstallationGroup = InstallationBusinessRules.ExistsSerializedItemInstallation(connection, validatableModel.ItemCode, validatableModel.SerialNumberCode, null);

                        if (alreadyDefinedInInstallationGroup != null)
                        {
                            validatableModel.AddError("SerializedItem", "SerializedItemAlreadyDefinedUnderInstallationGroup", validatableModel.ItemCode?.Trim(), validatableModel.SerialNumberCode, ComposeReadableIdentifier(typeof(InstallationGroup).Name, alreadyDefinedInInstallationGroup.Code, alreadyDefinedInInstallationGroup.Description));
                        }

                        //Validate if there is already another physical breakdown for this Item/Serial
                        PhysicalBreakdown alreadyDefinedPhysicalBreakdown = PhysicalBreakdownBusinessRules.ExistsSerializedItemPhysicalBreakdown(connection, validatableModel.ItemCode, validatableModel.SerialNumberCode, PhysicalBreakdown.GetPhysicalBreakdownPk(validatableModel.ParentItem, validatableModel.ParentSerialNumber, validatableModel.Position));

                        if (alreadyDefinedPhysicalBreakdown != null)
                        {
                            // When the parent item cannot be found, its code and description are
                            // both null in the message.
                            Item alreadyDefinedParentItem = Item.GetItemByCode(alreadyDefinedPhysicalBreakdown.ParentItem);
                            validatableModel.AddError("SerializedItem", "SerializedItemAlreadyDefinedUnderPhysicalBreakdown", ComposeReadableIdentifier(typeof(Item).Name, alreadyDefinedParentItem?.Code, alreadyDefinedParentItem?.Description), alreadyDefinedPhysicalBreakdown.ParentSerialNumber);
                        }

                        //Check if the items are the same
                        if (validatableModel.ParentItem == validatableModel.ItemCode && validatableModel.ParentSerialNumber == validatableModel.SerialNumberCode)
                        {
                            validatableModel.AddError("SerializedItem", "SerializedItemCannotBeSameAsParent");
                        }
                        else
                        {
                            //Loop the BOM, if the items are in the loop then error
                            PhysicalBreakdown loopItem = PhysicalBreakdown.GetPhysicalBreakdownViaSerial(connection, validatableModel.ParentItem, validatableModel.ParentSerialNumber);

                            while (loopItem != null)
                            {
                                if (loopItem.ParentItem == validatableModel.ItemCode && loopItem.ParentSerialNumber == validatableModel.SerialNumberCode)
                                {
                                    validatableModel.AddError("SerializedItem", "WillCauseLoopInPhysicalBreakdown");
                                    loopItem = null;
                                }
                                else
                                {
                                    loopItem = PhysicalBreakdown.GetPhysicalBreakdownViaSerial(connection, loopItem.ParentItem, loopItem.ParentSerialNumber);
                                }
                            }
                        }
                    }
                }
            }

            //Non serialized validation
            if (action == ChangeAction.Install && validatableModel.Position == 0 && !validatableModel.IsSerialized)
            {
                if (validatableModel.IsDirty("ItemCode") || validatableModel.IsDirty("SerialNumberCode") || validatableModel.IsDirty("LotCode")
                    || validatableModel.IsDirty("ParentItem") || validatableModel.IsDirty("ParentSerialNumber") || validatableModel.IsDirty("Position")
                    || validatableModel.EntityState == EntityState.New)
                {
                    if (MaterialCostBusinessRules.ExistsNonLinkedAnonymousItemAndLotForServiceOrderParentPhysicalBreakdown(connection, validatableModel.ServiceOrderCode, validatableModel.ParentItem, validatableModel.ParentSerialNumber, validatableModel.ItemCode, validatableModel.LotCode, validatableModel.MaterialCostLineNumber))
                    {
                        validatableModel.AddError("ItemCode", "NewInstallItemLotAlreadyExistsActivity", validatableModel.ItemCode?.Trim() + (!String.IsNullOrEmpty(validatableModel.LotCode) ? " - " + validatableModel.LotCode : ""));
                    }
                }
            }

            if (validatableModel.Source == MaterialCostSource.FromRental)
            {
                // Rental lines cannot be created here. Once stored, they cannot change at all: any
                // dirty value fails with a fixed message instead of a label key.
                if (validatableModel.EntityState == EntityState.New)
                {
                    validatableModel.AddError("Source", "ValidationValueXForFieldYNotAllowed", CommonAppCore.LabelDictionary[Utils.EnumToLnString(MaterialCostSource.FromRental), "MaterialCostSource"].LabelText, CommonAppCore.LabelDictionary["MaterialCostSourceSource"].LabelText);
                }
                else if (validatableModel.IsDirty())
                {
                    validatableModel.AddError(new ErrorMessage("Not allowed to change record."), "Validate");
                }
            }

            if (validatableModel.ItemType == ItemType.Equipment)
            {
                validatableModel.AddError("ItemCode", "ItemTypeNotAllowed", validatableModel.ItemType.ToString());
            }

            // With the ItemSignals feature active, a new line or a changed item is refused when
            // its signal code resolves to a signal marked Refuse for service. An unknown signal
            // code passes.
            if (FeatureActive.Instance.IsActive("ItemSignals"))
            {
                if (validatableModel.IsDirty("ItemCode") || validatableModel.EntityState == EntityState.New)
                {
                    if (!String.IsNullOrEmpty(validatableModel.ItemSignalCode))
                    {
                        ItemSignal itemSignal = ItemSignal.GetItemSignalByCode(CommonAppCore.DataConnection, validatableModel.ItemSignalCode);
                        if (itemSignal != null && itemSignal.UseInService == UseInService.Refuse)
                        {
                            validatableModel.AddError("ItemCode", "ItemSignalError");
                        }
                    }
                }
            }
            #endregion

            // HasErrors reflects every AddError since ClearErrors at the start, so a single
            // failing rule makes the result NotValid. Otherwise, the default state of the new
            // WriteResult is returned.
            result.WriteState = validatableModel.HasErrors ? WriteState.NotValid : result.WriteState;
            return result;
        }

        /// <summary>
        /// Removes only the ItemCode errors and keeps the others that Validate added. The next
        /// Validate call clears all errors anyway.
        /// </summary>
        public void ClearItemError()
        {
            ClearErrors("ItemCode");
        }

        #endregion

        #endregion
    }
}
