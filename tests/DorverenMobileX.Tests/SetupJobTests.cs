/*
 * Drives the started application core through its setup and access paths using the real view
 * models, the preferences database and the event bus: passcodes, environments, stored secrets,
 * device-management policy, labels, parameter-locked settings, the side drawer and automatic sync.
 * xUnit creates a new instance for each test, so the constructor calls Core.Started before every
 * test body. WaitFor subscribes to an event-bus message before triggering an action, so a reply
 * published during that action is still caught. Several tests change state reached through static
 * members of CommonAppCore and AppCore, and they restore it in finally blocks so later tests see
 * the defaults again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;
using ParameterBde = Dorveren.MobileX.MobileService.Core.Bdes.ParameterBde;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xunit;
using static DorverenMobileX.Tests.JobSteps;

namespace DorverenMobileX.Tests
{
    /// <summary>Setup and access jobs around the started core: passcode, environment, device policy, labels, settings, shell, automatic sync.</summary>
    [Collection("ProtectionKey")]
    public class SetupJobTests
    {
        public SetupJobTests()
        {
            Core.Started();
        }

        /// <summary>
        /// The preferences database, where these tests read and write profiles, environments, their
        /// settings and managed servers.
        /// </summary>
        private static IDataConnection Preferences => CommonAppCore.PreferencesDataConnection;

        /// <summary>
        /// Subscribes before start runs, so a TMessage published while start is still running is
        /// received. It waits up to 30 seconds for the first one and otherwise fails with the
        /// message type's name. The subscription is disposed before Idle is called.
        /// </summary>
        private static void WaitFor<TMessage>(Action start) where TMessage : class, TinyMessenger.ITinyMessage
        {
            // TrySetResult is used because more than one message may arrive, and a second
            // completion would throw with SetResult.
            var received = new TaskCompletionSource<bool>();
            using (CommonAppCore.EventBus.Subscribe<TMessage>(m => received.TrySetResult(true)))
            {
                start();
                Assert.True(received.Task.Wait(30000), "no " + typeof(TMessage).Name);
            }
            Idle();
        }

        /// <summary>A device-management provider whose restrictions the test sets.</summary>
        private sealed class Policy : IMDMRetriever
        {
            public Action<MDMSettings> Changed;

            /// <summary>
            /// The initial settings have only Read set, so any restriction comes from a later call
            /// to Changed.
            /// </summary>
            public MDMSettings GetSettings() => new MDMSettings { Read = true };

            public void SetUpdatedSettingsAction(Action<MDMSettings> settingsUpdated) => Changed = settingsUpdated;
        }

        [Fact]
        public void PasscodeChangesOnlyWithTheOldOneAndThenOpensTheProfile()
        {
            var added = new AddProfileViewModel("Passcode");
            added.ModelInstance.IsPasswordProtected = true;
            added.ModelInstance.EnteredPassword = added.ModelInstance.ReenteredPassword = "1234";
            // Creates profile Passcode protected by 1234. The result arrives through the callback,
            // which asserts success.
            added.Insert(r => Assert.True(r.IsSuccessful));

            var change = new ChangeProfilePasswordViewModel("Passcode");
            Assert.True(change.IsOldProfilePasswordApplicable);
            change.ModelInstance.EnteredOldPassword = "9999";
            change.ModelInstance.EnteredPassword = change.ModelInstance.ReenteredPassword = "5678";
            WriteResult refused = null;
            // The wrong old passcode 9999 must be refused as NotValid, with an error attached to
            // EnteredOldPassword.
            change.Update(r => refused = r);
            Assert.Equal(WriteState.NotValid, refused.WriteState);
            Assert.NotNull(change.ModelInstance.GetErrors("EnteredOldPassword"));

            change.ModelInstance.EnteredOldPassword = "1234";
            WriteResult changed = null;
            // Retrying the same view model with the correct old passcode 1234 must now store 5678.
            change.Update(r => changed = r);
            Assert.True(changed.IsSuccessful, changed.WriteState.ToString());

            // The login check on the stored profile proves the change was persisted: 1234 is
            // rejected and 5678 is accepted.
            var login = ProfileModel.GetProfile(Preferences, "Passcode");
            login.EnteredPassword = "1234";
            Assert.False(ProfileModel.IsProfilePasswordCorrect(Preferences, login));
            login.EnteredPassword = "5678";
            Assert.True(ProfileModel.IsProfilePasswordCorrect(Preferences, login));
        }

        [Fact]
        public void ChosenEnvironmentBecomesTheProfilesActiveOne()
        {
            ProfileModel.Insert(Preferences, new ProfileModel { ProfileCode = "TwoEnvironments" });
            foreach (var code in new[] { "TEST", "PROD" })
                Assert.True(ProfileEnvironmentModel.Insert(Preferences, new ProfileEnvironmentModel("TwoEnvironments", code)).IsSuccessful);
            // TEST is made active before the view model reads the list, so the later switch to
            // PROD is visible.
            ProfileModel.UpdateCurrentEnvironmentCode(Preferences, new ProfileModel { ProfileCode = "TwoEnvironments", CurrentEnvironmentCode = "TEST" });

            var environments = new ChangeActiveEnvironmentViewModel();
            environments.Initialize("TwoEnvironments");
            Assert.Equal("TEST", environments.Environments.Single(e => e.IsActive).ModelInstance.EnvironmentCode);

            // The switch must persist PROD as the profile's current environment and also move the
            // IsActive flag in the list that is already loaded.
            environments.ChangeActiveEnvironment(environments.Environments.Single(e => e.ModelInstance.EnvironmentCode == "PROD"));

            Assert.Equal("PROD", Profile.GetCurrentEnvironmentCode(Preferences, "TwoEnvironments"));
            Assert.Equal("PROD", environments.Environments.Single(e => e.IsActive).ModelInstance.EnvironmentCode);
        }

        [Fact]
        public void EnvironmentOfAnotherProfileWithTwoCanBeDeleted()
        {
            ProfileModel.Insert(Preferences, new ProfileModel { ProfileCode = "Second" });
            foreach (var code in new[] { "TEST", "PROD" })
                Assert.True(ProfileEnvironmentModel.Insert(Preferences, new ProfileEnvironmentModel("Second", code)).IsSuccessful);

            var environments = new ProfileEnvironmentsListViewModel("Second");
            // Idle runs before the check, because the constructor alone is given no other chance
            // to fill Environments.
            Idle();
            // With two environments on profile Second, every row must offer Delete in its
            // contextual menu.
            Assert.All(environments.Environments, e => Assert.Contains(e.EnvironmentContextualMenuItems, m => m.Value == EnvironmentContextualMenuItemValue.Delete));
        }

        [Fact]
        public void ClientSecretOfAnEnvironmentIsKeptWhenItsSettingsAreSavedAgain()
        {
            var added = new ProfileEnvironmentConnectionSettingsModel { ProfileCode = "Cloud", EnvironmentCode = "ION", IsAuthenticationViaIonApi = true };
            added.ClientSecret = "standin-secret";
            // The secret is given in plain text here, and inserting the settings stores it for
            // profile Cloud, environment ION.
            added.InsertProfileEnvironmentConnectionSettings(Preferences);

            // As the environment's edit page and the managed-server check read and save it.
            ProfileEnvironmentConnectionSettingsModel.ReadProfileEnvironmentConnectionSettings(Preferences, "Cloud", "ION")
                .UpdateProfileEnvironmentConnectionSettings(Preferences);

            // The raw stored value is read back and decrypted with the profile's settings
            // encryptor. Getting standin-secret back proves that the read-and-save round trip
            // wrote a value that still decrypts to the original.
            var stored = ProfileEnvironmentSetting.GetSetting(Preferences, "Cloud", "ION", "ClientSecret").StringValue;
            Assert.Equal("standin-secret", Dorveren.MobileX.Common.Security.ProfileEnvironmentSettingsEncryptor.Decrypt("Cloud", stored));
        }

        [Fact]
        public void PolicyAgainstCustomServersIsStoredAndSignsOutTheEngineerWorkingOnOne()
        {
            var policy = new Policy();
            // The instance is not kept. The test reaches it only through the callback that
            // MDMProcessor hands to the policy, which policy.Changed invokes.
            new MDMProcessor(AppCore.Instance, policy);
            try
            {
                // A policy that forbids custom servers, forces a passcode and lists managed server
                // Main must publish CommenceSignout for the engineer who is signed in.
                WaitFor<CommenceSignout>(() => policy.Changed(new MDMSettings
                {
                    Read = true,
                    AllowCustomServerList = false,
                    ForcePasscode = true,
                    ManagedServersList = { new ManagedServer { Name = "Main", Server = "{}" } }
                }));

                // The policy is read back from the stored app settings and the managed server
                // list. A new profile must default to passcode protection while ForcePasscode is
                // set.
                var stored = new AppSettings(Preferences, true);
                Assert.False(stored.AllowCustomServerList);
                Assert.True(stored.ForcePasscode);
                Assert.Equal("{}", ManagedServer.GetManagedServer(Preferences, "Main").Server);
                Assert.True(new AddProfileViewModel("Managed").ModelInstance.IsPasswordProtected);
            }
            finally
            {
                // Pushing settings with only Read set lifts the restrictions again. The asserts
                // after finally check that the live settings allow custom servers, drop the forced
                // passcode and remove Main.
                policy.Changed(new MDMSettings { Read = true });
                Idle();
            }
            Assert.True(CommonAppCore.AppSettings.AllowCustomServerList);
            Assert.False(CommonAppCore.AppSettings.ForcePasscode);
            Assert.Null(ManagedServer.GetManagedServer(Preferences, "Main"));
        }

        [Fact]
        public void DownloadedLabelsFillTheLabelDictionary()
        {
            // The labels for the app language are cleared first, so FieldService cannot already
            // show the downloaded text. The final equality therefore proves that the download
            // filled it.
            Label.DeleteAllLabelsForLanguage(CommonAppCore.DataConnection, CommonAppCore.ApplicationLanguage);
            CommonAppCore.RefreshLocalLabelDictionary();
            Assert.NotEqual("Mobile Service", CommonAppCore.LabelDictionary["FieldService"].LabelText);

            // Publishing LabelsDownSync starts the label download, and the test waits for
            // LabelsDownSyncFinished before reading the refreshed dictionary.
            WaitFor<LabelsDownSyncFinished>(() => CommonAppCore.EventBus.Publish(new LabelsDownSync(this, true)));

            Assert.Equal("Mobile Service", CommonAppCore.LabelDictionary["FieldService"].LabelText);
        }

        [Fact]
        public void LockedSettingsFromTheParametersOverrideLocalOnesAndInvalidOnesAreSkipped()
        {
            var settings = AppCore.ProfileEnvironmentSettings;
            // 10 is set locally, so 45 afterwards can only have come from the parameters requested
            // below.
            settings.SyncLogRetentionDays = 10;

            Assert.True(ParameterBde.RequestParameters().IsSuccess);

            // The parameters lock SyncLogRetentionDays at 45 and mark it read-only.
            // VisitsDaysFromNow stays null, because the test expects its parameter value to be
            // skipped as invalid.
            Assert.Equal(45, settings.SyncLogRetentionDays);
            Assert.True(settings.IsSyncLogRetentionDaysReadonly);
            Assert.Null(settings.VisitsDaysFromNow);
        }

        [Fact]
        public void ChangedSettingIsKeptForTheEnvironmentAndANegativeOneRefused()
        {
            var settings = AppCore.ProfileEnvironmentSettings;
            var before = settings.VisitsDaysBeforeNow;
            string refusal = null;
            // The subscription lasts for this one assignment only. A negative value must be
            // refused with a ShowMessage on the event bus.
            using (CommonAppCore.EventBus.Subscribe<ShowMessage>(m => refusal = m.Message))
                settings.VisitsDaysBeforeNow = -2;
            Assert.NotNull(refusal);
            try
            {
                settings.VisitsDaysBeforeNow = 3;
                settings.Write();
                // A fresh settings object read from the preferences for the same profile and
                // environment shows that Write stored 3.
                Assert.Equal(3, new ProfileEnvironmentSettings(Preferences, settings.ProfileCode, settings.EnvironmentCode, true).VisitsDaysBeforeNow);
            }
            finally
            {
                // The old value is restored and written even if an assert fails, because the
                // settings object is shared through AppCore.
                settings.VisitsDaysBeforeNow = before;
                settings.Write();
            }
        }

        [Fact]
        public void DrawerAllowsNavigationAfterTheFirstDownloadAndNoSignOutWhileConnecting()
        {
            var drawer = new SideDrawerViewModel();
            var signOutEnabled = new List<bool>();
            // Records every change of IsSignOutEnabled. The list is locked because the test thread
            // reads it while the handler may run on another thread.
            drawer.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SideDrawerViewModel.IsSignOutEnabled))
                    lock (signOutEnabled) signOutEnabled.Add(drawer.IsSignOutEnabled);
            };
            drawer.Initialize();
            Idle();
            Assert.True(drawer.IsNavigationEnabled);
            Assert.True(drawer.IsSignOutEnabled);

            // As after login and at sign-out: the LN session ends, and the next sync connects again.
            AppCore.Instance.DisconnectFromLn();
            for (int i = 0; i < 250 && CommonAppCore.LnWebConnection.HasConnection; i++)
                Thread.Sleep(20);
            Assert.False(CommonAppCore.LnWebConnection.HasConnection);
            // While that manual sync reconnects, sign-out must have been disabled at least once,
            // and it must be enabled again once SyncFinished arrives.
            WaitFor<SyncFinished>(() => AppCore.SyncService.StartManualSyncAsync(false).Wait());

            lock (signOutEnabled) Assert.Contains(false, signOutEnabled);
            Assert.True(drawer.IsSignOutEnabled);
        }

        [Fact]
        public void AutomaticSyncDownloadsWhenItsIntervalHasPassed()
        {
            var settings = CommonAppCore.CommonProfileEnvironmentSettings;
            // The last download time, the auto-sync mode and the interval are saved so that
            // finally can restore the last two, and so that a later download time can be told
            // apart.
            var (before, autoSync, interval) = (settings.LastDownSyncTime, settings.AutoSync, settings.DownSyncInterval);
            settings.AutoSync = AutoSyncType.AutoSync;
            // With AutoSync on and an interval of 1, the service started below has to start a
            // download by itself, with no manual trigger.
            settings.DownSyncInterval = 1;
            try
            {
                var synced = new TaskCompletionSource<SyncServiceResult>();
                using (CommonAppCore.EventBus.Subscribe<SyncFinished>(m => synced.TrySetResult(m.Content)))
                {
                    AppCore.SyncService.StartSyncService();
                    Assert.True(synced.Task.Wait(30000), "no automatic sync");
                }
                Idle();
                Assert.Equal(SyncServiceStatus.Success, synced.Task.Result.OverallSyncStatus);
                // A LastDownSyncTime later than the saved one shows that the automatic download
                // was recorded.
                Assert.True(settings.LastDownSyncTime > before);
            }
            finally
            {
                settings.AutoSync = autoSync;
                settings.DownSyncInterval = interval;
                // Stops the service started above, so it does not keep syncing while later tests
                // run.
                AppCore.SyncService.StopSyncService();
            }
        }

        [Fact]
        public void DocumentParameterWrittenToThePreferencesIsFoundByItsBusinessObjectType()
        {
            // The value is written through BusinessObjectTypeString but queried by the
            // BusinessObjectType column, so the write must store the string under that column.
            new DocumentParameter { BusinessObjectTypeString = "ServiceOrder", CanDownload = true }.Write(Preferences);

            Assert.True(Preferences.Query<DocumentParameter>("SELECT * FROM DocumentParameter WHERE BusinessObjectType = ?", "ServiceOrder").Single().CanDownload);
        }
    }
}
