/*
 * Edits one environment's connection settings with either an add or an edit view model, and the
 * two are told apart at save time by their type. The custom address fields and the JSON import
 * section are shown only when the view model allows them. Save routes to the add or edit call, and
 * both hand their results to Saved. Saved shows errors, offers a restart or closes the page.
 * Restart either informs the user or asks them, and then restarts through
 * EnvironmentsPage.RestartWith.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// An environment's connection settings (ProfileEnvironmentDetailViewModel), new
    /// (ProfileEnvironmentAddViewModel) or existing (ProfileEnvironmentEditViewModel): the
    /// environment, a managed server where there is a choice, LN's address and environment, and
    /// the company and LN user (a managed server gives the address and environment); a pasted
    /// connection JSON fills them where a custom server may be set. After an edit while signed in
    /// the app restarts, asked or (for the environment in use) told.
    /// </summary>
    public class EnvironmentPage : ContentPage
    {
        /// <summary>
        /// Kept because Save, Saved and Restart run long after construction.
        /// </summary>
        private readonly ProfileEnvironmentDetailViewModel _viewModel;

        public EnvironmentPage(ProfileEnvironmentDetailViewModel viewModel)
        {
            _viewModel = viewModel;
            Title = Text("ConnectionSettings");
            BindingContext = viewModel;

            var json = new Entry { Placeholder = Text("ConnectionSettings") };
            var import = new StackLayout
            {
                Children =
                {
                    json,
                    Button("Import", () => viewModel.HandlePropertiesJsonString(json.Text, imported =>
                    {
                        // The callback reports whether the JSON was accepted, and only a failure
                        // is announced; on success the bound fields show the imported values.
                        if (!imported)
                        {
                            DisplayAlert(Text("ConnectionSettings"), Text("IncorrectConnectionSettings"), Text("OK"));
                        }
                    }))
                }
            }.VisibleWhen(nameof(ProfileEnvironmentDetailViewModel.IsCustomConnectionSettingsImportAllowed));
            // A change of managed server tells the view model, which sets the address and
            // environment.
            var managedServers = CodePicker("ManagedServer", nameof(ProfileEnvironmentDetailViewModel.ManagedServers), "ModelInstance.ManagedServer", x => viewModel.ManagedServerChanged())
                .VisibleWhen(nameof(ProfileEnvironmentDetailViewModel.IsManagedServerVisible)).WhenLoaded();

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Entry(viewModel.EnvironmentLabel, "ModelInstance.EnvironmentCode").EnabledWhen(nameof(ProfileEnvironmentDetailViewModel.IsEnvironmentCodeEditable)),
                        managedServers,
                        new StackLayout
                        {
                            Children =
                            {
                                Entry(Text("WebUIServerURL"), "ModelInstance.BaseUrl"),
                                Entry(Text("Environment"), "ModelInstance.Environment"),
                                Entry(Text("BshellCommand"), "ModelInstance.BshellCommand").VisibleWhen(nameof(ProfileEnvironmentDetailViewModel.IsBshellCommandVisible))
                            }
                        }.VisibleWhen(nameof(ProfileEnvironmentDetailViewModel.AreCustomConnectionSettingsAllowed)),
                        Entry(Text("Company"), "ModelInstance.Company"),
                        Entry(Text("Username"), nameof(ProfileEnvironmentDetailViewModel.UsernameString)),
                        Entry(Text("Password"), nameof(ProfileEnvironmentDetailViewModel.EnteredPassword), true),
                        Button("Save", Save).EnabledWhen(nameof(ProfileEnvironmentDetailViewModel.IsSaveAllowed)),
                        import
                    }
                }
            };
        }

        private void Save()
        {
            // Any view model that is not an add is cast to ProfileEnvironmentEditViewModel, so
            // only these two kinds may be passed. An edit changes credentials only when a password
            // was typed, and its credentials result is not used. An add that fails passes its
            // model, so that model's errors are shown.
            if (_viewModel is ProfileEnvironmentAddViewModel add)
            {
                add.SaveNewProfileEnvironment((environmentResult, settingsResult) => Saved(environmentResult.IsSuccessful ? null : add.ProfileEnvironmentModel, settingsResult));
            }
            else
            {
                ((ProfileEnvironmentEditViewModel)_viewModel).UpdateProfileEnvironment(!string.IsNullOrEmpty(_viewModel.EnteredPassword), (credentialsResult, settingsResult) => Saved(null, settingsResult));
            }
        }

        /// <summary>
        /// Checked in order: a refused environment first, then failed settings, then a restart for
        /// edits that allow one, and otherwise the page closes.
        /// </summary>
        private void Saved(INotifyValidationErrorInfo refusedEnvironment, WriteResult settingsResult)
        {
            if (refusedEnvironment != null)
            {
                ShowErrors(this, refusedEnvironment);
            }
            else if (!settingsResult.IsSuccessful)
            {
                ShowErrors(this, _viewModel.ModelInstance);
            }
            else if (_viewModel is ProfileEnvironmentEditViewModel edit && edit.CanAskForAppRestart())
            {
                // The page stays open while Restart decides.
                Restart(edit);
            }
            else
            {
                Navigation.PopAsync();
            }
        }

        /// <summary>The app restarts (signed out and in again to the profile's environment in use), once told or if the user wants.</summary>
        private async void Restart(ProfileEnvironmentEditViewModel edit)
        {
            // A forced restart only informs, and then falls through to the restart; otherwise a
            // "No" closes the page and no restart happens.
            if (edit.MustAppRestartBeForced())
            {
                await DisplayAlert(Text("ConnectionSettings"), Text("AppRestartRequired"), Text("OK"));
            }
            else if (!await DisplayAlert(Text("ConnectionSettings"), Text("AppRestartQuestion"), Text("Yes"), Text("No")))
            {
                await Navigation.PopAsync();
                return;
            }

            // The restart uses the environment currently set for the profile in preferences, which
            // is not necessarily the one just edited.
            EnvironmentsPage.RestartWith(edit.ProfileCode, Profile.GetCurrentEnvironmentCode(CommonAppCore.PreferencesDataConnection, edit.ProfileCode));
        }
    }
}
