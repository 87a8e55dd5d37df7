using System;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The settings (OverlayView.SettingsView): the profile environment's settings that
    /// SettingsBusinessRules checks, each refused by its setter where the rules refuse it and
    /// locked where LN pushed it locked; the sync settings on the sync-lock page, the up-sync
    /// errors and the profile's environments a tap away. Leaving the page stores them and lets
    /// the GPS logging and the agenda follow.
    /// </summary>
    public class SettingsPage : ContentPage
    {
        // Property and label key, in SettingsBusinessRules' order.
        private static readonly string[] Settings =
        {
            "HasItemSpecificReadableIdentifier ItemSpecificReadableIdentifierLabel",
            "ItemSpecificReadableIdentifier ItemSpecificReadableIdentifierLabel",
            "ItemSpecificReadableIdentifierSeparator Separator",
            "ScanBarcodeItemCode ScanBarcodeItemCode",
            "ScanBarcodeSerialNumber ScanBarcodeSerialNumber",
            "UseUserLanguage UseUserLanguage",
            "ApplicationLanguageCode LanguageUsedByApplication",
            "SplitVisitOnOverlap SplitVisitOnOverlapSetting",
            "SplitVisitOnTime SplitVisitOnTimeSetting",
            "SplitVisitTime VisitSplitTimeSetting",
            "ShowAcceptDeclineButtonsInAgenda ShowAcceptDeclineButtons",
            "VisitsToDisplayType VisitsToDisplay",
            "VisitsDaysFromNow DisplayOfTheFuture",
            "VisitsDaysBeforeNow DisplayFromThePast",
            "InspectionCompletionCheck InspectionCompletionCheck",
            "ChangeStatusActivitiesByOneAction ChangeStatusActivitiesByOneAction",
            "ConfirmCompletingActivities ConfirmCompletingActivities",
            "DefaultAssignmentActualTimes DefaultAssignmentActualTimesSetting",
            "EnableStartStopTravel StartStopTravelRegistration",
            "ConfirmTravelStopData ConfirmTravelStopData",
            "ShowCompletedActivitiesBeforeReport ShowCompletedActivitiesBeforeReport",
            "VisitReportContent VisitReportBasedOn",
            "AllowAssignmentsOtherEngineersInVisitReport AllowAssignmentsOtherEngineersInVisitReport",
            "HoursWeeksAfter HoursWeeksAfterSetting",
            "HoursWeeksBefore HoursWeeksBeforeSetting",
            "MustAutoDownloadSerialHistory AutoDownloadSerialHistorySetting",
            "SerialHistoryPeriodValue SerialHistoryAutoDownloadDisplayPeriodSetting",
            "SerialHistoryPeriodUnit SerialHistoryAutoDownloadDisplayPeriodSetting",
            "SerialHistoryManualDownloadPeriodValue SerialHistoryManualDownloadDisplayPeriodSetting",
            "SerialHistoryManualDownloadPeriodUnit SerialHistoryManualDownloadDisplayPeriodSetting",
            "SerialHistoryCleanupPeriodValue SerialHistoryCleanupDisplayPeriodSetting",
            "SerialHistoryCleanupPeriodUnit SerialHistoryCleanupDisplayPeriodSetting",
            "IsUpdatingLabels UpdateLabels",
            "MustAutoUpSyncAfterStateChange MustAutoUpSyncAfterStateChange",
            "MustAutoUpSyncWhenOrderingNow MustAutoUpSyncWhenOrderingNow",
            "UpSyncGPSInformation SendGPSInformation",
            "EnableGpsLoggingInterval EnableGpsLoggingInterval",
            "GpsLoggingInterval GpsLoggingInterval",
            "SyncLogRetentionDays SyncLogRetentionDaysSetting",
            "ReadableIdentifier ReadableIdentitfierTypeSetting",
            "DefaultIdentifierSeparator Separator",
            "QuantityChangeStepSize QuantityChangeStepSize",
            "DurationChangeStepSize DurationChangeStepSize",
            "ScanBarcodeSearch ScanBarcodeSearch",
            "IsDocumentsAutoDownload DocumentsAutoDownloadSetting",
            "DocumentsDownloadRangeOption AutomaticDocumentDownloadRange",
            "DocumentsDaysForward SettingDocumentsForOrdersStartingWithinDaysFromNow",
            "LoggingLevel LogLevel",
        };

        public SettingsPage()
        {
            // The rules the setters check; else they are set up by the first parameter import.
            SettingsBusinessRules.InitSettingValidations();
            Title = Text("Settings");
            BindingContext = AppCore.ProfileEnvironmentSettings;
            var rows = new StackLayout
            {
                Children =
                {
                    Button("SyncSettings", () => Navigation.PushAsync(new SyncLockPage())),
                    Button("SyncErrors", () => Navigation.PushAsync(new UpSyncErrorPage())),
                    Button("Environments", () => Navigation.PushAsync(new EnvironmentsPage(CommonAppCore.Profile.ProfileCode)))
                }
            };
            foreach (var setting in Settings)
            {
                rows.Children.Add(SettingView(setting));
            }

            Content = new ScrollView { Content = rows };
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppCore.ProfileEnvironmentSettings.Write();
            // Once the page is left (not when one of its own pages opens), the visits are built again
            // as the split settings now say; on their rebuild the agenda shows the visits the display
            // settings now allow.
            if (!Navigation.NavigationStack.Contains(this))
            {
                CommonAppCore.EventBus.Publish(new RebuildVirtualTables(this));
            }
            AppCore.GpsLoggingService.UpdateService();
        }

        /// <summary>
        /// A setting ("property labelKey") by its type: a switch, a choice of its values or an
        /// entry, bound to the property; disabled where the setting is read only.
        /// </summary>
        internal static View SettingView(string setting)
        {
            var (name, label) = (setting.Split(' ')[0], setting.Split(' ')[1]);
            var settings = AppCore.ProfileEnvironmentSettings;
            var type = settings.GetType().GetProperty(name).PropertyType;
            type = Nullable.GetUnderlyingType(type) ?? type;
            View view;
            if (type == typeof(bool))
            {
                view = Switch(label, name);
            }
            else if (type.IsEnum)
            {
                var picker = new Picker { Title = Text(label), ItemsSource = Enum.GetValues(type) };
                picker.SetBinding(Picker.SelectedItemProperty, name);
                view = picker;
            }
            else
            {
                view = Entry(Text(label), name);
            }

            var isReadonly = settings.GetType().GetProperty("Is" + name + "Readonly") ?? settings.GetType().GetProperty(name + "Readonly");
            view.IsEnabled = isReadonly.GetValue(settings) as bool? != true;
            return view;
        }
    }
}
