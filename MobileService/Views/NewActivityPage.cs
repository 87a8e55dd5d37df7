using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A new activity on a visit (VisitNewActivityModel; its VisitNewActivityViewModel holds
    /// nothing): description, service type (the order's to start with) and text.
    /// </summary>
    public class NewActivityPage : ContentPage
    {
        public NewActivityPage(VisitModel visit)
        {
            var activity = Model.New<VisitNewActivityModel>(m => m.Initialize(visit));
            Title = Text("NewActivity");
            BindingContext = activity;
            Content = new StackLayout
            {
                Children =
                {
                    Entry(Text("Description"), nameof(VisitNewActivityModel.ActivityDescription)),
                    CodePicker("ServiceType", AppCore.GetCodeDescriptions<ServiceType>(), activity.ServiceTypeCode, code =>
                    {
                        activity.ServiceTypeCode = code;
                        activity.SetDefaultCoverageType(code);
                    }),
                    Entry(Text("ActivityText"), nameof(VisitNewActivityModel.ActivityText)),
                    Button("Save", () =>
                    {
                        if (!VisitNewActivityModel.Insert(CommonAppCore.DataConnection, activity).IsSuccessful)
                        {
                            ShowErrors(this, activity);
                            return;
                        }

                        // The order's first activity takes the place of its placeholder (line -1): the
                        // selected visit follows it, as it follows the next activity when its own is deleted.
                        if (AppCore.SelectedVisit?.AssignmentLineNumber == -1)
                        {
                            AppCore.SelectedVisit.ActivityLineNumber = activity.ActivityLineNumber;
                            AppCore.SelectedVisit.AssignmentLineNumber = activity.AssignmentLineNumber;
                        }

                        AppCore.RebuildVirtualTables();
                        Navigation.PopAsync();
                    })
                }
            };
        }
    }
}
