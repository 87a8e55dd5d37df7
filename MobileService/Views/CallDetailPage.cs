using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A new call (no call given) or an existing one (CallDetailViewModel): its description, the
    /// customer, the required activity, the expected problem and solution, the item and serial
    /// number, and a comment.
    /// </summary>
    public class CallDetailPage : ContentPage
    {
        private readonly CallDetailViewModel _viewModel = new CallDetailViewModel();

        public CallDetailPage(ICall call)
        {
            if (call == null)
            {
                _viewModel.New();
            }
            else
            {
                _viewModel.Edit(call);
            }

            this.SetBinding(TitleProperty, nameof(CallDetailViewModel.HeaderText));
            BindingContext = _viewModel;
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Field("Call", nameof(CallDetailViewModel.CallDisplayText)).VisibleWhen(nameof(CallDetailViewModel.IsCallCodeVisible)),
                        Field("Status", nameof(CallDetailViewModel.TranslatedCallStatus)).VisibleWhen(nameof(CallDetailViewModel.IsCallStatusVisible)),
                        Entry(Text("Description"), "ModelInstance.Description"),
                        CodePicker("BusinessPartner", nameof(CallDetailViewModel.BusinessPartners), "ModelInstance.SoldToBusinessPartnerCode"),
                        CodePicker("RequiredActivity", nameof(CallDetailViewModel.ReferenceActivities), "ModelInstance.RequiredActivityCode", x => _viewModel.RequiredActivitySelected()),
                        CodePicker("ExpectedProblem", nameof(CallDetailViewModel.ExpectedProblems), "ModelInstance.ExpectedProblemCode").VisibleWhen(nameof(CallDetailViewModel.IsExpectedProblemApplicable)),
                        CodePicker("ExpectedSolution", nameof(CallDetailViewModel.ExpectedSolutions), "ModelInstance.ExpectedSolutionCode").VisibleWhen(nameof(CallDetailViewModel.IsExpectedSolutionApplicable)),
                        CodePicker("Item", "ItemEntry.PagedItems", "ItemEntry.ItemCode", x => _viewModel.ItemEntry.ItemSelected()),
                        CodePicker("SerialNumber", "ItemEntry.SerializedItems", "ItemEntry.SerialNumberCode", x => _viewModel.ItemEntry.SerialSelected()),
                        Entry(Text("Comment"), "ModelInstance.Comment"),
                        Button("Save", () => Save(this, _viewModel.IsInEditMode, _viewModel.Insert, _viewModel.Update, () => _viewModel.ModelInstance)).VisibleWhen(nameof(CallDetailViewModel.IsSaveButtonVisible)).WhenLoaded()
                    }
                }
            };
        }
    }
}
