/*
 * Shows one item's details read from the local database, optionally adjusted by the context of a
 * service order. Initialize stores the item code and the service order number, and Show queues a
 * job that runs BeginShow. BeginShow reads the model and, when the service order header is found,
 * overwrites the delivery type, prices and warehouse code from the most specific data level
 * available. It then publishes the model, and the action given to the queue with the job raises
 * change notifications for every display property. All display properties are computed from
 * ModelInstance on each read and fall back to null, empty or false while it is unset.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ItemDetailDisplayViewModel : DetailViewModel
    {
        /// <summary>
        /// Item code handed to BeginShow. The job lambda reads this field when the job runs, not
        /// when it is queued, so the value current at run time is used.
        /// </summary>
        private string _item;
        /// <summary>
        /// Optional service order number. When it is null or whitespace, BeginShow skips all
        /// level-based overrides.
        /// </summary>
        private string _serviceOrder;

        /// <summary>
        /// Sets the item to display and the optional service order whose data is used
        /// to determine delivery type, prices and warehouse.
        /// </summary>
        public void Initialize(string item, string serviceOrder = null)
        {
            // Both fields must be set before Show. Calling Initialize again while a queued job has
            // not yet run changes what that job reads.
            _item = item;
            _serviceOrder = serviceOrder;
        }

        /// <summary>
        /// Refreshes the _view_model_ instance using the current state.
        /// Enqueues a _job_ into the _job_queue_ with the name (ShowItem) and allowed
        /// _namespaces_ _Item_, _ItemByBusinessPartner_, _ItemByBusinessPartnerByOfficeOrSite_ and _ItemByOfficeOrSite_.
        /// </summary>
        public void Show()
        {
            // The string array lists the namespaces the job is allowed to use, matching the
            // entities BeginShow reads through Item and ItemDataByLevel.
            CommonAppCore.JobQueue.AddJob(
                "ShowItem",
                new Func<JobResult, JobResult>((s) => {
                    return BeginShow(s, _item);
                }),                
                new Action<JobResult>((r) => {                                        
                    // The display properties have no backing storage, so bound views re-read them
                    // only after these notifications. That is why the action passed alongside the
                    // job raises them.
                    RefreshDerivedProperties();
                }),
                new string[] { 
                    "Item", 
                    "ItemByBusinessPartner",
                    "ItemByBusinessPartnerByOfficeOrSite", 
                    "ItemByOfficeOrSite"  
                } );
        }


        /// <summary>
        /// Uses read _job_ method to read the actual state from LN.
        /// </summary>
        /// <param name="jobResult"></param>
        /// <returns>_jobResult_ from the _model_ method.</returns>
        public JobResult BeginShow(JobResult jobResult, string itemCode )
        {
            //read data from local db
            ItemDetailDisplayModel model = ItemDetailDisplayModel.Read(CommonAppCore.DataConnection, itemCode);
            // Changing is switched off for this view model before any values are derived.
            SetIsChangingAllowed(false);

            //read item fro BOD
            Item item = Item.GetItemByCode(itemCode);
            // Without a service order, the model keeps the delivery type, prices and warehouse
            // exactly as the local read returned them.
            if(!string.IsNullOrWhiteSpace(_serviceOrder))
            {
                //read service order header
                ServiceOrder serviceOrderHeader = ServiceOrder.GetServiceOrder(CommonAppCore.DataConnection, _serviceOrder);
                // An order number that resolves to no header takes the same path as having no
                // order.
                if (serviceOrderHeader != null)
                {
                    // Bundles the item with the order's sold-to and ship-to partners, its service
                    // department and order date, with the fourth context argument left null. The
                    // Determine methods below then pick values from the levels this object
                    // exposes.
                    var itemDataByLevel = new ItemDataByLevel(item, serviceOrderHeader.SoldToBusinessPartner, serviceOrderHeader.ShipToBusinessPartner, serviceOrderHeader.ServiceDepartment, null, serviceOrderHeader.OrderDate);
                    // The three Determine calls write disjoint fields of the model, so their order
                    // does not change the result.
                    DetermineDeliveryType(model, itemDataByLevel);
                    DetermineSalesAndServicePrice(model, itemDataByLevel);
                    DetermineWarehouse(model, itemDataByLevel);
                }
            }
            // Assigned only after all overrides, so observers of ModelInstance see the finished
            // model in a single change.
            ModelInstance = model;            
            return jobResult;
        }

        /// <summary>
        /// get / set _model_instance_.
        /// </summary>
        public ItemDetailDisplayModel ModelInstance { get { return GetValue<ItemDetailDisplayModel>("ModelInstance"); } set { SetValue<ItemDetailDisplayModel>("ModelInstance", value); } }

        /// <summary>
        /// Composite string for item code and description
        /// </summary>
        public string ItemText
        {
            get
            {
                // Combines the item code and description into one readable identifier tagged with
                // the entity name.
                return ModelInstance == null ? null : Model.ComposeReadableIdentifier(
                   typeof(Item).Name,
                   ModelInstance.Code,
                   ModelInstance.Description);
            }
            // Assignments are ignored here and in the other empty setters. Values change only by
            // replacing ModelInstance.
            set
            {
            }
        }

        /// <summary>
        /// Metod for getting Inventory Unit Properties
        /// </summary>
        public string InventoryUnit
        {
            get
            {
                return ModelInstance == null ? null : Model.ComposeReadableIdentifier(
                   typeof(Unit).Name,
                   ModelInstance.InventoryUnitCode,
                   ModelInstance.UnitDescription);
            }
            set
            {
            }
        }

        /// <summary>
        /// Service Department property
        /// </summary>
        public string ServiceDepartment
        {
            get
            {
                return ModelInstance == null ? null : Model.ComposeReadableIdentifier(
                   typeof(Department).Name,
                   ModelInstance.ServiceDepartmentCode,
                   ModelInstance.DepartmentDescription);
            }
            set
            {
            }
        }


        /// <summary>
        /// Sales Price Display value property
        /// </summary>
        public string SalesPriceDisplayValue
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // All four price parts come from the model, and LnPrice renders them into the
                // display string returned below.
                LnPrice price = new LnPrice(
                    ModelInstance.SalesPriceValue,
                    ModelInstance.SalesPriceCurrencyCode,
                    ModelInstance.SalesPriceUnitCode,
                    ModelInstance.SalesPriceDisplayFormat);

                return price.DisplayValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Service Price Display value property
        /// </summary>
        public string ServicePriceDisplayValue
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                LnPrice price = new LnPrice(
                   ModelInstance.ServicePriceValue,
                   ModelInstance.ServicePriceCurrencyCode,
                   ModelInstance.ServicePriceUnitCode,
                   ModelInstance.ServicePriceDisplayFormat);
                return price.DisplayValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Warehouse Information
        /// </summary>
        public string Warehouse
        {
            get
            {
                return ModelInstance == null ? null : Model.ComposeReadableIdentifier(
                   typeof(Warehouse).Name,
                   ModelInstance.WarehouseCode,
                   ModelInstance.WarehouseDescription);
            }
            set
            {
            }
        }

        public string Ownership
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Returns an empty string for a blank ownership value, distinct from the null
                // returned while no model is loaded.
                if (!string.IsNullOrWhiteSpace(ModelInstance.OwnershipString))
                {
                    // The ownership value is the key into the "ItemOwnership" label group, so the
                    // text shown is the label's text, not the raw value.
                    return Labels[ModelInstance.OwnershipString, "ItemOwnership"].LabelText;
                }
                else
                {
                    return "";
                }

            }
            set
            {
            }
        }

        public string SalesPriceMessage
        {
            get
            {
                // The message is parameterised with the sales price currency and unit.
                // ServicePriceMessage does the same with the service price parts.
                return ModelInstance == null ? null : Messages["SalesPriceMessage", ModelInstance.SalesPriceCurrencyCode, ModelInstance.SalesPriceUnitCode];
            }
            set
            {
            }
        }

        public string ServicePriceMessage
        {
            get
            {
                return ModelInstance == null ? null : Messages["ServicePriceMessage", ModelInstance.ServicePriceCurrencyCode, ModelInstance.ServicePriceUnitCode];
            }
            set
            {
            }
        }

        /// <summary>
        /// properties for visibility
        /// </summary>
        public bool IsInventoryUnitVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                // Hidden when the inventory unit code is null or empty, even though the
                // InventoryUnit text would still be composed.
                return !String.IsNullOrEmpty(ModelInstance.InventoryUnitCode);
            }
        }

        public bool IsServiceDepartmentVisible
        {
            get
            {
                // Constant false, so the ServiceDepartment text is never shown, whatever the model
                // holds.
                return false;
            }
        }

        public bool IsSalesPriceVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                // Both conditions must hold: the PricingInformation feature must be active and the
                // model must carry a display format. A price value without a format stays hidden.
                return FeatureActive.Instance.IsActive("PricingInformation") && ModelInstance.SalesPriceDisplayFormat != null;
            }
            set
            {
            }
        }

        public bool IsServicePriceVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                return FeatureActive.Instance.IsActive("PricingInformation") && ModelInstance.ServicePriceDisplayFormat != null;
            }
            set
            {
            }
        }

        public bool IsWarehouseVisible
        {
            get
            {
                // Constant false, so the Warehouse text is never shown even after
                // DetermineWarehouse sets a code.
                return false;
            }
        }

        public bool IsOwnerVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                // Uses IsNullOrEmpty, so a whitespace-only ownership value makes the row visible
                // while Ownership returns an empty string.
                return !String.IsNullOrEmpty(ModelInstance.OwnershipString);
            }
        }

        public bool IsRepairableVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                // A null IsRepairable means no value is known and hides the row. Both true and
                // false show it.
                return ModelInstance.IsRepairable != null;
            }
        }

        /// <summary>
        /// Precedence runs business partner by office, then business partner, then office, then
        /// item. For example, with no partner data but an office record present, the office's
        /// delivery type wins.
        /// </summary>
        private void DetermineDeliveryType(ItemDetailDisplayModel model, ItemDataByLevel itemDataByLevel)
        {
            if (itemDataByLevel.BusinessPartnerByOffice != null)
            {
                model.DeliveryType = itemDataByLevel.BusinessPartnerByOffice.DeliveryType;
            }
            else if (itemDataByLevel.BusinessPartner != null)
            {
                model.DeliveryType = itemDataByLevel.BusinessPartner.DeliveryType;
            }
            else if (itemDataByLevel.Office != null)
            {
                model.DeliveryType = itemDataByLevel.Office.DeliveryType;
            }
            else
            {
                model.DeliveryType = itemDataByLevel.Item.DeliveryType;
            }
        }

        /// <summary>
        /// Prices come only from the office level or the item level, and partner levels are not
        /// consulted. All eight fields are copied from the same level, so currency, unit and format
        /// always match the value they describe.
        /// </summary>
        private void DetermineSalesAndServicePrice(ItemDetailDisplayModel model, ItemDataByLevel itemDataByLevel)
        {
            if (itemDataByLevel.Office != null)
            {
                model.SalesPriceValue = itemDataByLevel.Office.SalesPriceValue;
                model.SalesPriceCurrencyCode = itemDataByLevel.Office.SalesPriceCurrencyCode;
                model.SalesPriceDisplayFormat = itemDataByLevel.Office.SalesPriceDisplayFormat;
                model.SalesPriceUnitCode = itemDataByLevel.Office.SalesPriceUnitCode;

                model.ServicePriceValue = itemDataByLevel.Office.ServicePriceValue;
                model.ServicePriceCurrencyCode = itemDataByLevel.Office.ServicePriceCurrencyCode;
                model.ServicePriceDisplayFormat = itemDataByLevel.Office.ServicePriceDisplayFormat;
                model.ServicePriceUnitCode = itemDataByLevel.Office.ServicePriceUnitCode;
            }
            else
            {
                model.SalesPriceValue = itemDataByLevel.Item.SalesPriceValue;
                model.SalesPriceCurrencyCode = itemDataByLevel.Item.SalesPriceCurrencyCode;
                model.SalesPriceDisplayFormat = itemDataByLevel.Item.SalesPriceDisplayFormat;
                model.SalesPriceUnitCode = itemDataByLevel.Item.SalesPriceUnitCode;

                model.ServicePriceValue = itemDataByLevel.Item.ServicePriceValue;
                model.ServicePriceCurrencyCode = itemDataByLevel.Item.ServicePriceCurrencyCode;
                model.ServicePriceDisplayFormat = itemDataByLevel.Item.ServicePriceDisplayFormat;
                model.ServicePriceUnitCode = itemDataByLevel.Item.ServicePriceUnitCode;
            }
        }

        /// <summary>
        /// Uses the same precedence as the delivery type. The two partner levels supply
        /// MaterialWarehouseCode, while the office and item levels supply WarehouseCode.
        /// </summary>
        private void DetermineWarehouse(ItemDetailDisplayModel model, ItemDataByLevel itemDataByLevel)
        {
            if (itemDataByLevel.BusinessPartnerByOffice != null)
            {
                model.WarehouseCode = itemDataByLevel.BusinessPartnerByOffice.MaterialWarehouseCode;
            }
            else if (itemDataByLevel.BusinessPartner != null)
            {
                model.WarehouseCode = itemDataByLevel.BusinessPartner.MaterialWarehouseCode;
            }
            else if (itemDataByLevel.Office != null)
            {
                model.WarehouseCode = itemDataByLevel.Office.WarehouseCode;
            }
            else
            {
                model.WarehouseCode = itemDataByLevel.Item.WarehouseCode;
            }
        }

        /// <summary>
        /// Every computed property the view binds to must be listed here. A property added without
        /// a notification keeps showing its first value after Show completes.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("IsInventoryUnitVisible");
            RaisePropertyChanged("IsServiceDepartmentVisible");
            RaisePropertyChanged("IsSalesPriceVisible");
            RaisePropertyChanged("IsServicePriceVisible");
            RaisePropertyChanged("IsWarehouseVisible");
            RaisePropertyChanged("IsOwnerVisible");
            RaisePropertyChanged("IsRepairableVisible");
            RaisePropertyChanged("ItemText");               
            RaisePropertyChanged("InventoryUnit");
            RaisePropertyChanged("ServiceDepartment");
            RaisePropertyChanged("SalesPriceDisplayValue");
            RaisePropertyChanged("ServicePriceDisplayValue");
            RaisePropertyChanged("SalesPriceMessage");
            RaisePropertyChanged("ServicePriceMessage");
            RaisePropertyChanged("Warehouse");
            RaisePropertyChanged("Ownership");
        }
    }
}
