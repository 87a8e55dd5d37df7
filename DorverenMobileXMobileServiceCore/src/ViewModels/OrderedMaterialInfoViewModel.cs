/*
 * Shows the details of one ordered material. The constructor keeps the lookup key, sets the header
 * label, subscribes to sync-finished messages and queues a first load. Each load runs as a job
 * that replaces ModelInstance and then raises change notifications for every derived property.
 * Those properties compute their text from ModelInstance on each read and fall back to an empty
 * string, null or a default label while no model is loaded. Their setters discard any assigned
 * value.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class OrderedMaterialInfoViewModel : DetailViewModel
    {
        /// <summary>
        /// Lookup key passed to OrderedMaterialInfoModel.GetOrderedMaterial on every refresh. It is
        /// only assigned in the constructor.
        /// </summary>
        private IOrderedMaterialServiceOrderKey _orderedMaterial;
        /// <summary>
        /// Kept in a field so that Dispose can release the sync subscription.
        /// </summary>
        private WeakSubscription<SyncFinished> _syncFinishedToken;

        public OrderedMaterialInfoViewModel(IOrderedMaterialServiceOrderKey orderedMaterial)
        {
            _orderedMaterial = orderedMaterial;
            HeaderText = Labels["OrderedMaterial"].LabelText;

            // Reacts only when the finished sync's downloaded entities include one named
            // "ServiceOrder". Syncs of other entities leave the page as it is. The handler only
            // queues a job, so no loading happens inside the message callback itself.
            _syncFinishedToken = new WeakSubscription<SyncFinished>(e =>
            {
                if (e.Content.DownSyncEntities.Exists(d => d.Name == "ServiceOrder"))
                {
                    Refresh();
                }
            });

            // Initial load. ModelInstance stays null until the queued job runs, so until then the
            // getters return their fallback values.
            Refresh();
        }

        public override void Dispose()
        {
            // Releases the sync subscription before the base class cleans up.
            _syncFinishedToken?.Dispose();

            base.Dispose();
        }

        public void Refresh()
        {
            // Does not load directly. It hands BeginRefresh to the shared job queue under this job
            // name, together with the string array. Each call, including calls triggered by sync
            // messages, adds another job.
            CommonAppCore.JobQueue.AddJob("RefreshOrderedMaterialDetail", (jobResult) => BeginRefresh(jobResult), new string[] { "OrderedMaterialServiceOrder" });
        }

        /// <summary>
        /// Job body. It reloads the model from the stored key, notifies bindings and returns the
        /// incoming job result unchanged.
        /// </summary>
        private JobResult BeginRefresh(JobResult jobResult)
        {
            ModelInstance = OrderedMaterialInfoModel.GetOrderedMaterial(_orderedMaterial);
            // Must run after the assignment above so that the getters read the new model. The
            // derived properties have no stored value of their own, so without this call bound
            // views would only see ModelInstance change.
            RefreshModelRelatedFields();

            return jobResult;
        }

        public OrderedMaterialInfoModel ModelInstance
        {
            get { return GetValue<OrderedMaterialInfoModel>(); }
            set { SetValue(value); }
        }

        public string HeaderText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Empty while no model is loaded. Otherwise the text is composed from the "Item" type
        /// name, the item code and the description.
        /// </summary>
        public string ItemDisplayText
        {
            get
            {
                string itemDisplayText = "";

                if (ModelInstance is not null)
                {
                    itemDisplayText = Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(Item).Name, ModelInstance.ItemCode, ModelInstance.ItemDescription);
                }

                return itemDisplayText;
            }

            // Assignments are ignored; the value is always derived from ModelInstance.
            set
            {
            }
        }

        /// <summary>
        /// Starts from the business-partner label and switches to the warehouse label only for
        /// Warehouse. Any other ShipFromType, or a null model, keeps the business-partner label.
        /// </summary>
        public string ShipFromLabelText
        {
            get
            {
                string shipFromLabelText = Labels["ShipFromBusinessPartner"].LabelTextWithColon;

                if (ModelInstance is not null)
                {
                    if (ModelInstance.ShipFromType == ShipFromType.Warehouse)
                    {
                        shipFromLabelText = Labels["ShipFromWarehouse"].LabelTextWithColon;
                    }
                    else if (ModelInstance.ShipFromType == ShipFromType.Partner)
                    {
                        shipFromLabelText = Labels["ShipFromBusinessPartner"].LabelTextWithColon;
                    }
                }

                return shipFromLabelText;
            }

            set
            {
            }
        }

        /// <summary>
        /// Picks the warehouse or business-partner description to match ShipFromType. For any other
        /// type, or with no model, the result is empty.
        /// </summary>
        public string ShipFromDisplayText
        {
            get
            {
                string shipFromDisplayText = "";

                if (ModelInstance is not null)
                {
                    if (ModelInstance.ShipFromType == ShipFromType.Warehouse)
                    {
                        shipFromDisplayText = Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(Warehouse).Name, ModelInstance.ShipFromCode, ModelInstance.ShipFromWarehouseDescription);
                    }
                    else if (ModelInstance.ShipFromType == ShipFromType.Partner)
                    {
                        shipFromDisplayText = Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(BusinessPartner).Name, ModelInstance.ShipFromCode, ModelInstance.ShipFromBusinessPartnerDescription);
                    }
                }

                return shipFromDisplayText;
            }

            set
            {
            }
        }

        /// <summary>
        /// Hides the address name when it is blank or when it repeats the description already shown
        /// by ShipFromDisplayText for the same type. Example: for Warehouse with description "Main"
        /// and FromAddressName "Main", the result is "". For a ShipFromType other than Warehouse or
        /// Partner, the equality checks do not apply, so any non-blank name is returned.
        /// </summary>
        public string ConditionalFromAddressName
        {
            get
            {
                if(ModelInstance is null ||
                   string.IsNullOrWhiteSpace(ModelInstance.FromAddressName) ||
                 (ModelInstance.ShipFromType == ShipFromType.Warehouse && ModelInstance.FromAddressName == ModelInstance.ShipFromWarehouseDescription) ||
                 (ModelInstance.ShipFromType == ShipFromType.Partner && ModelInstance.FromAddressName == ModelInstance.ShipFromBusinessPartnerDescription))
                {
                    return "";
                }

                return ModelInstance.FromAddressName;
            }

            // Private and empty, so only the getter's derivation counts.
            private set
            {
            }
        }

        /// <summary>
        /// Hides the first formatted address line when it is blank or equals FromAddressName. That
        /// comparison is made only for Warehouse and Partner; other types show any non-blank line.
        /// </summary>
        public string ConditionalFormattedFromAddressLine01
        {
            get
            {
                if (ModelInstance is null ||
                    string.IsNullOrWhiteSpace(ModelInstance.FormattedFromAddressLine01) ||
                  (ModelInstance.ShipFromType == ShipFromType.Warehouse && ModelInstance.FormattedFromAddressLine01 == ModelInstance.FromAddressName) ||
                  (ModelInstance.ShipFromType == ShipFromType.Partner && ModelInstance.FormattedFromAddressLine01 == ModelInstance.FromAddressName))
                {
                    return "";
                }

                return ModelInstance.FormattedFromAddressLine01;
            }

            private set
            {
            }
        }

        /// <summary>
        /// Same rule as ShipFromLabelText, applied to ShipToType.
        /// </summary>
        public string ShipToLabelText
        {
            get
            {
                string shipToLabelText = Labels["ShipToBusinessPartner"].LabelTextWithColon;

                if (ModelInstance is not null)
                {
                    if (ModelInstance.ShipToType == ShipToType.Warehouse)
                    {
                        shipToLabelText = Labels["ShipToWarehouse"].LabelTextWithColon;
                    }
                    else if (ModelInstance.ShipToType == ShipToType.Partner)
                    {
                        shipToLabelText = Labels["ShipToBusinessPartner"].LabelTextWithColon;
                    }
                }

                return shipToLabelText;
            }

            set
            {
            }
        }

        /// <summary>
        /// Mirrors ConditionalFromAddressName for the ship-to side, comparing against the ship-to
        /// warehouse or business-partner description.
        /// </summary>
        public string ConditionalToAddressName
        {
            get
            {
                if (ModelInstance is null ||
                   string.IsNullOrWhiteSpace(ModelInstance.ToAddressName) ||
                 (ModelInstance.ShipToType == ShipToType.Warehouse && ModelInstance.ToAddressName == ModelInstance.ShipToWarehouseDescription) ||
                 (ModelInstance.ShipToType == ShipToType.Partner && ModelInstance.ToAddressName == ModelInstance.ShipToBusinessPartnerDescription))
                {
                    return "";
                }

                return ModelInstance.ToAddressName;
            }

            private set
            {
            }
        }

        /// <summary>
        /// Mirrors ConditionalFormattedFromAddressLine01, comparing the line with ToAddressName for
        /// Warehouse and Partner only.
        /// </summary>
        public string ConditionalFormattedToAddressLine01
        {
            get
            {
                if (ModelInstance is null ||
                    string.IsNullOrWhiteSpace(ModelInstance.FormattedToAddressLine01) ||
                  (ModelInstance.ShipToType == ShipToType.Warehouse && ModelInstance.FormattedToAddressLine01 == ModelInstance.ToAddressName) ||
                  (ModelInstance.ShipToType == ShipToType.Partner && ModelInstance.FormattedToAddressLine01 == ModelInstance.ToAddressName))
                {
                    return "";
                }

                return ModelInstance.FormattedToAddressLine01;
            }

            private set
            {
            }
        }

        /// <summary>
        /// Picks the warehouse or business-partner description to match ShipToType. It is empty for
        /// other types or with no model.
        /// </summary>
        public string ShipToDisplayText
        {
            get
            {
                string shipToDisplayText = "";

                if (ModelInstance is not null)
                {
                    if (ModelInstance.ShipToType == ShipToType.Warehouse)
                    {
                        shipToDisplayText = Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(Warehouse).Name, ModelInstance.ShipToCode, ModelInstance.ShipToWarehouseDescription);
                    }
                    else if (ModelInstance.ShipToType == ShipToType.Partner)
                    {
                        shipToDisplayText = Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(BusinessPartner).Name, ModelInstance.ShipToCode, ModelInstance.ShipToBusinessPartnerDescription);
                    }
                }

                return shipToDisplayText;
            }

            set
            {
            }
        }

        /// <summary>
        /// With a sold-to code, the text is composed from the code and description. Without one,
        /// the order is shown as internal using the "InternalOrder" label. With no model, the
        /// result is "".
        /// </summary>
        public string SoldToBusinessPartnerDisplayText
        {
            get
            {
                string serviceOrderSoldToBusinessPartnerDisplayText = "";

                if (ModelInstance is not null)
                {
                    if (!string.IsNullOrEmpty(ModelInstance.ServiceOrderSoldToBusinessPartnerCode))
                    {
                        serviceOrderSoldToBusinessPartnerDisplayText = Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(BusinessPartner).Name, ModelInstance.ServiceOrderSoldToBusinessPartnerCode, ModelInstance.ServiceOrderBusinessPartnerDescription);
                    }
                    else
                    {
                        serviceOrderSoldToBusinessPartnerDisplayText = Dorveren.MobileX.Common.Lib.CommonAppCore.LabelDictionary["InternalOrder"].LabelText;
                    }
                }

                return serviceOrderSoldToBusinessPartnerDisplayText;
            }

            set
            {
            }
        }

        /// <summary>
        /// Yields null rather than an empty string when either the model or the quantity is
        /// missing.
        /// </summary>
        public string OrderedQuantityDisplayValue
        {
            get
            {
                return ModelInstance?.OrderedQuantity?.DisplayValue;
            }

            set
            {
            }
        }

        public string ShippedQuantityDisplayValue
        {
            get
            {
                return ModelInstance?.ShippedQuantity?.DisplayValue;
            }

            set
            {
            }
        }

        /// <summary>
        /// ModelInstance may still be null here; what that means is decided by
        /// OrderedMaterialBusinessRules.
        /// </summary>
        public bool IsShippedQuantityApplicable
        {
            get
            {
                return OrderedMaterialBusinessRules.IsShippedQuantityApplicable(ModelInstance);
            }
        }

        public string ReceivedQuantityDisplayValue
        {
            get
            {
                return ModelInstance?.ReceivedQuantity?.DisplayValue;
            }

            set
            {
            }
        }

        public bool IsReceivedQuantityApplicable
        {
            get
            {
                return OrderedMaterialBusinessRules.IsReceivedQuantityApplicable(ModelInstance);
            }
        }

        /// <summary>
        /// Called even without a model, in which case null code and description are passed. The
        /// result then depends on ComposeReadableIdentifier.
        /// </summary>
        public string CarrierDisplayText
        {
            get
            {
                return Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(Carrier).Name, ModelInstance?.CarrierCode, ModelInstance?.CarrierDescription);
            }

            set
            {
            }
        }

        public string PlannedReceiptDateTimeDisplayText
        {
            get
            {
                if (ModelInstance is not null && ModelInstance.PlannedReceiptDisplayDateTime.HasValue)
                {
                    // "{0:g}" formats the date and time in the general short pattern of the
                    // current culture.
                    return String.Format("{0:g}", ModelInstance.PlannedReceiptDisplayDateTime);
                }

                return "";
            }
        }

        /// <summary>
        /// Returns null, not "", when there is no model, no translated type, or the type is
        /// Unknown. Otherwise the translated type and the related object are joined with a space.
        /// Example: "Service order" and "SO-100" give "Service order SO-100".
        /// </summary>
        public string RelatedOrderDisplayText
        {
            get
            {
                if (ModelInstance?.RelatedBusinessObjectTypeTranslated is null || ModelInstance?.RelatedBusinessObjectType == RelatedBusinessObjectType.Unknown)
                {
                    return null;
                }

                return $"{ModelInstance?.RelatedBusinessObjectTypeTranslated} {ModelInstance?.RelatedBusinessObject}";
            }

            set
            {
            }
        }

        public string ComposedStatusTranslatedDisplayText
        {
            get
            {
                return OrderedMaterialBusinessRules.GetTranslatedComposedStatus(ModelInstance);
            }
        }

        /// <summary>
        /// The item link is active only when an item code exists and the
        /// "EasyNavigationToItemSerialInformation" feature is on.
        /// </summary>
        public bool IsItemHyperlinkActive
        {
            get
            {
                if (ModelInstance is null)
                {
                    return false;
                }

                return !string.IsNullOrEmpty(ModelInstance.ItemCode) && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        /// <summary>
        /// Lists every property derived from ModelInstance. A new derived property must be added
        /// here, or views will keep showing its old value after a refresh.
        /// </summary>
        private void RefreshModelRelatedFields()
        {
            RaisePropertyChanged(nameof(ItemDisplayText));
            RaisePropertyChanged(nameof(ShipFromLabelText));
            RaisePropertyChanged(nameof(ShipFromDisplayText));
            RaisePropertyChanged(nameof(ConditionalFromAddressName));
            RaisePropertyChanged(nameof(ConditionalFormattedFromAddressLine01));
            RaisePropertyChanged(nameof(ShipToLabelText));
            RaisePropertyChanged(nameof(ShipToDisplayText));
            RaisePropertyChanged(nameof(ConditionalToAddressName));
            RaisePropertyChanged(nameof(ConditionalFormattedToAddressLine01));
            RaisePropertyChanged(nameof(SoldToBusinessPartnerDisplayText));
            RaisePropertyChanged(nameof(OrderedQuantityDisplayValue));
            RaisePropertyChanged(nameof(ShippedQuantityDisplayValue));
            RaisePropertyChanged(nameof(IsShippedQuantityApplicable));
            RaisePropertyChanged(nameof(ReceivedQuantityDisplayValue));
            RaisePropertyChanged(nameof(IsReceivedQuantityApplicable));
            RaisePropertyChanged(nameof(CarrierDisplayText));
            RaisePropertyChanged(nameof(PlannedReceiptDateTimeDisplayText));
            RaisePropertyChanged(nameof(RelatedOrderDisplayText));
            RaisePropertyChanged(nameof(ComposedStatusTranslatedDisplayText));
            RaisePropertyChanged(nameof(IsItemHyperlinkActive));
        }
    }
}
