/*
 * One row of a call list, wrapping a CallListItemModel whose display texts and flags are worked
 * out afresh on every read. GetCallItemViewModels builds one row per model from
 * CallListItemModel.GetCallItems. Refresh queues a job that reloads the row by its call code,
 * swaps in the new model and announces a change to every property.
 */
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using EntityItem = Dorveren.MobileX.MobileService.Core.Entities.Item;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class CallListItemViewModel : ListItemViewModel
    {
        #region PROPERTY WRAPPERS

        public CallListItemModel ModelInstance
        {
            get => GetValue<CallListItemModel>();
            set => SetValue(value);
        }

        public string ItemSerialDisplayText
        {
            get
            {
                // Stays empty when there is no model.
                string result = "";

                if (ModelInstance != null)
                {
                    // The serialized item's description wins when present; otherwise the plain
                    // item description is used with the code and serial.
                    string itemDescription = !string.IsNullOrEmpty(ModelInstance.SerializedItemDescription)
                        ? ModelInstance.SerializedItemDescription
                        : ModelInstance.ItemDescription;

                    result = Model.ComposeReadableIdentifier(typeof(EntityItem).Name, ModelInstance.ItemCode, 
                        ModelInstance.SerialNumber, itemDescription);
                }

                return result;
            }
            set { }
        }

        public bool IsItemSerialDisplayTextVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                // Shown whenever an item code is set, with or without a serial number.
                return !string.IsNullOrEmpty(ModelInstance.ItemCode);
            }
        }

        public bool HasSerial
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return !string.IsNullOrEmpty(ModelInstance.ItemCode) &&
                       !string.IsNullOrEmpty(ModelInstance.SerialNumber);
            }
        }

        public bool IsPhysicalBreakdownApplicable
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                // Needs the "PhysicalBreakdown" feature switched on and both an item code and a
                // serial number.
                return FeatureActive.Instance.IsActive("PhysicalBreakdown") && HasSerial;
            }
        }

        public string SoldToBusinessPartnerDisplayText
        {
            get
            {
                var result = "";
                if (ModelInstance != null)
                {
                    result = Model.ComposeReadableIdentifier(nameof(BusinessPartner), ModelInstance.SoldToBusinessPartnerCode,
                        ModelInstance.SoldToBusinessPartnerDescription);
                }

                return result;
            }
            set { }
        }

        public string CallDisplayText
        {
            // CallCode must be non-null here; a code longer than 9 characters gives null.
            get { return ModelInstance != null && ModelInstance.CallCode.Length <= 9 ? ModelInstance.CallCode : null; }
            set { }
        }

        public string TranslatedCallStatus => CallBusinessRules.GetTranslatedCallStatus(ModelInstance);

        public bool CanBeDeleted => CallBusinessRules.CanDelete(ModelInstance);

        public bool ShowDirtyIndicator
        {
            get
            {
                // Requires a loaded model: the indicator shows only when the profile setting is on
                // and the model reports HasLock.
                return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && ModelInstance.HasLock;
            }
            set { }
        }

        #endregion

        #region REFRESH

        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshCallListItem", s => BeginRefresh(s), "Call");
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            // A row without a model has no call code to reload by, so the job returns unchanged.
            if (ModelInstance == null)
            {
                return jobResult;
            }

            CallListItemModel model = GetCallItemModel(ModelInstance.CallCode);

            // If the call can no longer be read, the old model is kept; otherwise an empty
            // property name tells bindings that every property changed.
            if (model != null)
            {
                ModelInstance = model;
                RaisePropertyChanged(string.Empty);
            }

            return jobResult;
        }

        #endregion

        #region INIT

        public CallListItemModel GetCallItemModel(string callCode)
        {
            return CallListItemModel.GetCallItem(callCode);
        }

        /// <summary>
        /// Each model becomes its own row view model, in the order GetCallItems returns them.
        /// </summary>
        internal static ObservableCollection<CallListItemViewModel> GetCallItemViewModels()
        {
            var callListItemViewModels = new ObservableCollection<CallListItemViewModel>();

            var callListItemModels = CallListItemModel.GetCallItems();

            foreach (CallListItemModel model in callListItemModels)
            {
                var callListItemViewModel = new CallListItemViewModel { ModelInstance = model };

                callListItemViewModels.Add(callListItemViewModel);
            }

            return callListItemViewModels;
        }

        #endregion
    }
}
