using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A new service order made on the device (VisitDetailModel), planned from now for an hour:
    /// service type, customer and currency. Saved, it is a visit on the agenda, where its
    /// activities are added.
    /// </summary>
    public class NewOrderPage : ContentPage
    {
        public NewOrderPage()
        {
            var order = new VisitDetailModel();
            order.Initialize();
            Title = Text("NewServiceOrder");
            BindingContext = order;
            Content = new StackLayout
            {
                Children =
                {
                    CodePicker("ServiceType", AppCore.GetCodeDescriptions<ServiceType>(), order.ServiceTypeCode, code => order.ServiceTypeCode = code),
                    CodePicker("SoldToBusinessPartner", AppCore.GetCodeDescriptions<SoldToBusinessPartner>(), order.SoldToBusinessPartner, code => order.SoldToBusinessPartner = code),
                    Entry(Text("Currency"), nameof(VisitDetailModel.SalesCurrencyCode)),
                    Value(nameof(VisitDetailModel.PlannedStartDisplayTime), "{0:g}"),
                    Button("Save", () =>
                    {
                        if (!order.InsertOrder().IsSuccessful)
                        {
                            ShowErrors(this, order);
                            return;
                        }

                        AppCore.RebuildVirtualTables();
                        Navigation.PopAsync();
                    })
                }
            };
        }
    }
}
