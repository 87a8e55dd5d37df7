/*
 * Creates a profile and then goes on to its first environment. The entries bind to the view
 * model's ModelInstance, and the two password entries show only while IsPasswordProtected is on.
 * Save calls Insert. On failure the errors are shown and the page stays open. On success an
 * EnvironmentPage for the new profile code is placed below this page and this page is popped, so
 * the environment page is shown next.
 */
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A new profile (AddProfileViewModel): its name and, where protected, its passcode twice.
    /// Once saved, the new profile's first environment is added.
    /// </summary>
    public class AddProfilePage : ContentPage
    {
        private readonly AddProfileViewModel _viewModel = new AddProfileViewModel(null);

        public AddProfilePage()
        {
            Title = Text("Profile");
            BindingContext = _viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    Entry(Text("NewProfileName"), "ModelInstance.ProfileCode"),
                    Switch("PasswordProtected", "ModelInstance.IsPasswordProtected").VisibleWhen(nameof(AddProfileViewModel.IsPasswordProtectedVisible)),
                    Entry(Text("ProfilePassword"), "ModelInstance.EnteredPassword", true).VisibleWhen("ModelInstance.IsPasswordProtected"),
                    Entry(Text("ReenterProfilePassword"), "ModelInstance.ReenteredPassword", true).VisibleWhen("ModelInstance.IsPasswordProtected"),
                    Button("Save", Save)
                }
            };
        }

        private void Save()
        {
            // The outcome is handled only in the callback Insert is given, not when Save is
            // tapped.
            _viewModel.Insert(result =>
            {
                if (!result.IsSuccessful)
                {
                    ShowErrors(this, _viewModel.ModelInstance);
                    // After a failure the page stays open with the entered values, so the user can
                    // correct them and save again.
                    return;
                }

                // The environment page goes in before this page and this page is then popped. Back
                // from the environment page therefore returns to the page that opened
                // AddProfilePage, not to this form.
                Navigation.InsertPageBefore(new EnvironmentPage(new ProfileEnvironmentAddViewModel(_viewModel.ModelInstance.ProfileCode)), this);
                Navigation.PopAsync();
            });
        }
    }
}
