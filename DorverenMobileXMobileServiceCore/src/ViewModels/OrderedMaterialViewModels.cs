/*
 * View models for ordered materials. The service-order list loads materials grouped under
 * service-order headers and narrows them by search text and status. A container holds the search
 * text and the status choices that list compares against. A detail view shows one service-car
 * ordered material, and a list-item type wraps service-car rows for lists. Loading and filtering
 * run as named jobs on CommonAppCore.JobQueue. SyncFinished subscriptions queue a refresh when a
 * down-sync includes the entity each view depends on, and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Shows ordered materials grouped under service-order headers. Call Initialize after
    /// construction: it stores the filters, subscribes to sync messages and queues the first load.
    /// </summary>
    public class OrderedMaterialListViewModel : ListViewModel
    {
        /// <summary>
        /// Subscription to SyncFinished messages, created in Initialize and released in Dispose.
        /// </summary>
        WeakSubscription<SyncFinished> _syncFinishedToken;

        /// <summary>
        /// Service order code that restricts the list. Null or empty means no restriction;
        /// FilterServiceOrderRemoved sets it back to null.
        /// </summary>
        private string _filterServiceOrder;
        /// <summary>
        /// "All" means no status filter. Other values are either a composed-status enum name or
        /// "NotCompleted", as offered by OrderedMaterialsContainerViewModel.
        /// </summary>
        private string _statusFilter = "All";

        public void Initialize(string filterServiceOrder, string searchText, string statusFilter)
        {
            _filterServiceOrder = filterServiceOrder;
            SearchText = searchText;
            // The StatusFilter setter turns a null argument into "All".
            StatusFilter = statusFilter;

            // Only a down-sync that included ServiceOrder entities queues a reload; other syncs
            // are ignored.
            _syncFinishedToken = new WeakSubscription<SyncFinished>(x =>
            {
                if (x.Content.DownSyncEntities.Exists(y => (y.Name == "ServiceOrder")))
                {
                    Refresh();
                }
            });

            // Queues the first load without waiting for a sync.
            Refresh();
        }

        public override void Dispose()
        {
            // Null-conditional, because the token exists only once Initialize has run.
            _syncFinishedToken?.Dispose();
            base.Dispose();
        }

        public void Refresh()
        {
            // Queued under the same tag string as the search and status jobs.
            CommonAppCore.JobQueue.AddJob("RefreshOrderedMaterialsList", (s) => BeginRefresh(s), new string[] { "OrderedMaterialServiceOrder" });  
        }

        private JobResult BeginRefresh(JobResult jobResult)
        {
            // Reloads the full header list for the current service-order restriction.
            OrderedMaterials = OrderedMaterialListItemViewModel.GetOrderedMaterialsServiceOrders(_filterServiceOrder);

            // Re-derives the filtered list from the freshly loaded headers, so the visible list
            // never shows results from an earlier load.
            jobResult = BeginDeriveFilteredMaterials(jobResult);

            // The banner flags follow the restriction: a non-empty code shows it, and anything
            // else hides it and clears its text.
            if (!string.IsNullOrEmpty(_filterServiceOrder))
            {
                FilterServiceOrderActive = true;
                FilterServiceOrderText = _filterServiceOrder;
            }
            else
            {
                FilterServiceOrderActive = false;
                FilterServiceOrderText = null;
            }

            return jobResult;
        }

        private JobResult BeginDeriveFilteredMaterials(JobResult jobResult)
        {
            // With blank search text (null, empty or whitespace) and status "All", the filtered
            // list is the same collection instance as OrderedMaterials.
            if (string.IsNullOrWhiteSpace(SearchText) && StatusFilter == "All")
            {
                FilteredOrderedMaterials = OrderedMaterials;
            }
            else
            {
                List<OrderedMaterialListItemViewModel> filteredMaterials = new List<OrderedMaterialListItemViewModel>();

                // Loads a second header list rather than reusing OrderedMaterials, because the
                // loop below clears and refills the OrderedMaterials of the headers it works on.
                var orderHeaders = OrderedMaterialListItemViewModel.GetOrderedMaterialsServiceOrders(_filterServiceOrder);

                foreach (var orderHeader in orderHeaders)
                {
                    // A header that matches the search under "All" is added with all of its
                    // materials. When a status filter is set, a header match alone is not enough
                    // and each material is checked.
                    if (StatusFilter == "All" && OrderedMaterialHeaderMatchesSearchText(orderHeader))
                    {
                        filteredMaterials.Add(orderHeader);
                        continue;
                    }
                    // ToList takes a snapshot, since the body may Clear and Add to this same
                    // collection, and changing a collection while enumerating it throws.
                    foreach (var material in orderHeader.OrderedMaterials.ToList())
                    {
                        if (StatusFilter != "All")
                        {
                            // "NotCompleted" keeps Open, InProcess and Canceled materials. Any
                            // other value is compared with the enum name, so a filter of "Open"
                            // keeps only materials whose ComposedStatus.ToString() is "Open".
                            if (StatusFilter == "NotCompleted")
                            {
                                if (material.ComposedStatus != OrderedMaterialComposedStatus.Open &&
                                    material.ComposedStatus != OrderedMaterialComposedStatus.InProcess &&
                                    material.ComposedStatus != OrderedMaterialComposedStatus.Canceled)
                                    continue;
                            }
                            else if (material.ComposedStatus.ToString() != StatusFilter)
                                continue;
                        }

                        if (OrderedMaterialMatchesSearchText(material))
                        {
                            // Materials are grouped under this order header. When it is not in
                            // the filtered list yet, it is added with its OrderedMaterials emptied,
                            // so only the matching materials become its children.
                            var orderParent = filteredMaterials.Where(x => (x == orderHeader)).FirstOrDefault();
                            // Take a header with materials A, B and C where only B passes. A is
                            // skipped, B empties the header's list and adds the header, ending
                            // with [B], and C is skipped. Headers with no passing material are
                            // left out.
                            if (orderParent == null)
                            {
                                orderHeader.OrderedMaterials.Clear();
                                filteredMaterials.Add(orderHeader);
                                orderParent = orderHeader;
                            }
                            orderParent.OrderedMaterials.Add(material);
                        }
                    }
                }

                // A new collection is assigned, so the property setter reports the change to
                // bindings.
                FilteredOrderedMaterials = new System.Collections.ObjectModel.ObservableCollection<OrderedMaterialListItemViewModel>(filteredMaterials);
            }
            return jobResult;
        }

        #region filtering

        /// <summary>
        /// Plain auto-property with no change notification. It is set by Initialize and
        /// SearchTextChanged.
        /// </summary>
        public string SearchText { get; set; } = "";

        /// <summary>
        /// True when any header-level field matches: sold-to partner code, partner description,
        /// service order code, or planned start converted to a string.
        /// </summary>
        private bool OrderedMaterialHeaderMatchesSearchText(OrderedMaterialListItemViewModel material)
        {
            OrderedMaterialListItemModel orderedMaterial = material.ModelInstance;
            if (orderedMaterial.ServiceOrderSoldToBusinessPartnerCode.MatchesSearchText(SearchText) ||
                orderedMaterial.ServiceOrderBusinessPartnerDescription.MatchesSearchText(SearchText) ||
                orderedMaterial.ServiceOrderCode.MatchesSearchText(SearchText) ||
                material.OrderPlannedStartDateTime.ToString().MatchesSearchText(SearchText))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when any one field of the material matches, covering raw model fields as well as
        /// the view model's composed display texts and translated status.
        /// </summary>
        private bool OrderedMaterialMatchesSearchText(OrderedMaterialListItemViewModel material)
        {
            OrderedMaterialListItemModel orderedMaterial = material.ModelInstance;
            if (orderedMaterial.CarrierCode.MatchesSearchText(SearchText) ||
                orderedMaterial.CarrierDescription.MatchesSearchText(SearchText) ||
                orderedMaterial.ItemCode.MatchesSearchText(SearchText) ||
                orderedMaterial.ItemDescription.MatchesSearchText(SearchText) ||
                orderedMaterial.OrderedQuantityUnitCode.MatchesSearchText(SearchText) ||
                orderedMaterial.OrderedQuantityValue.ToString().MatchesSearchText(SearchText) ||
                orderedMaterial.OrderPlannedStartDisplayDateTime.ToString().MatchesSearchText(SearchText) ||
                orderedMaterial.PlannedReceiptDisplayDateTime.ToString().MatchesSearchText(SearchText) ||
                orderedMaterial.ReceivedQuantityValue.ToString().MatchesSearchText(SearchText) ||
                orderedMaterial.ReceivedQuantityUnitCode.MatchesSearchText(SearchText) ||
                orderedMaterial.ServiceOrderSoldToBusinessPartnerCode.MatchesSearchText(SearchText) ||
                orderedMaterial.ServiceOrderBusinessPartnerDescription.MatchesSearchText(SearchText) ||
                orderedMaterial.ServiceOrderCode.MatchesSearchText(SearchText) ||
                orderedMaterial.ShipFromTypeString.MatchesSearchText(SearchText) ||
                orderedMaterial.ShippedQuantityValue.ToString().MatchesSearchText(SearchText) ||
                orderedMaterial.ShipToBusinessPartnerDescription.MatchesSearchText(SearchText) ||
                orderedMaterial.ShipToCode.MatchesSearchText(SearchText) ||
                orderedMaterial.ShipToTypeString.MatchesSearchText(SearchText) ||
                orderedMaterial.ShipToWarehouseDescription.MatchesSearchText(SearchText) ||
                material.ItemDisplayText.MatchesSearchText(SearchText) ||
                material.OrderPlannedStartDateTime.ToString().MatchesSearchText(SearchText) ||
                material.PlannedReceiptDateTime.ToString().MatchesSearchText(SearchText) ||
                material.ShipToDisplayText.MatchesSearchText(SearchText) ||
                material.ComposedStatusTranslatedDisplayText.MatchesSearchText(SearchText))
            {
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Full loaded header list, replaced on each refresh.
        /// </summary>
        public ObservableCollection<OrderedMaterialListItemViewModel> OrderedMaterials
        {
            get { return GetValue<ObservableCollection<OrderedMaterialListItemViewModel>>("OrderedMaterials"); }
            set { SetValue("OrderedMaterials", value); }
        }

        /// <summary>
        /// List the view shows. It is either the same instance as OrderedMaterials or a new
        /// collection of matching headers.
        /// </summary>
        public ObservableCollection<OrderedMaterialListItemViewModel> FilteredOrderedMaterials
        {
            get { return GetValue<ObservableCollection<OrderedMaterialListItemViewModel>>("FilteredOrderedMaterials"); }
            set { SetValue("FilteredOrderedMaterials", value); }
        }

        /// <summary>
        /// Set by BeginRefresh from the current service-order restriction.
        /// </summary>
        public bool FilterServiceOrderActive
        {
            get { return GetValue<bool>("FilterServiceOrderActive"); }
            set { SetValue("FilterServiceOrderActive", value); }
        }

        public string FilterServiceOrderText
        {
            get { return GetValue<string>("FilterServiceOrderText"); }
            set { SetValue("FilterServiceOrderText", value); }
        }

        /// <summary>
        /// Backed by a plain field without change notification, and null becomes "All".
        /// </summary>
        public string StatusFilter
        {
            get { return _statusFilter; }
            set { _statusFilter = value ?? "All"; }
        }

        /// <summary>
        /// Queues only a re-derivation. With blank search text and "All", that reuses the already
        /// loaded OrderedMaterials. Otherwise headers are loaded again inside the derivation.
        /// </summary>
        public void SearchTextChanged(string searchText)
        {
            SearchText = searchText;
            CommonAppCore.JobQueue.AddJob("BeginDeriveFilteredMaterials", (s) => BeginDeriveFilteredMaterials(s), new string[] { "OrderedMaterialServiceOrder" });
        }

        /// <summary>
        /// Same as SearchTextChanged, but for the status value.
        /// </summary>
        public void StatusFilterChanged(string status)
        {
            StatusFilter = status;
            CommonAppCore.JobQueue.AddJob("BeginDeriveFilteredMaterials", (s) => BeginDeriveFilteredMaterials(s), new string[] { "OrderedMaterialServiceOrder" });
        }

        /// <summary>
        /// A full reload is needed, because OrderedMaterials was loaded under the old restriction.
        /// </summary>
        public void FilterServiceOrderRemoved()
        {
            _filterServiceOrder = null;
            Refresh();
        }
    }

    /// <summary>
    /// Holds the search text and the status filter choices. The constructor builds the choices and
    /// selects "All".
    /// </summary>
    public class OrderedMaterialsContainerViewModel : ContainerViewModel
    {
        public OrderedMaterialsContainerViewModel()
        {
            SetStatusFilters();
        }

        public string SearchText
        {
            get { return GetValue<string>("SearchText"); }
            // The private setter means changes go through SetSearchText or ClearSearchText.
            private set { SetValue("SearchText", value); }
        }

        public void SetSearchText(string searchText)
        {
            SearchText = searchText;
        }

        public void ClearSearchText()
        {
            SearchText = "";
        }

        public ObservableCollection<OptionSetItem> StatusFilters
        {
            get { return GetValue<ObservableCollection<OptionSetItem>>("StatusFilters"); }
            set { SetValue("StatusFilters", value); }
        }

        public string SelectedStatusFilter
        {
            get { return GetValue<string>("SelectedStatusFilter"); }
            set { SetValue("SelectedStatusFilter", value); }
        }

        /// <summary>
        /// Builds the choices in order: "All" first, then each composed status except Unknown, then
        /// "NotCompleted". Each key is the string that the list view model's StatusFilter is
        /// compared against.
        /// </summary>
        private void SetStatusFilters()
        {
            ObservableCollection<OptionSetItem> list = new ObservableCollection<OptionSetItem>();

            list.Add(new OptionSetItem("All", CommonAppCore.LabelDictionary["AllStatus"].LabelText));

            foreach (OrderedMaterialComposedStatus status in Enum.GetValues(typeof(OrderedMaterialComposedStatus)))
            {
                // Unknown is not offered as a filter choice.
                if (status == OrderedMaterialComposedStatus.Unknown)
                    continue;
                // GetName returns the same text as ToString for a defined value, so a key such as
                // "Open" matches the ComposedStatus.ToString() comparison in the list filter.
                string statusName = System.Enum.GetName(typeof(OrderedMaterialComposedStatus), status);
                string statusLabel = CommonAppCore.LabelDictionary[status.ToString(), "OrderedMaterialComposedStatus"].LabelText;
                list.Add(new OptionSetItem(statusName, statusLabel));
            }
            // The label for this choice is looked up under the AssignmentStatus category.
            list.Add(new OptionSetItem("NotCompleted", CommonAppCore.LabelDictionary["not.completed", "AssignmentStatus"].LabelText));
            StatusFilters = list;
            // The default selection matches StatusFilter's default of "All".
            SelectedStatusFilter = "All";
        }
    }

    /// <summary>
    /// Detail view of a single service-car ordered material identified by the key passed in. A
    /// down-sync that included ServiceInventoryOrder entities queues a reload.
    /// </summary>
    public class OrderedMaterialServiceCarInfoViewModel : DetailViewModel
    {
        private Interfaces.IOrderedMaterialServiceCarKey _orderedMaterial;
        WeakSubscription<SyncFinished> _syncFinishedToken;

        public OrderedMaterialServiceCarInfoViewModel(Interfaces.IOrderedMaterialServiceCarKey orderedMaterial)
        {
            _orderedMaterial = orderedMaterial;

            // The header label is fixed at construction and not changed by a refresh.
            HeaderText = Labels["OrderedMaterial"].LabelText;

            _syncFinishedToken = new WeakSubscription<SyncFinished>(x =>
            {
                if (x.Content.DownSyncEntities.Exists(y => (y.Name == "ServiceInventoryOrder")))
                {
                    Refresh();
                }
            });

            Refresh();
        }

        public override void Dispose()
        {
            _syncFinishedToken?.Dispose();
            base.Dispose();
        }

        public void Refresh()
        {
            // Queued under the tag "OrderedMaterialServiceCar".
            CommonAppCore.JobQueue.AddJob("RefreshOrderedMaterialServiceCarDetail", (s) => BeginRefresh(s), new string[] { "OrderedMaterialServiceCar" });
        }

        private JobResult BeginRefresh(JobResult jobResult)
        {
            // Replaces the model and then raises change notices, because the display properties
            // below compute from ModelInstance and store nothing of their own.
            ModelInstance = OrderedMaterialServiceCarInfoModel.GetOrderedMaterial(_orderedMaterial);
            RefreshModelRelatedFields();
            return jobResult;
        }
        
        public OrderedMaterialServiceCarInfoModel ModelInstance
        {
            get { return GetValue<OrderedMaterialServiceCarInfoModel>("ModelInstance"); }
            set { SetValue("ModelInstance", value); }
        }

        #region headerinfo

        public string HeaderText
        {
            get { return GetValue<string>("HeaderText"); }
            set { SetValue("HeaderText", value); }
        }

        public string ItemDisplayText
        {
            get
            {
                string content = "";

                if (ModelInstance != null)
                {
                    // Builds the readable identifier from the Item entity type name, the item code
                    // and the item description. Without a model the result is an empty string.
                    content = Model.ComposeReadableIdentifier(typeof(Dorveren.MobileX.MobileService.Core.Entities.Item).Name, ModelInstance.ItemCode, ModelInstance.ItemDescription);
                }
                return content;
            }
            set
            {

            }
        }

        public string ServiceCarWarehouseDisplayText
        {
            get
            {
                string content = "";

                if (ModelInstance != null)
                {
                    // Same pattern, using the car's warehouse code and description.
                    content = Model.ComposeReadableIdentifier(typeof(Dorveren.MobileX.MobileService.Core.Entities.Warehouse).Name, ModelInstance.WarehouseCode, ModelInstance.CarWarehouseDescription);
                }
                return content;
            }
            set
            {

            }
        }

        /// <summary>
        /// Defaults to the business-partner label, which also covers a missing model and any
        /// ship-from type other than the three checked.
        /// </summary>
        public string ShipFromLabelText
        {
            get
            {
                string content = Labels["ShipFromBusinessPartner"].LabelTextWithColon;

                if (ModelInstance != null)
                {
                    if (ModelInstance.ShipFromType == Entities.ShipFromType.Warehouse)
                    {
                        content = Labels["ShipFromWarehouse"].LabelTextWithColon;
                    }
                    else if (ModelInstance.ShipFromType == Entities.ShipFromType.Partner)
                    {
                        content = Labels["ShipFromBusinessPartner"].LabelTextWithColon;
                    }
                    else if (ModelInstance.ShipFromType == Entities.ShipFromType.WorkCenter)
                    {
                        content = Labels["FromWorkcenter"].LabelTextWithColon;
                    }
                }
                return content;
            }
            set
            {

            }
        }

        /// <summary>
        /// Warehouse and partner sources get a composed identifier. Every other type, including
        /// WorkCenter, shows the raw ShipFromCode.
        /// </summary>
        public string ShipFromDisplayText
        {
            get
            {
                string content = "";

                if (ModelInstance != null)
                {
                    if (ModelInstance.ShipFromType == Entities.ShipFromType.Warehouse)
                    {
                        content = Model.ComposeReadableIdentifier(typeof(Dorveren.MobileX.MobileService.Core.Entities.Warehouse).Name, ModelInstance.ShipFromCode, ModelInstance.ShipFromWarehouseDescription);
                    }
                    else if (ModelInstance.ShipFromType == Entities.ShipFromType.Partner)
                    {
                        content = Model.ComposeReadableIdentifier(typeof(Dorveren.MobileX.MobileService.Core.Entities.BusinessPartner).Name, ModelInstance.ShipFromCode, ModelInstance.ShipFromBusinessPartnerDescription);
                    }
                    else
                    {
                        content = ModelInstance.ShipFromCode;
                    }
                }
                return content;
            }
            set
            {

            }
        }

        public string OrderedQuantityDisplayValue
        {
            // Null when there is no model or when the quantity is missing.
            get { return ModelInstance?.OrderedQuantity?.DisplayValue; }
        }

        public string ShippedQuantityDisplayValue
        {
            get { return ModelInstance?.ShippedQuantity?.DisplayValue; }
            set { }
        }

        public string ReceivedQuantityDisplayValue
        {
            get { return ModelInstance?.ReceivedQuantity?.DisplayValue; }
            set { }
        }

        public bool IsShippedQuantityApplicable
        {
            // Delegates to the business rules and passes ModelInstance even when it is null.
            get { return OrderedMaterialServiceCarBusinessRules.IsShippedQuantityApplicable(ModelInstance); }
        }

        public bool IsReceivedQuantityApplicable
        {
            get { return OrderedMaterialServiceCarBusinessRules.IsReceivedQuantityApplicable(ModelInstance); }
        }


        public string CarrierDisplayText
        {
            get
            {
                // Called even without a model, in which case null code and description are passed.
                return Model.ComposeReadableIdentifier(typeof(Dorveren.MobileX.MobileService.Core.Entities.Carrier).Name, ModelInstance?.CarrierCode, ModelInstance?.CarrierDescription);
            }
            set
            {

            }
        }

        public string PlannedReceiptDateTimeDisplayText
        {
            get
            {
                // Formats with the "g" pattern (general date, short time) of the current culture.
                // It returns an empty string when there is no model or no planned receipt value.
                if (ModelInstance != null)
                {
                    if (ModelInstance.PlannedReceiptDisplayDateTime.HasValue)
                    {
                        return string.Format("{0:g}", ModelInstance.PlannedReceiptDisplayDateTime);
                    }
                }

                return "";
            }
        }

        public string OrderDisplayText
        {
            get
            {
                // Three outcomes: an empty string without a model, null when the order number is
                // blank, otherwise the translated origin label, a space and the number.
                string result = "";
                if (ModelInstance != null)
                {
                    if (String.IsNullOrWhiteSpace(ModelInstance.OrderNumber))
                    {
                        result = null;
                    }
                    else
                    {
                        // Looks up the label for the order origin under the
                        // "OrderedMaterialServiceCarOrderOrigin" category.
                        var orderOrigin = CommonAppCore.LabelDictionary[Utils.EnumToLnString(ModelInstance.OrderOrigin), "OrderedMaterialServiceCarOrderOrigin"].LabelText;
                        result = $"{orderOrigin} {ModelInstance.OrderNumber}";
                    }
                }

                return result;
            }
            set
            {

            }
        }

        public string ComposedStatusTranslatedDisplayText
        {
            get
            {
                // The translated status comes from the business rules, which receive the current
                // model.
                return OrderedMaterialServiceCarBusinessRules.GetTranslatedComposedStatus(ModelInstance);
            }
        }

        public bool IsItemHyperlinkActive
        {
            get
            {
                // True only with a model, a non-empty item code and the
                // "EasyNavigationToItemSerialInformation" feature active.
                if (ModelInstance == null)
                    return false;

                return !String.IsNullOrEmpty(ModelInstance.ItemCode)
                    && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }


        /// <summary>
        /// Raises change notifications for the computed properties when the model reloads.
        /// </summary>
        private void RefreshModelRelatedFields()
        {
            // Each name must match a computed property exactly. A new computed property also needs
            // an entry here, or bound views keep showing the value from the previous model.
            RaisePropertyChanged("ItemDisplayText");
            RaisePropertyChanged("ServiceCarWarehouseDisplayText");
            RaisePropertyChanged("ShipFromLabelText");
            RaisePropertyChanged("ShipFromDisplayText");
            RaisePropertyChanged("OrderedQuantityDisplayValue");
            RaisePropertyChanged("ShippedQuantityDisplayValue");
            RaisePropertyChanged("ReceivedQuantityDisplayValue");
            RaisePropertyChanged("IsShippedQuantityApplicable");
            RaisePropertyChanged("IsReceivedQuantityApplicable");
            RaisePropertyChanged("CarrierDisplayText");
            RaisePropertyChanged("PlannedReceiptDateTimeDisplayText");
            RaisePropertyChanged("OrderDisplayText");
            RaisePropertyChanged("ComposedStatusTranslatedDisplayText");
            RaisePropertyChanged("IsItemHyperlinkActive");
        }

        #endregion
    }

    /// <summary>
    /// List row wrapping one service-car ordered material model. Rows are usually built through the
    /// static GetOrderedMaterials.
    /// </summary>
    public class OrderedMaterialServiceCarListItemViewModel : ListItemViewModel
    {
        public OrderedMaterialServiceCarListItemViewModel(OrderedMaterialServiceCarListItemModel model)
        {
            ModelInstance = model;
        }

        public OrderedMaterialServiceCarListItemModel ModelInstance
        {
            get { return GetValue<OrderedMaterialServiceCarListItemModel>("ModelInstance"); }
            set { SetValue("ModelInstance", value); }
        }

        public string ItemDisplayText
        {
            get
            {
                string content = "";

                if (ModelInstance != null)
                {
                    // Composes the identifier from the Item entity type name, the item code and
                    // the description, and returns an empty string without a model.
                    content = Model.ComposeReadableIdentifier(typeof(Dorveren.MobileX.MobileService.Core.Entities.Item).Name, ModelInstance.ItemCode, ModelInstance.ItemDescription);
                }
                return content;
            }
            set
            {

            }
        }
     
        public DateTime? PlannedReceiptDateTime
        {
            get
            {
                if (ModelInstance != null)
                {
                    // Passes through the model's display date and returns null without a model.
                    return ModelInstance.PlannedReceiptDisplayDateTime;
                }

                return null;
            }
            set
            {

            }
        }

        public string CarrierDisplayText
        {
            get
            {
                // Called even without a model, in which case null code and description are passed.
                return Model.ComposeReadableIdentifier(typeof(Dorveren.MobileX.MobileService.Core.Entities.Carrier).Name, ModelInstance?.CarrierCode, ModelInstance?.CarrierDescription);
            }
            set
            {

            }
        }

        public string ComposedStatusTranslatedDisplayText
        {
            get
            {
                return OrderedMaterialServiceCarBusinessRules.GetTranslatedComposedStatus(ModelInstance);
            }
        }
        public OrderedMaterialServiceCarComposedStatus ComposedStatus
        {
            // The status is derived by the business rules from the model rather than read from a
            // stored field.
            get { return OrderedMaterialServiceCarBusinessRules.GetComposedStatus(ModelInstance); }
        }

        /// <summary>
        /// Wraps each model returned by the model-layer query in a row view model, keeping the
        /// query's order. When itemCode is omitted, null is passed through to the query.
        /// </summary>
        public static ObservableCollection<OrderedMaterialServiceCarListItemViewModel> GetOrderedMaterials(string carWarehouseCode, string itemCode = null)
        {
            ObservableCollection<OrderedMaterialServiceCarListItemViewModel> orderedMaterials = new ObservableCollection<OrderedMaterialServiceCarListItemViewModel>();

            List<OrderedMaterialServiceCarListItemModel> orderedMaterialServiceCarModels = OrderedMaterialServiceCarListItemModel.GetOrderedMaterials(carWarehouseCode, itemCode);

            OrderedMaterialServiceCarListItemViewModel vm = null;
            foreach (OrderedMaterialServiceCarListItemModel orderedMaterialServiceCarModel in orderedMaterialServiceCarModels)
            {
                vm = new OrderedMaterialServiceCarListItemViewModel(orderedMaterialServiceCarModel);
                orderedMaterials.Add(vm);
            }
            return orderedMaterials;
        }

        public bool IsReceivedQuantityApplicable
        {
            // The same rule as the detail view, applied to this row's model.
            get { return OrderedMaterialServiceCarBusinessRules.IsReceivedQuantityApplicable(ModelInstance); }
        }

        public string OrderProgressText
        {
            get
            {
                // Chooses the progress message. When received quantity applies, the
                // "ReceivedXOutOfYUnits" message is filled with received, ordered and unit code,
                // so 2 received of 5 ordered in unit "pcs" passes 2, 5 and "pcs". Otherwise the
                // shipped quantity fills "ShippedXOutOfYUnits".
                if (IsReceivedQuantityApplicable)
                {
                    return Messages["ReceivedXOutOfYUnits", ModelInstance.ReceivedQuantityValue, ModelInstance.OrderedQuantityValue, ModelInstance.OrderedQuantityUnitCode];
                }
                else
                {
                    return Messages["ShippedXOutOfYUnits", ModelInstance.ShippedQuantityValue, ModelInstance.OrderedQuantityValue, ModelInstance.OrderedQuantityUnitCode];
                }
            }
        }
    }
}
