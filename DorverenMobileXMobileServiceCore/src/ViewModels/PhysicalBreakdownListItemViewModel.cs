/*
 * Presents one row of a physical breakdown list, built from a breakdown model and the list
 * controller that owns it. When the controller has a service order activity, most displayed values
 * come from one primary material cost change. DeterminePrimaryMaterialCostChange picks it
 * (Replace, Remove, Install or None) on first read and caches it in two fields. Without that
 * activity, values come straight from the model. Refresh queues a job that reloads the model,
 * re-attaches the activity's changes and clears the cache. The static factories build whole lists
 * or single rows the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// The MobileX Mobile Service controller object for a single item of the physical breakdown list.
    /// </summary>
    public class PhysicalBreakdownListItemViewModel : ListItemViewModel
    {
        #region Constructors
        /// <summary>
        /// Both values go through the SetNewValue-backed properties, not the fields, so the base
        /// class stores them. The change cache starts empty and is filled on first use.
        /// </summary>
        public PhysicalBreakdownListItemViewModel(PhysicalBreakdownListItemModel model, PhysicalBreakdownListViewModel controller)
        {
            ModelInstance = model;
            Controller = controller;
        }
        #endregion

        #region Private Variables
        /// <summary>
        /// A null value means no primary change has been chosen yet. ChangeAction and
        /// PrimaryMaterialCostChange call DeterminePrimaryMaterialCostChange while it is null, and
        /// BeginRefresh resets it to null.
        /// </summary>
        private ChangeAction? _primaryChangeAction;
        /// <summary>
        /// This holds the change chosen together with _primaryChangeAction. When the choice is None
        /// it is an empty instance rather than null, so PrimaryMaterialCostChange does not re-run
        /// the choice on every read once it has run.
        /// </summary>
        public PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange _primaryMaterialCostChange;
        #endregion

        #region Public Methods

        /// <summary>
        /// Refreshes the current model instance against the Dorveren LN ERP backend.
        /// </summary>
        /// <param name="viaSerial">Refresh using Item / Serial Number versus Parent Item / Parent Serial Number / Position combination</param>
        public void Refresh(bool viaSerial = false)
        {
            // The reload runs as a queued job in the "PhysicalBreakdown" category instead of
            // inline. The lambda hands the job's own JobResult to BeginRefresh and returns it
            // unchanged.
            CommonAppCore.JobQueue.AddJob("RefreshPhysicalBreakdownListItem",
                s =>
                {
                    return BeginRefresh(s, viaSerial);
                },
                "PhysicalBreakdown");
        }

        /// <summary>
        /// This is the job body, and it is also callable directly. It returns the same JobResult it
        /// received. If ModelInstance is null there is nothing to look up by, so it returns at
        /// once.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult, bool viaSerial)
        {
            if (ModelInstance == null)
                return jobResult;

            PhysicalBreakdownListItemModel result = null;

            // The serial lookup identifies the row by its own item and serial. The other branch
            // finds it through its parent item, parent serial and slot position, which also works
            // for rows without a serial.
            if (viaSerial)
            {
                result = GetPhysicalBreakdownItemModel(ModelInstance.Item, ModelInstance.SerialNumber);
            }
            else
            {
                result = GetPhysicalBreakdownItemModel(ModelInstance.ParentItem, ModelInstance.ParentSerialNumber, ModelInstance.Position);
            }

            // A failed lookup (null) leaves the current model and cache untouched, so the row
            // keeps showing the old data.
            if (result != null)
            {
                ModelInstance = result;
                // Both cache fields must be cleared when the model is swapped. Otherwise
                // ChangeAction would keep the choice made from the old model's
                // MaterialCostChanges.
                _primaryChangeAction = null;
                _primaryMaterialCostChange = null;
                // This is raised only after the cache is cleared, so any value read in response is
                // derived from the new model.
                RaisePropertyChanged();
            }

            return jobResult;
        }

        public PhysicalBreakdownListItemModel ModelInstance { get { return GetValue<PhysicalBreakdownListItemModel>(); } set { SetNewValue(value); } }
        public PhysicalBreakdownListViewModel Controller { get { return GetValue<PhysicalBreakdownListViewModel>(); } set { SetNewValue(value); } }

        /// <summary>
        /// In service order context with a pending change, this is the item of the primary change,
        /// for example the new item after a Replace. Otherwise it is the model's item.
        /// </summary>
        public string Item
        {
            get
            {
                if (this.Controller?.ServiceOrderActivity != null)
                {
                    if (ChangeAction == ChangeAction.None)
                    {
                        return ModelInstance.Item;
                    }
                    else
                    {
                        return PrimaryMaterialCostChange.ItemCode;
                    }
                }
                else
                {
                    return ModelInstance.Item;
                }
            }
        }

        /// <summary>
        /// The same rule as Item applies, for the serial number.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (this.Controller?.ServiceOrderActivity != null)
                {
                    if (ChangeAction == ChangeAction.None)
                    {
                        return ModelInstance.SerialNumber;
                    }
                    else
                    {
                        return PrimaryMaterialCostChange.SerialNumberCode;
                    }
                }
                else
                {
                    return ModelInstance.SerialNumber;
                }
            }
        }

        /// <summary>
        /// Replace and Install show the item and description of the primary change. Remove and None
        /// show the row's own model, because the removed part is the one already in place. In every
        /// case the serialized description is preferred when non-empty, with the item description
        /// as fallback. The result is an empty string when ModelInstance is null.
        /// </summary>
        public string ItemDisplayText
        {
            get
            {
                string result = "";

                if (this.ModelInstance != null)
                {
                    if (Controller?.ServiceOrderActivity != null)
                    {
                        switch (ChangeAction)
                        {
                            case ChangeAction.Replace:
                                result = Model.ComposeReadableIdentifier(typeof(Item).Name,
                                    PrimaryMaterialCostChange.ItemCode,
                                    !string.IsNullOrEmpty(PrimaryMaterialCostChange.SerializedItemDescription) ? PrimaryMaterialCostChange.SerializedItemDescription : PrimaryMaterialCostChange.ItemDescription
                                    );
                                break;
                            case ChangeAction.Remove:
                                result = Model.ComposeReadableIdentifier(typeof(Item).Name,
                                    ModelInstance.Item,
                                    !string.IsNullOrEmpty(ModelInstance.SerializedItemDescription) ? ModelInstance.SerializedItemDescription : ModelInstance.ItemDescription
                                    );
                                break;
                            case ChangeAction.Install:
                                result = Model.ComposeReadableIdentifier(typeof(Item).Name,
                                    PrimaryMaterialCostChange.ItemCode,
                                    !string.IsNullOrEmpty(PrimaryMaterialCostChange.SerializedItemDescription) ? PrimaryMaterialCostChange.SerializedItemDescription : PrimaryMaterialCostChange.ItemDescription
                                    );
                                break;
                            case ChangeAction.None:
                                result = Model.ComposeReadableIdentifier(typeof(Item).Name,
                                    ModelInstance.Item,
                                    !string.IsNullOrEmpty(ModelInstance.SerializedItemDescription) ? ModelInstance.SerializedItemDescription : ModelInstance.ItemDescription
                                    );
                                break;
                        }
                    }
                    else
                    {
                        result = Model.ComposeReadableIdentifier(typeof(Item).Name,
                            ModelInstance.Item,
                            !string.IsNullOrEmpty(ModelInstance.SerializedItemDescription) ? ModelInstance.SerializedItemDescription : ModelInstance.ItemDescription
                               );
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// The serial shown follows the same split as ItemDisplayText: the change's serial for
        /// Replace and Install, and the model's serial for Remove and None.
        /// </summary>
        public string SerialDisplayText
        {
            get
            {
                string result = "";

                if (this.ModelInstance != null)
                {
                    if (Controller?.ServiceOrderActivity != null)
                    {
                        switch (ChangeAction)
                        {
                            case ChangeAction.Replace:
                                result = PrimaryMaterialCostChange.SerialNumberCode;
                                break;
                            case ChangeAction.Remove:
                                result = ModelInstance.SerialNumber;
                                break;
                            case ChangeAction.Install:
                                result = PrimaryMaterialCostChange.SerialNumberCode;
                                break;
                            case ChangeAction.None:
                                result = ModelInstance.SerialNumber;
                                break;
                        }
                    }
                    else
                    {
                        result = ModelInstance.SerialNumber;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// The empty setter discards assignments, and the getter recomputes the text on every read.
        /// </summary>
        public string QuantityDisplayText
        {
            set { }
            get
            {
                string result = "";

                if (this.ModelInstance != null)
                {
                    // For a pending change, the quantity is the total used quantity that
                    // MaterialCostBusinessRules computes from the primary change, rounded to
                    // 0.0001. The unit is always taken from the model, even when the change is for
                    // another item.
                    if (Controller?.ServiceOrderActivity != null)
                    {
                        switch (ChangeAction)
                        {
                            case ChangeAction.Replace:
                                result = Utils.GetFormattedValueString(MaterialCostBusinessRules.CalculateTotalUsedQuantity(PrimaryMaterialCostChange), 0.0001) + " " + ModelInstance.QuantityUnitCode;
                                break;
                            case ChangeAction.Remove:
                                result = Utils.GetFormattedValueString(MaterialCostBusinessRules.CalculateTotalUsedQuantity(PrimaryMaterialCostChange), 0.0001) + " " + ModelInstance.QuantityUnitCode;
                                break;
                            case ChangeAction.Install:
                                result = Utils.GetFormattedValueString(MaterialCostBusinessRules.CalculateTotalUsedQuantity(PrimaryMaterialCostChange), 0.0001) + " " + ModelInstance.QuantityUnitCode;
                                break;
                            case ChangeAction.None:
                                result = Utils.GetFormattedValueString(ModelInstance.QuantityValue, 0.0001) + " " + ModelInstance.QuantityUnitCode;
                                break;
                        }
                    }
                    else
                    {
                        // Outside a service order, the model's own rounding factor is used, with
                        // 0.01 when it is null. For example, a value of 2.345 with no rounding
                        // factor is formatted at 0.01 granularity.
                        result = Utils.GetFormattedValueString(ModelInstance.QuantityValue, (ModelInstance.RoundingFactor != null ? ModelInstance.RoundingFactor : 0.01)) + " " + ModelInstance.QuantityUnitCode;
                    }
                }

                return result;
            }
        }

        public string InstallationStatusDisplayText
        {
            set { }
            get
            {
                if (this.ModelInstance != null)
                {
                    // In service order context, the label shows the pending change, not the
                    // installation status, and shows nothing when there is no change.
                    if (Controller?.ServiceOrderActivity != null)
                    {
                        if (ChangeAction == ChangeAction.None)
                        {
                            //If there is none, don't display anything
                            return null;
                        }

                        //The change actions will be displayed in past tense to indicate that they are some what complete
                        return CommonAppCore.LabelDictionary["past." + Utils.EnumToLnString(ChangeAction), "PhysicalBreakdownChangeAction"].LabelText;
                    }
                    else
                    {
                        // The label is looked up by the status enum's LN string form in the
                        // "InstallationStatus" label set.
                        return CommonAppCore.LabelDictionary[Utils.EnumToLnString(ModelInstance.Status), "InstallationStatus"].LabelText;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// This goes through the SerialNumber property, not the model, so under a service order a
        /// row replaced by a serialized item can be drilled into by the new serial. Rows without a
        /// serial have no level below them.
        /// </summary>
        public bool IsLevelDownApplicable
        {
            get
            {
                bool result = false;

                if (ModelInstance != null)
                {
                    result = !string.IsNullOrEmpty(this.SerialNumber);
                }

                return result;
            }
        }

        /// <summary>
        /// This reads the model directly and assumes ModelInstance is set. It is the exact opposite
        /// of IsQuantityVisible, so a row shows either a serial or a quantity, never both.
        /// </summary>
        public bool IsSerialNumberVisible
        {
            get
            {
                return !string.IsNullOrEmpty(ModelInstance.SerialNumber);
            }
        }

        public bool IsQuantityVisible
        {
            get
            {
                return string.IsNullOrEmpty(ModelInstance.SerialNumber);
            }
        }

        /// <summary>
        /// The lock flag comes from the primary change when one is pending, and from the model
        /// otherwise. The profile setting must also be on. A service order row with no change never
        /// shows the indicator.
        /// </summary>
        public bool ShowDirtyIndicator
        {
            get
            {
                if(Controller?.ServiceOrderActivity != null)
                {
                    if (ChangeAction == ChangeAction.None)
                    {
                        return false;
                    }
                    else
                    {
                        return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && PrimaryMaterialCostChange.HasLock;
                    }
                }
                else
                {
                    return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && ModelInstance.HasLock;
                }
            }
            set { }
        }

        /// <summary>
        /// The property is typed object because it returns a ChangeAction in service order context
        /// and the model's installation status otherwise.
        /// </summary>
        public object Status
        {
            get
            {
                if (Controller?.ServiceOrderActivity != null)
                {
                    return ChangeAction;
                }
                else
                {
                    return ModelInstance.Status;
                }
            }
        }

        /// <summary>
        /// This matches InstallationStatusDisplayText, which returns null exactly when this is
        /// false under a service order.
        /// </summary>
        public bool IsStatusVisible
        {
            get
            {
                return Controller?.ServiceOrderActivity != null && ChangeAction != ChangeAction.None;
            }
        }

        public bool IsEditEnabled
        {
            get
            {
                return AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownAllowed;
            }
        }

        public bool IsDeleteEnabled
        {
            get
            {
                return AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownAllowed;
            }
        }

        public bool HasItem
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                return !string.IsNullOrEmpty(ModelInstance.Item);
            }
        }

        public bool HasSerial
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                return !string.IsNullOrEmpty(ModelInstance.SerialNumber);
            }
        }

        /// <summary>
        /// Removal and replacement from the row itself are offered only outside a service order,
        /// and only if the company preferences allow updating the breakdown. Edit and delete check
        /// only that preference.
        /// </summary>
        public bool IsRemoveEnabled
        {
            get
            {
                if (AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownAllowed)
                {
                    return Controller?.ServiceOrderActivity == null;
                }

                return false;
            }
        }

        public bool IsReplaceEnabled
        {
            get
            {
                if (AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownAllowed)
                {
                    return Controller?.ServiceOrderActivity == null;
                }

                return false;
            }
        }

        /// <summary>
        /// This is true if any attached change is classified as Install, whatever the primary
        /// choice is. A row can therefore report IsInstalled and IsRemoved both true. Outside a
        /// service order it is false, because the lookup returns null there.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                bool result = false;

                if (ChangeActionMaterialCostChange(ChangeAction.Install) != null)
                {
                    result = true;
                }

                return result;
            }
            set { }
        }

        public bool IsRemoved
        {
            get
            {
                bool result = false;

                if (ChangeActionMaterialCostChange(ChangeAction.Remove) != null)
                {
                    result = true;
                }

                return result;
            }
            set { }
        }

        public bool IsReplaced
        {
            get
            {
                bool result = false;

                if (ChangeActionMaterialCostChange(ChangeAction.Replace) != null)
                {
                    result = true;
                }

                return result;
            }
            set { }
        }


        /// <summary>
        /// Outside a service order this is always None, and the cache fields are neither read nor
        /// filled.
        /// </summary>
        public ChangeAction ChangeAction
        {
            get
            {
                if (this.Controller?.ServiceOrderActivity != null)
                {
                    // The result is cached after the first read. It is cleared when Refresh swaps
                    // ModelInstance, so a refreshed row chooses its change again from the new
                    // model.
                    if (_primaryChangeAction == null)
                    {
                        // DeterminePrimaryMaterialCostChange sets _primaryChangeAction on every
                        // branch, so the Value read below cannot be empty after this call.
                        DeterminePrimaryMaterialCostChange();
                    }

                    return _primaryChangeAction.Value;
                }
                else
                {
                    return ChangeAction.None;
                }
            }
        }

        /// <summary>
        /// This returns null outside a service order. Callers in context can rely on a non-null
        /// value after the first determination, since the None case stores an empty change object.
        /// </summary>
        public PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange PrimaryMaterialCostChange
        {
            get
            {
                if (this.Controller?.ServiceOrderActivity != null)
                {
                    if (_primaryMaterialCostChange == null)
                    {
                        DeterminePrimaryMaterialCostChange();
                    }

                    return _primaryMaterialCostChange;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The priority is Replace first, then Remove, then Install, then None. When both a removal
        /// and an install exist, the one whose item and serial match the row's own model wins.
        /// Example: the row model is item A, serial S1, the removal is for A/S1 and the install is
        /// for B/S2, so the result is Remove. With a removal for C/S3 and an install for A/S1, the
        /// result is Install. If neither matches, the result is None.
        /// </summary>
        public void DeterminePrimaryMaterialCostChange()
        {
            PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange replacement = ChangeActionMaterialCostChange(ChangeAction.Replace);
            PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange removal = ChangeActionMaterialCostChange(ChangeAction.Remove);
            PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange install = ChangeActionMaterialCostChange(ChangeAction.Install);

            if (replacement != null)
            {
                _primaryChangeAction = ChangeAction.Replace;
                _primaryMaterialCostChange = replacement;
            }
            else if (removal != null && (install == null || (removal.ItemCode == ModelInstance.Item && removal.SerialNumberCode == ModelInstance.SerialNumber)))
            {
                _primaryChangeAction = ChangeAction.Remove;
                _primaryMaterialCostChange = removal;
            }
            else if (install != null && (removal == null || (install.ItemCode == ModelInstance.Item && install.SerialNumberCode == ModelInstance.SerialNumber)))
            {
                _primaryChangeAction = ChangeAction.Install;
                _primaryMaterialCostChange = install;
            }
            else
            {
                _primaryChangeAction = ChangeAction.None;
                // The None choice stores an empty change object so that PrimaryMaterialCostChange
                // stays non-null and is not recomputed.
                _primaryMaterialCostChange = new PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange();
            }
        }

        /// <summary>
        /// This returns the first change, in list order, that MaterialCostBusinessRules classifies
        /// as the requested action. It returns null when the list is null, when there is no service
        /// order activity, or when nothing matches. It assumes ModelInstance is set.
        /// </summary>
        public PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange ChangeActionMaterialCostChange(ChangeAction changeAction)
        {
            if (ModelInstance.MaterialCostChanges != null)
            {
                if (this.Controller?.ServiceOrderActivity != null)
                {
                    foreach (PhysicalBreakdownListItemModel.MaterialCostPhysicalBreakdownChange materialCostPhysicalBreakdownChange in ModelInstance.MaterialCostChanges)
                    {
                        if (MaterialCostBusinessRules.PhysicalBreakdownChangeActionModel(materialCostPhysicalBreakdownChange) == changeAction)
                        {
                            return materialCostPhysicalBreakdownChange;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The list starts with the backend children of the given parent. In service order context,
        /// the activity's changes are attached to each child, then items that exist only in the
        /// activity are added, and the whole list is sorted. Without a controller or activity, the
        /// backend order is kept.
        /// </summary>
        public static List<PhysicalBreakdownListItemViewModel> GetPhysicalBreakdownItemViewModels(string parentItemCode, string parentSerialNumber, PhysicalBreakdownListViewModel controller = null)
        {
            List<PhysicalBreakdownListItemModel> physicalBreakdownItems = PhysicalBreakdownListItemModel.GetPhysicalBreakdownItems(parentItemCode, parentSerialNumber);
            List<PhysicalBreakdownListItemViewModel> models = new List<PhysicalBreakdownListItemViewModel>();

            foreach (var factModel in physicalBreakdownItems)
            {
                if (controller?.ServiceOrderActivity != null)
                {
                    // The activity's changes must be attached before the view model is created.
                    // ChangeAction and the display properties read them on first access, and cache
                    // what they find.
                    factModel.AddendServiceOrderContextMaterialCostChanges(controller.ServiceOrderActivity);
                }

                PhysicalBreakdownListItemViewModel listItemViewModel = new PhysicalBreakdownListItemViewModel(factModel, controller);
                models.Add(listItemViewModel);
            }

            //Add the newly added items coming from the service order activity
            if (controller?.ServiceOrderActivity != null)
            {
                // These are items known only from the service order activity, not from the backend
                // breakdown. They get the activity's changes like every other row.
                foreach (var factModel in PhysicalBreakdownListItemModel.GetServiceOrderContextPhysicalBreakdownItems(controller?.ServiceOrderActivity, parentItemCode, parentSerialNumber))
                {
                    factModel.AddendServiceOrderContextMaterialCostChanges(controller.ServiceOrderActivity);

                    PhysicalBreakdownListItemViewModel listItemViewModel = new PhysicalBreakdownListItemViewModel(factModel, controller);
                    models.Add(listItemViewModel);
                }

                //reorder
                models = models.OrderBy(c => c.ModelInstance.Item).ThenBy(c => c.ModelInstance.SerialNumber).ToList();
            }

            return models;
        }

        /// <summary>
        /// The single item is looked up by its own item and serial. It returns null when not found,
        /// and BeginRefresh treats that as "keep the current model".
        /// </summary>
        public PhysicalBreakdownListItemModel GetPhysicalBreakdownItemModel(string itemCode, string serialNumber)
        {
            PhysicalBreakdownListItemModel originalModel = PhysicalBreakdownListItemModel.GetPhysicalBreakdownItem(itemCode, serialNumber);

            if (originalModel == null)
                return null;

            if (Controller?.ServiceOrderActivity != null)
            {
                // Attaching the activity's changes here keeps a refreshed row's change choice
                // consistent with rows built by the list factory.
                originalModel.AddendServiceOrderContextMaterialCostChanges(Controller.ServiceOrderActivity);
            }

            return originalModel;
        }

        /// <summary>
        /// This version finds the child at a position under the given parent, which BeginRefresh
        /// uses for rows that may have no serial. Its null and attach handling is the same as the
        /// serial version.
        /// </summary>
        public PhysicalBreakdownListItemModel GetPhysicalBreakdownItemModel(string parentItemCode, string parentSerialNumber, int position)
        {
            PhysicalBreakdownListItemModel originalModel = PhysicalBreakdownListItemModel.GetPhysicalBreakdownItem(parentItemCode, parentSerialNumber, position);

            if (originalModel == null)
                return null;

            if (Controller?.ServiceOrderActivity != null)
            {
                originalModel.AddendServiceOrderContextMaterialCostChanges(Controller.ServiceOrderActivity);
            }

            return originalModel;
        }

        /// <summary>
        /// This static version builds a standalone row from item and serial, attaching the
        /// activity's changes when a controller with an activity is given. It returns null when the
        /// item is not found, instead of creating an empty row.
        /// </summary>
        public static PhysicalBreakdownListItemViewModel GetPhysicalBreakdownItemViewModel(string itemCode, string serialNumber, PhysicalBreakdownListViewModel controller = null)
        {
            PhysicalBreakdownListItemModel factModel = PhysicalBreakdownListItemModel.GetPhysicalBreakdownItem(itemCode, serialNumber);

            if (factModel == null)
                return null;

            if (controller?.ServiceOrderActivity != null)
            {
                factModel.AddendServiceOrderContextMaterialCostChanges(controller.ServiceOrderActivity);
            }

            return new PhysicalBreakdownListItemViewModel(factModel, controller);
        }

        #endregion
    }
}
