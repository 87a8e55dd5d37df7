/*
 * View model for entering an "other" cost on an assignment, bound to a form through named, raised
 * properties. The constructor fixes the cost type and keeps a cache-cleared subscription.
 * Initialize works in this order: base setup, then the edit permission from the assignment rule,
 * then a Refresh whose callback queues BeginInitialize as a background job that loads the item and
 * unit lists. After that, the properties read and write ModelInstance directly. ItemChanged and
 * RefreshDerivedProperties re-raise the values that depend on the chosen item. SetWarnings
 * publishes an alert when the item's signal is marked Free for use in service.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;
using Dorveren.MobileX.Common.ComplexTypes;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityNewOtherCostOtherViewModel : ActivityNewOtherCostViewModel
    {
        /// <summary>
        /// Held in a field so Dispose can release it; its handler passes the message's Content to
        /// RefreshCachedLists as the list name.
        /// </summary>
        WeakSubscription<CacheCleared> _cacheClearedSubscription;

        public ActivityNewOtherCostOtherViewModel()
        {
            SelectedCostType = OtherCost.CostType.Other;

            _cacheClearedSubscription = new WeakSubscription<CacheCleared>(
                (x) =>
                {
                    RefreshCachedLists(x.Content);
                });
        }

        /// <summary>
        /// base.Initialize runs first so the model exists before the edit permission and the
        /// refresh that depend on it; the lists are loaded only when the queued job runs, not
        /// inside this call.
        /// </summary>
        public override void Initialize(AssignmentModel assignment)
        {
            base.Initialize(assignment);
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(assignment));
            Refresh(assignment, () =>
                            {
                                CommonAppCore.JobQueue.AddJob("InitializeActivityNewOtherCostOther", (s) =>
                                {
                                    return BeginInitialize(s, assignment);
                                }, "Item", "Unit");
                            });
        }

        /// <summary>
        /// Body of the queued job: it loads the lists, then refreshes the cached lists, and returns
        /// the incoming job result unchanged; the assignment argument is not read.
        /// </summary>
        public JobResult BeginInitialize(JobResult jobResult, AssignmentModel assignment)
        {
            GetLists();
            RefreshCachedLists();
            return jobResult;
        }

        private void GetLists()
        {
            // The filter lambda builds a condition for whatever alias the query uses, e.g. alias
            // "i" gives "(i.ItemType = 'x' OR i.ItemType = 'y')" with x and y the ln strings of
            // Cost and Service, so only those two item kinds are paged.
            PagedItems = Core.Entities.Item.GetPagedList((alias) => "(" + alias + ".ItemType = '" + Utils.EnumToLnString(Entities.ItemType.Cost) + "' OR " + alias + ".ItemType = '" + Utils.EnumToLnString(Entities.ItemType.Service) + "')");
            Units = AppCore.GetCodeDescriptions<Entities.Unit>();
        }

        public PagedList<CodeDescriptionEntity> PagedItems
        {
            get { return GetValue<PagedList<CodeDescriptionEntity>>("PagedItems"); }
            set { SetNewValue(value, "PagedItems"); }
        }


        /// <summary>
        /// Message template filled with the model's local currency code; it reads ModelInstance
        /// without a null check.
        /// </summary>
        public string UnitCostLabel
        {
            get { return Messages["UnitCostMessage", ModelInstance.LocalCurrencyCode]; }
        }


        /// <summary>
        /// Unit cost can be typed only for a free-text cost: it needs a model, an item code that is
        /// null or whitespace, and edit permission. Virtual so the rental variant can lock it.
        /// </summary>
        public virtual bool IsUnitCostEditable
        {
            get
            {
                var editable = false;
                if (ModelInstance != null && string.IsNullOrWhiteSpace(ModelInstance.ItemCode) &&
                    IsChangingAllowed)
                {
                    editable = true;
                }
                return editable;
            }
        }

        /// <summary>
        /// Link shows only when an item is chosen and the "EasyNavigationToItemSerialInformation"
        /// feature is on; false while no model is loaded.
        /// </summary>
        public bool IsItemHyperlinkActive
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                return (!string.IsNullOrEmpty(ModelInstance.ItemCode)) && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }
        /// <summary>
        /// Remembers the last value written through the setter; the getter reads the model instead
        /// of this field.
        /// </summary>
        private string _UnitCode = null;
        public string UnitCode
        {
            get { return ModelInstance.ActualQuantityUnitCode; }
            set
            {
                // Writes the same code to both the quantity unit and the unit cost price unit so
                // they stay aligned; a null value always passes the check and is written.
                if (value == null || !value.Equals(_UnitCode))
                {
                    ModelInstance.ActualQuantityUnitCode = value;
                    ModelInstance.UnitCostPriceUnit = value;
                    _UnitCode = value;
                    RaisePropertyChanged("UnitCode");
                }
            }
        }

        /// <summary>
        /// Clearing the item clears the quantity, otherwise defaults come from the item. The lookup
        /// runs either way, so ItemSignalCode becomes null when no item matches the code.
        /// </summary>
        public void ItemChanged()
        {
            if (string.IsNullOrEmpty(ModelInstance.ItemCode))
            {
                ModelInstance.ActualQuantity = null;
            }
            else
            {
                OtherCostBusinessRules.SetDefaultOtherValues(ModelInstance.ItemCode, ModelInstance);
            }
            var item = Item.GetItemByCode(ModelInstance.ItemCode);
            ModelInstance.ItemSignalCode = item?.ItemSignalCode;
            RaisePropertyChanged("IsUnitEnabled");
            RaisePropertyChanged("IsItemHyperlinkActive");
            RefreshDerivedProperties();
        }
        /// <summary>
        /// An alert needs all of these: the "ItemSignals" feature is on, the item code changed or
        /// the record is new, a signal code is set, and the signal read through the given
        /// connection is marked Free.
        /// </summary>
        protected override void SetWarnings(IDataConnection connection, IValidatableOtherCostModel validatableModel)
        {
            if (FeatureActive.Instance.IsActive("ItemSignals"))
            {
                if (validatableModel.IsDirty("ItemCode") || validatableModel.EntityState == EntityState.New)
                {
                    if (!string.IsNullOrEmpty(validatableModel.ItemSignalCode))
                    {
                        var itemSignal = ItemSignal.GetItemSignalByCode(connection, validatableModel.ItemSignalCode);
                        if (itemSignal != null && itemSignal.UseInService == UseInService.Free)
                        {
                            CommonAppCore.EventBus.Publish(new Alert(this, itemSignal.Description));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After the base refresh, re-raises the label, editability, link and unit so bindings
        /// reread them.
        /// </summary>
        protected override void RefreshDerivedProperties(bool includeModelInstance = true)
        {
            base.RefreshDerivedProperties(includeModelInstance);
            RaisePropertyChanged("UnitCostLabel");
            RaisePropertyChanged("IsUnitCostEditable");
            RaisePropertyChanged("IsItemHyperlinkActive");
            RaisePropertyChanged("UnitCode");
        }

        public void RefreshCachedLists(string listName = null)
        {
        }

        /// <summary>
        /// The subscription is released before base disposal.
        /// </summary>
        public override void Dispose()
        {
            if (_cacheClearedSubscription != null)
                _cacheClearedSubscription.Dispose();

            base.Dispose();
        }
    }
}
