/*
 * Sets a profile's passcode through a ChangeProfilePasswordViewModel built for that profile. The
 * old-passcode entry and the protected switch appear only when the view model allows them, and the
 * new passcode entries appear only while the model is marked protected. Save calls Update, then
 * either closes the page or shows the model's validation errors.
 */
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A profile's passcode (ChangeProfilePasswordViewModel): the old one where the profile has
    /// one, whether it is protected, and the new one twice.
    /// </summary>
    public class ChangeProfilePasswordPage : ContentPage
    {
        private readonly ChangeProfilePasswordViewModel _viewModel;

        public ChangeProfilePasswordPage(string profileCode)
        {
            // The view model is bound to the profile at construction, and every entry binds to its
            // ModelInstance.
            _viewModel = new ChangeProfilePasswordViewModel(profileCode);
            Title = Text("ChangeProfilePassword");
            BindingContext = _viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    Entry(Text("OldProfilePassword"), "ModelInstance.EnteredOldPassword", true).VisibleWhen(nameof(ChangeProfilePasswordViewModel.IsOldProfilePasswordApplicable)),
                    Switch("PasswordProtected", "ModelInstance.IsPasswordProtected").VisibleWhen(nameof(ChangeProfilePasswordViewModel.IsPasswordProtectedVisible)),
                    Entry(Text("ProfilePassword"), "ModelInstance.EnteredPassword", true).VisibleWhen("ModelInstance.IsPasswordProtected"),
                    Entry(Text("ReenterProfilePassword"), "ModelInstance.ReenteredPassword", true).VisibleWhen("ModelInstance.IsPasswordProtected"),
                    Button("Save", () => _viewModel.Update(result =>
                    {
                        // On success the page closes; on failure it stays open with the errors
                        // shown, so the user can correct them.
                        if (result.IsSuccessful)
                        {
                            Navigation.PopAsync();
                        }
                        else
                        {
                            ShowErrors(this, _viewModel.ModelInstance);
                        }
                    }))
                }
            };
        }
    }
}
