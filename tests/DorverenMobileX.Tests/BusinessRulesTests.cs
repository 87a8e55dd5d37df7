/*
 * Tests business rules against a fully started core. Core starts it once per test process on a
 * temporary data folder: it logs in, runs the first sync and drains the job queue.
 * BusinessRulesTests calls Core.Started in its constructor, so every test sees that state. The
 * first test reads synced assignments from the database and drives one through its status chain.
 * The other tests call the rule classes directly on models built in memory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xunit;

namespace DorverenMobileX.Tests
{
    /// <summary>
    /// Starts the core once as the app does before and after login, on a real SQLite file.
    /// </summary>
    public static class Core
    {
        /// <summary>
        /// One server fixture, shared by Core and JobSteps; its BaseUrl is what the test profile
        /// environment points at.
        /// </summary>
        public static readonly LnServerFixture Ln = new LnServerFixture();

        /// <summary>
        /// Lazy&lt;bool&gt; in its default thread-safe mode runs Start at most once, even when test
        /// classes are constructed in parallel. If Start throws, the Lazy keeps the exception and
        /// rethrows it on every later Started call.
        /// </summary>
        private static readonly Lazy<bool> _started = new Lazy<bool>(Start);

        /// <summary>
        /// Discards the value; reading it is what forces the one-time start.
        /// </summary>
        public static void Started() => _ = _started.Value;

        private static bool Start()
        {
            // A fresh GUID-named temp folder keeps the app data of one run apart from any other.
            Dorveren.MobileX.Host.Module.Init(Path.Combine(Path.GetTempPath(), "MobileServiceTests-" + Guid.NewGuid().ToString("N")));
            // Runs main-thread work inline on the calling thread, because a test process has no UI
            // loop to post to.
            MainThreadHelper.Initialize(a => a());
            Dorveren.MobileX.MobileService.App.InitializeCoreBeforeLogin();
            // The profile and environment the engineer sets up first, pointing at the LN stand-in.
            ProfileModel.Insert(CommonAppCore.PreferencesDataConnection, new ProfileModel { ProfileCode = "TEST" });
            var environment = new ProfileEnvironmentAddViewModel("TEST") { EnvironmentCode = "ENV", Username = "engineer", EnteredPassword = "service1" };
            environment.ModelInstance.BaseUrl = Ln.BaseUrl;
            environment.ModelInstance.Environment = "standin";
            environment.ModelInstance.Company = 100;
            // The callback asserts that both the profile environment and its settings were saved;
            // a failure there aborts the start.
            environment.SaveNewProfileEnvironment((created, settings) => Assert.True(created.IsSuccessful && settings.IsSuccessful));

            // Completes with null for success or with the failure text, so the later Assert.Null
            // shows why a login failed.
            var loggedIn = new TaskCompletionSource<string>();
            // The subscriptions are made before LoginAsync and disposed after the wait. That way
            // no outcome published in between is missed, and none stay subscribed for later tests.
            using (CommonAppCore.EventBus.Subscribe<LoginSuccessfully>(m => loggedIn.TrySetResult(null)))
            using (CommonAppCore.EventBus.Subscribe<LoginUnsuccessfully>(m => loggedIn.TrySetResult(m.Content)))
            using (CommonAppCore.EventBus.Subscribe<ConnectedSuccessfully>(m => loggedIn.TrySetResult(null)))
            using (CommonAppCore.EventBus.Subscribe<ConnectedUnsuccessfully>(m => loggedIn.TrySetResult(m.Content ?? "connect failed")))
            {
                // Not awaited: the outcome arrives through the event bus, and the wait below
                // bounds it to one minute.
                AppCore.Instance.LoginAsync("TEST", null, false);
                Assert.True(loggedIn.Task.Wait(60000), "no answer to the login");
                Assert.Null(loggedIn.Task.Result);
            }
            // Runs only after a confirmed login and blocks until it ends.
            AppCore.Instance.InitializeAfterLoginAsync().GetAwaiter().GetResult();

            // The first download of the engineer's work; the visits are rebuilt by a job after it.
            var synced = new TaskCompletionSource<SyncServiceStatus>();
            // Only the overall status is kept; anything other than Success fails the start.
            using (CommonAppCore.EventBus.Subscribe<SyncFinished>(m => synced.TrySetResult(m.Content.OverallSyncStatus)))
            {
                AppCore.SyncService.InitializeSyncService();
                AppCore.SyncService.StartManualSyncAsync(true).Wait();
                Assert.True(synced.Task.Wait(60000), "no end of the sync");
                Assert.Equal(SyncServiceStatus.Success, synced.Task.Result);
            }
            // Polls the job queue up to 600 times at 50 ms, about 30 seconds, so jobs queued by
            // the sync can finish before tests read the data. It returns after that even if jobs
            // remain.
            for (int i = 0; i < 600 && !CommonAppCore.JobQueue.JobsEmpty; i++)
                Thread.Sleep(50);
            return true;
        }
    }

    /// <summary>
    /// Shares the ProtectionKey collection with the other classes marked so, which makes xUnit run
    /// them one after another rather than in parallel.
    /// </summary>
    [Collection("ProtectionKey")]
    public class BusinessRulesTests
    {
        public BusinessRulesTests()
        {
            Core.Started();
        }

        /// <summary>
        /// An accepted assignment whose activity has the given status; the rule tests vary only
        /// that status.
        /// </summary>
        private static AssignmentModel AcceptedAssignment(Activity.Status activityStatus) =>
            new AssignmentModel { AssignmentStatus = Assignment.Status.Accepted, ActivityStatus = activityStatus };

        [Fact]
        public void AssignedWorkAcceptedStartedStoppedAndCompletedCompletesItsVisit()
        {
            var connection = CommonAppCore.DataConnection;
            // Joins each assignment to its activity to fill ActivityStatus. It then takes the
            // first assigned assignment whose activity is released; First throws if the sync
            // brought none.
            string pk = connection.Query<AssignmentModel>(
                "SELECT ASS.*, ACT.ActivityStatus FROM Assignment AS ASS JOIN Activity AS ACT ON ACT.ServiceOrderCode = ASS.ServiceOrderCode AND ACT.ActivityLineNumber = ASS.ActivityLineNumber")
                .First(x => x.AssignmentStatus == Assignment.Status.Assigned && x.ActivityStatus == Activity.Status.Released).Pk;
            // Single requires that the assignment belongs to exactly one visit.
            int visitId = connection.Query<VisitAssignment>("SELECT * FROM VisitAssignment WHERE AssignmentPk = ?", pk).Single().VisitId;

            // Saves each status in the order accepted, started, stopped, completed, and checks
            // after each save that it was stored.
            foreach (var status in new[] { Assignment.Status.Accepted, Assignment.Status.Started, Assignment.Status.Stopped, Assignment.Status.Completed })
            {
                AssignmentModel.SaveAssignmentStatus(new List<string> { pk }, status);
                Assert.Equal(status, connection.Read<Assignment>(pk).AssignmentStatus);
            }
            // After the last save, the visit's highest status is expected to be Completed.
            Assert.Equal(VisitStatus.Completed, new VisitStatusResult(connection.Read<Visit>(visitId)).MaxStatusCode);
        }

        [Fact]
        public void FirstAssignmentWithoutVisitLineLocationSoldToOrTravelStartsAVisit()
        {
            var assignment = new AssignmentModel { AssignmentPk = "SO0000099|10|1", ServiceOrderCode = "SO0000099", ServiceEngineerId = "E0001", AssignmentPlannedStartTime = new DateTime(2026, 3, 2, 8, 0, 0), AssignmentPlannedFinishTime = new DateTime(2026, 3, 2, 10, 0, 0) };

            // The single assignment has no visit line, location, sold-to or travel data; the test
            // expects exactly one visit holding that same instance.
            var visits = VisitBusinessRules.ComposeVisits<VisitModel<AssignmentModel>, AssignmentModel>(new List<AssignmentModel> { assignment }, "E0001", false);

            Assert.Same(assignment, Assert.Single(Assert.Single(visits).Assignments));
        }

        [Fact]
        public void HoursLineIsEditableUntilTheActivityIsCompleted()
        {
            var task = new HoursAccountingModel();
            // The same empty hours line is checked under two activity states: editable while
            // released, not once completed.
            Assert.True(TaskBusinessRules.CanTaskBeEdited(AcceptedAssignment(Activity.Status.Released), task));
            Assert.False(TaskBusinessRules.CanTaskBeEdited(AcceptedAssignment(Activity.Status.Completed), task));
        }

        [Fact]
        public void MaterialCostLineCanBeDeletedUntilTheActivityIsCompleted()
        {
            // The line's own fields are set so the first check can pass; only the activity status
            // differs between the two checks.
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
    }
}
