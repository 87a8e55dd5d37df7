using System;
using System.IO;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Migration;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Dorveren.MobileX.MobileService.SyncService;
using Dorveren.MobileX.Shared;
using Serilog;
using TinyIoC;
using Xunit;

namespace DorverenMobileX.Tests
{
    /// <summary>
    /// This machine's platform for the core, as a device registers it at start: folders under one
    /// temp folder, no network, a fixed protection key.
    /// </summary>
    public class TestPlatform : ICommonPlatform, IMDMRetriever
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "MobileServiceTests-" + Guid.NewGuid().ToString("N"));

        public string GetDataStoragePath() => Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
        public string GetRoamingDataPath() => Directory.CreateDirectory(Path.Combine(Root, "roaming")).FullName;
        public string GetTempStoragePath() => Directory.CreateDirectory(Path.Combine(Root, "temp")).FullName;
        public string GetMachineName() => "tests";
        public string GetMachineId() => "tests";
        public bool IsServerAvailable(string serverName) => false;
        public void addWriters(LoggerConfiguration config) { }
        public string GetLogfilePath() => Path.Combine(Root, "log.txt");
        public void StartAssociatedApplication(string filename) { }
        public GeoLocationResult GetGeoLocation() => new GeoLocationResult { Success = false };
        public string GetPlatform() => "Linux";
        public string GetPlatformVersionNumber() => "1";
        public string GetBuild() => "1";
        public string GetVersionName() => "1.0";
        public void ShareFileThroughOtherApplication(string filename, string title = null) { }
        public string GetProtectionKey() => "tests protection key";
        public bool Dial(string number) => false;
        public bool Email(string address) => false;
        public NetworkType GetDataNetworkType(string address) => NetworkType.NotConnected;
        public void StartWakeLock(string tag) { }
        public void StopWakeLock() { }
        public void StartScreenOn() { }
        public void StopScreenOn() { }
        public void RemoveAllCookies() { }
        public IMDMRetriever MDMRetriever => this;
        public void ConvertHtmlToPdf(string htmlString, string pdfFilePath, Action<bool> callBack) => callBack(false);
        public MDMSettings GetSettings() => new MDMSettings();
        public void SetUpdatedSettingsAction(Action<MDMSettings> settingsUpdated) { }
    }

    /// <summary>
    /// Starts the core once as the app does before and after login, on a real SQLite file.
    /// </summary>
    public static class Core
    {
        public static readonly LnServerFixture Ln = new LnServerFixture();

        private static readonly Lazy<bool> _started = new Lazy<bool>(Start);

        public static void Started() => _ = _started.Value;

        private static bool Start()
        {
            TinyIoCContainer.Current.Register<ICommonPlatform, TestPlatform>();
            TinyIoCContainer.Current.Register<IPlatformFileSystem, PlatformFileSystem>();
            MainThreadHelper.Initialize(a => a());
            var syncService = (FieldServiceSyncService)AppCore.SyncService;
            AppCore.Instance.InitializeBeforeLogin(new InitializationObject
            {
                ApplicationName = Globals.ApplicationName,
                AppDatabaseMaintenance = new AppDatabaseMaintenance(),
                PreLoginLabels = new FieldServicePreLoginLabels(),
                LnWebConnection = new FieldServiceLnWebConnection(),
                SyncService = syncService,
                DownSyncJobTemplatesProvider = syncService.DownSyncJobTemplateProvider,
                DocumentTypeTemplates = syncService.DocumentTemplateProvider(),
                AppSpecificTablesMigrationConfigurator = new FieldServiceTablesMigrationConfigurator(),
                ParseBlockChanged = syncService.OnParseBlockChanged,
            });
            // The profile and environment the engineer sets up first, pointing at the LN stand-in.
            ProfileModel.Insert(CommonAppCore.PreferencesDataConnection, new ProfileModel { ProfileCode = "TEST" });
            var environment = new ProfileEnvironmentAddViewModel("TEST") { EnvironmentCode = "ENV", Username = "engineer", EnteredPassword = "service1" };
            environment.ModelInstance.BaseUrl = Ln.BaseUrl;
            environment.ModelInstance.Environment = "standin";
            environment.ModelInstance.Company = 100;
            environment.SaveNewProfileEnvironment((created, settings) => Assert.True(created.IsSuccessful && settings.IsSuccessful));

            var loggedIn = new TaskCompletionSource<string>();
            using (CommonAppCore.EventBus.Subscribe<LoginSuccessfully>(m => loggedIn.TrySetResult(null)))
            using (CommonAppCore.EventBus.Subscribe<LoginUnsuccessfully>(m => loggedIn.TrySetResult(m.Content)))
            using (CommonAppCore.EventBus.Subscribe<ConnectedSuccessfully>(m => loggedIn.TrySetResult(null)))
            using (CommonAppCore.EventBus.Subscribe<ConnectedUnsuccessfully>(m => loggedIn.TrySetResult(m.Content ?? "connect failed")))
            {
                AppCore.Instance.LoginAsync("TEST", null, false);
                Assert.True(loggedIn.Task.Wait(60000), "no answer to the login");
                Assert.Null(loggedIn.Task.Result);
            }
            AppCore.Instance.InitializeAfterLoginAsync().GetAwaiter().GetResult();
            return true;
        }
    }

    [Collection("ProtectionKey")]
    public class BusinessRulesTests
    {
        public BusinessRulesTests()
        {
            Core.Started();
        }

        private static AssignmentModel AcceptedAssignment(Activity.Status activityStatus) =>
            new AssignmentModel { AssignmentStatus = Assignment.Status.Accepted, ActivityStatus = activityStatus };

        [Fact]
        public void AssignmentOfAnOpenActivityCanBeAcceptedDeclinedAndEdited()
        {
            Assert.True(AssignmentBusinessRules.CanAssignmentBeAccepted(Assignment.Status.Assigned, Activity.Status.Released));
            Assert.True(AssignmentBusinessRules.CanAssignmentBeDeclined(Assignment.Status.Accepted, Activity.Status.Released));
            Assert.True(AssignmentBusinessRules.CanAssignmentBeEdited(AcceptedAssignment(Activity.Status.Released)));
            Assert.False(AssignmentBusinessRules.CanAssignmentBeAccepted(Assignment.Status.Assigned, Activity.Status.Completed));
            Assert.False(AssignmentBusinessRules.CanAssignmentBeEdited(AcceptedAssignment(Activity.Status.Completed)));
        }

        [Fact]
        public void HoursLineIsEditableUntilTheActivityIsCompleted()
        {
            var task = new HoursAccountingModel();
            Assert.True(TaskBusinessRules.CanTaskBeEdited(AcceptedAssignment(Activity.Status.Released), task));
            Assert.False(TaskBusinessRules.CanTaskBeEdited(AcceptedAssignment(Activity.Status.Completed), task));
        }

        [Fact]
        public void MaterialCostLineCanBeDeletedUntilTheActivityIsCompleted()
        {
            var materialCost = new MaterialCostModel { HasAuthorizedWarehouse = true, SourceGroup = MaterialCostSourceGroup.Used, Source = MaterialCostSource.FromCar };
            Assert.True(MaterialCostBusinessRules.CanMaterialCostBeDeleted(AcceptedAssignment(Activity.Status.Released), materialCost));
            Assert.False(MaterialCostBusinessRules.CanMaterialCostBeDeleted(AcceptedAssignment(Activity.Status.Completed), materialCost));
        }

        [Fact]
        public void OtherCostLineCanBeDeletedUntilTheActivityIsCompleted()
        {
            var otherCost = new ActivityOtherCostItemModel { OtherCostType = OtherCost.CostType.Other };
            Assert.True(OtherCostBusinessRules.CanOtherCostBeDeleted(AcceptedAssignment(Activity.Status.Released), otherCost));
            Assert.False(OtherCostBusinessRules.CanOtherCostBeDeleted(AcceptedAssignment(Activity.Status.Completed), otherCost));
        }

        [Fact]
        public void CompletingTheAssignmentCompletesTheVisit()
        {
            var connection = CommonAppCore.DataConnection;
            var activity = Entity.New<Activity>();
            activity.ServiceOrderCode = "SO-VISIT";
            activity.ActivityLineNumber = 1;
            activity.ActivityStatus = Activity.Status.Released;
            connection.WriteObject(activity);
            var assignment = Entity.New<Assignment>();
            assignment.ServiceOrderCode = "SO-VISIT";
            assignment.ActivityLineNumber = 1;
            assignment.AssignmentLineNumber = 1;
            assignment.ServiceEngineerId = AppCore.CompanyPreferences.ServiceEngineerId;
            assignment.AssignmentStatus = Assignment.Status.Started;
            assignment.ActualStartTime = DateTime.UtcNow.AddHours(-1);
            Assert.True(assignment.Save(connection).IsSuccessful);
            var visit = Entity.New<Visit>();
            visit.VisitStatus = new VisitStatusResult(AssignedActivityStates.Started);
            connection.WriteObject(visit);
            var visitAssignment = Entity.New<VisitAssignment>();
            visitAssignment.VisitId = visit.Id.Value;
            visitAssignment.AssignmentPk = assignment.Pk;
            connection.WriteObject(visitAssignment);

            var stored = connection.Read<Assignment>(assignment.Pk);
            stored.AssignmentStatus = Assignment.Status.Completed;
            stored.ActualFinishTime = DateTime.UtcNow;
            Assert.True(stored.Save(connection).IsSuccessful);

            Assert.Equal(VisitStatus.Completed, new VisitStatusResult(connection.Read<Visit>(visit.Id.Value)).MaxStatusCode);
        }
    }
}
