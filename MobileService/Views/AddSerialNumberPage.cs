/*
 * Creates a serial number for an item and reports it to the page that opened it. The constructor
 * hands the caller's item, owner, address, time and the two allow flags to the view model's New,
 * and then binds the fields to that view model. Picking a partner or an address writes the code
 * into ModelInstance. Confirm passes its result to Saved, and only a successful result calls the
 * created callback with the new serial number.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A new serial number of an item (AddSerialNumberViewModel), with the owner and location
    /// address the calling page hands on; once confirmed, the calling page uses it.
    /// </summary>
    public class AddSerialNumberPage : ContentPage
    {
        /// <summary>
        /// allowOwner and allowAddress are only passed on to New. How they affect the fields is
        /// decided by the view model's flags that the controls bind to.
        /// </summary>
        public AddSerialNumberPage(string item, DateTime? createTime, string owner, string address, bool allowOwner, bool allowAddress, Action<string> created)
        {
            var viewModel = new AddSerialNumberViewModel();
            // The second argument to New is passed as null.
            viewModel.New(item, null, owner, address, createTime, allowOwner, allowAddress);
            Title = Text("NewSerialNumber");
            BindingContext = viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(AddSerialNumberViewModel.ItemDisplayText)),
                    Entry(Text("SerialNumber"), nameof(AddSerialNumberViewModel.SerialNumber)).EnabledWhen(nameof(AddSerialNumberViewModel.IsSerialNumberEnabled)),
                    Value("ModelInstance.OwnerCode").VisibleWhen(nameof(AddSerialNumberViewModel.IsOwnerVisible)),
                    Choice<CodeDescriptionEntity>("Owner", nameof(AddSerialNumberViewModel.BusinessPartners), partner => viewModel.ModelInstance.OwnerCode = partner.Code)
                        .VisibleWhen(nameof(AddSerialNumberViewModel.IsOwnerVisible)).EnabledWhen(nameof(AddSerialNumberViewModel.IsOwnerEnabled)),
                    Choice<CodeDescriptionEntity>("InUseByBusinessPartner", nameof(AddSerialNumberViewModel.BusinessPartners), partner => viewModel.ModelInstance.InUseByBusinessPartner = partner.Code,
                        storedPath: "ModelInstance.InUseByBusinessPartner", key: partner => partner.Code)
                        .VisibleWhen(nameof(AddSerialNumberViewModel.IsInUseByBusinessPartnerVisible)).EnabledWhen(nameof(AddSerialNumberViewModel.IsInUseByBusinessPartnerEnabled)),
                    Choice<CodeDescriptionEntity>("LocationAddress", nameof(AddSerialNumberViewModel.Addresses), location =>
                    {
                        // The code is stored before OnAddressSelected is called, so the handler
                        // sees the newly chosen address.
                        viewModel.ModelInstance.LocationAddressCode = location.Code;
                        viewModel.OnAddressSelected();
                    }).VisibleWhen(nameof(AddSerialNumberViewModel.IsLocationAddressVisible)),
                    Value(nameof(AddSerialNumberViewModel.FormattedLocationAddress)).VisibleWhen(nameof(AddSerialNumberViewModel.IsFormattedLocationAddressVisible)),
                    Button("Confirm", () => viewModel.Confirm(result =>
                    {
                        // Saved gets every result, successful or not. The caller is told only on
                        // success.
                        Saved(this, result, viewModel.ModelInstance);
                        if (result.IsSuccessful)
                        {
                            // The serial number is read from the view model when Confirm
                            // completes, so the caller gets the value as it was confirmed.
                            created(viewModel.SerialNumber);
                        }
                    })).EnabledWhen(nameof(AddSerialNumberViewModel.IsChangingAllowed))
                }
            };
        }
    }
}
