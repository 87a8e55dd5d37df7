using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A new service order made on the device (VisitDetailModel), planned from now for an hour:
    /// service type, customer, currency and its planned start and finish. Saved, it is a visit on
    /// the agenda, where its activities are added. Given a visit (an agenda row's Edit), the
    /// page edits that visit's order (UpdateOrder), saved where the visit may be edited.
    /// </summary>
    public class NewOrderPage : ContentPage
    {
        public NewOrderPage(VisitModel visit = null, bool activitiesExist = false)
        {
            var order = visit == null ? new VisitDetailModel()
                : VisitDetailModel.Read(CommonAppCore.DataConnection, visit.ServiceOrderCode, visit.ActivityLineNumber, visit.AssignmentLineNumber);
            if (visit == null)
            {
                order.Initialize();
            }

            var start = new MXDatePicker { Format = "g" };
            start.SetBinding(MXDatePicker.DateProperty, nameof(VisitDetailModel.PlannedStartDisplayTime));
            var finish = new MXDatePicker { Format = "g" };
            finish.SetBinding(MXDatePicker.DateProperty, nameof(VisitDetailModel.PlannedFinishDisplayTime));
            var currency = Entry(Text("Currency"), nameof(VisitDetailModel.SalesCurrencyCode));
            currency.IsVisible = visit == null;
            var save = Button("Save", () =>
            {
                if (!(visit == null ? order.InsertOrder() : order.UpdateOrder()).IsSuccessful)
                {
                    ShowErrors(this, order);
                    return;
                }

                AppCore.RebuildVirtualTables();
                Navigation.PopAsync();
            });
            save.IsEnabled = visit == null || VisitBusinessRules.CanVisitBeEdited(order, activitiesExist);
            Title = Text(visit == null ? "NewServiceOrder" : "Edit");
            BindingContext = order;
            Content = new StackLayout
            {
                Children =
                {
                    CodePicker("ServiceType", AppCore.GetCodeDescriptions<ServiceType>(), order.ServiceTypeCode, code => order.ServiceTypeCode = code),
                    CodePicker("SoldToBusinessPartner", AppCore.GetCodeDescriptions<SoldToBusinessPartner>(), order.SoldToBusinessPartner, code => order.SoldToBusinessPartner = code),
                    currency,
                    Caption("PlannedStartDateTime"),
                    start,
                    Caption("PlannedFinishDateTime"),
                    finish,
                    save
                }
            };
        }
    }
}
