/*
 * Builds the rows of a list of ordered materials grouped by service order. The static builder
 * loads the list models sorted by planned start and then service order code. It opens a header
 * instance at each change of code and adds one child instance per row to that header's
 * OrderedMaterials. Children point back to their header through OrderHeader. The header enumerates
 * its children, so a grouped list can read them directly. Display properties derive text and
 * values from ModelInstance on each read, and their setters discard assignments.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class OrderedMaterialListItemViewModel : ListItemViewModel, IEnumerable
    {
        /// <summary>
        /// Pass orderHeader only for child rows. Header instances are created without it and keep
        /// it null.
        /// </summary>
        public OrderedMaterialListItemViewModel(OrderedMaterialListItemModel model, OrderedMaterialListItemViewModel orderHeader = null)
        {
            ModelInstance = model;
            OrderedMaterials = new ObservableCollection<OrderedMaterialListItemViewModel>();
            OrderHeader = orderHeader;

        }   

        /// <summary>
        /// Null on headers. On children it is the header that owns the OrderedMaterials collection
        /// they are in.
        /// </summary>
        public OrderedMaterialListItemViewModel OrderHeader { get; set; }
        public OrderedMaterialListItemModel ModelInstance
        {
            get { return GetValue<OrderedMaterialListItemModel>(); }
            set { SetValue(value); }
        }

        public ObservableCollection<OrderedMaterialListItemViewModel> OrderedMaterials
        {
            get { return GetValue<ObservableCollection<OrderedMaterialListItemViewModel>>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Enumerates the children. If OrderedMaterials has been set to null, it yields an empty
        /// sequence instead.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (OrderedMaterials != null)
                return OrderedMaterials.GetEnumerator();
            return new object[0].GetEnumerator();
        }

        /// <summary>
        /// With a sold-to code, the text is composed from the code and description. Without one,
        /// the "InternalOrder" label is used. With no model, the result is "".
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

            set
            {
            }
        }

        /// <summary>
        /// Unlike the detail page, a Partner ship-to whose code equals the sold-to code is left
        /// empty, so the same partner is not shown twice. Example: sold-to "C01" and ship-to "C01"
        /// give "", while ship-to "C02" shows C02.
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
                    else if (ModelInstance.ShipToType == ShipToType.Partner && ModelInstance.ShipToCode != ModelInstance.ServiceOrderSoldToBusinessPartnerCode)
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
        /// Returns the raw value and leaves formatting to the view. It is null when there is no
        /// model.
        /// </summary>
        public DateTime? PlannedReceiptDateTime
        {
            get
            {
                if (ModelInstance is not null)
                {
                    return ModelInstance.PlannedReceiptDisplayDateTime;
                }

                return null;
            }

            set
            {
            }
        }

        public DateTime? OrderPlannedStartDateTime
        {
            get
            {
                if (ModelInstance is not null)
                {
                    return ModelInstance.OrderPlannedStartDisplayDateTime;
                }

                return null;
            }

            set
            {
            }
        }

        /// <summary>
        /// Called even without a model, in which case null code and description are passed to
        /// ComposeReadableIdentifier.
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

        public string ComposedStatusTranslatedDisplayText
        {
            get
            {
                return OrderedMaterialBusinessRules.GetTranslatedComposedStatus(ModelInstance);
            }
        }

        public OrderedMaterialComposedStatus ComposedStatus
        {
            get
            {
                return OrderedMaterialBusinessRules.GetComposedStatus(ModelInstance);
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
        /// Reports received progress when received quantity applies, and shipped progress
        /// otherwise. The message arguments are the current quantity, the ordered quantity and the
        /// ordered unit. Example: 3 received of 5 ordered in "PCS" fills "ReceivedXOutOfYUnits"
        /// with 3, 5 and PCS.
        /// </summary>
        public string OrderProgressText
        {
            get
            {
                string text;

                if (IsReceivedQuantityApplicable)
                {
                    text = Messages["ReceivedXOutOfYUnits", ModelInstance.ReceivedQuantityValue, ModelInstance.OrderedQuantityValue, ModelInstance.OrderedQuantityUnitCode];
                }
                else
                {
                    text = Messages["ShippedXOutOfYUnits", ModelInstance.ShippedQuantityValue, ModelInstance.OrderedQuantityValue, ModelInstance.OrderedQuantityUnitCode];
                }

                return text;
            }
        }

        /// <summary>
        /// Grouping compares each row's code only with the previous row's code. It therefore relies
        /// on the sort below keeping the rows of one service order next to each other.
        /// </summary>
        public static ObservableCollection<OrderedMaterialListItemViewModel> GetOrderedMaterialsServiceOrders(string serviceOrderCode = null)
        {
           
            ObservableCollection<OrderedMaterialListItemViewModel> serviceOrders = new ObservableCollection<OrderedMaterialListItemViewModel>();

    
            // A null serviceOrderCode is passed through; any filtering is done by
            // GetOrderedMaterials.
            var values = OrderedMaterialListItemModel.GetOrderedMaterials(serviceOrderCode).OrderBy(x => x.OrderPlannedStartDateTime).ThenBy(x => x.ServiceOrderCode);

            string prevOrderCode = null;
            OrderedMaterialListItemViewModel orderherderViewModel = null;

            foreach (OrderedMaterialListItemModel h in values)
            {
                // The first row of each new code opens a group. The header wraps that same row's
                // model, so its text comes from the first material of the order.
                if (prevOrderCode != h.ServiceOrderCode)
                {
                    orderherderViewModel = new OrderedMaterialListItemViewModel(h);
                    serviceOrders.Add(orderherderViewModel);
                    prevOrderCode = h.ServiceOrderCode;
                }

                // Every row, including the one that opened the group, is added as a child linked
                // to the current header.
                orderherderViewModel.OrderedMaterials.Add(new OrderedMaterialListItemViewModel(h, orderherderViewModel));

            }

            // Empty when GetOrderedMaterials returns no rows.
            return serviceOrders;

        }

      

    }
}
