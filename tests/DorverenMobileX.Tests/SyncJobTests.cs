/*
 * Exercises the app's upload and download against the LN server the tests use. Local work is
 * entered through the same view models that the pages use and synced with AppCore.SyncService. It
 * is then checked in LN's order data, read through LnOrder, and in the local database after the
 * next download. Helpers open an assignment by order and activity, add confirmed hours, material
 * and other cost lines, and confirm and submit material. Several tests expect a line number
 * between 1 and CommonAppCore.LOCAL_KEY_OFFSET - 1 after sync, the range the tests treat as a
 * number assigned by LN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xunit;
using static DorverenMobileX.Tests.JobSteps;

namespace DorverenMobileX.Tests
{
    /// <summary>Local work uploaded to the LN stand-in by the app's own sync and seen again in its next download.</summary>
    [Collection("ProtectionKey")]
    public class SyncJobTests
    {
        public SyncJobTests()
        {
            // xUnit creates a new instance for each test, so Core.Started is called before every
            // test body.
            Core.Started();
        }

        private static string AssignmentPk(string order, int activity)
        {
            // Single throws unless exactly one local assignment matches the order and activity,
            // which fails the test early on unexpected data.
            return CommonAppCore.DataConnection.Query<Assignment>("SELECT * FROM Assignment WHERE ServiceOrderCode = ? AND ActivityLineNumber = ?", order, activity).Single().Pk;
        }

        private static AssignmentModel OpenAssignment(string order, int activity)
        {
            // The assignment is read only for its AssignmentLineNumber, which GetAssignmentModel
            // needs together with order and activity to load the model that the view models are
            // initialized with.
            var assignment = CommonAppCore.DataConnection.Read<Assignment>(AssignmentPk(order, activity));
            return AssignmentModel.GetAssignmentModel(CommonAppCore.DataConnection,
                new AssignmentModel { ServiceOrderCode = order, ActivityLineNumber = activity, AssignmentLineNumber = assignment.AssignmentLineNumber });
        }

        // A labour line entered on the activity's new-task page and confirmed in its task list.
        private static void AddConfirmedHours(AssignmentModel assignment, string serviceTask, string laborType = null)
        {
            var task = new ActivityNewTaskViewModel();
            task.Initialize(assignment);
            // New reports through a callback, so Done waits for it before the fields are
            // overwritten. A null laborType keeps the labour type that New filled in.
            Done<object>(done => task.New(assignment, () => done(null)));
            task.ModelInstance.ServiceTaskCode = serviceTask;
            task.ModelInstance.LaborTypeCode = laborType ?? task.ModelInstance.LaborTypeCode;
            // 90 minutes is the hours figure the line carries into confirmation and upload.
            task.TaskDuration = TimeSpan.FromMinutes(90);
            Assert.True(Done<WriteResult>(task.Insert).IsSuccessful);

            var tasks = new ActivityTaskViewModel();
            tasks.Initialize(assignment);
            Idle();
            // The row is found by the Pk of the hours accounting record that was just inserted, so
            // other lines on the same activity cannot be picked.
            var row = tasks.ActivityTaskItems.Single(i => i.ModelInstance.HoursAccountingPk == task.ModelInstance.Pk);
            Assert.True(Done<WriteResult>(done => row.Confirm((r, _) => done(r))).IsSuccessful);
        }

        [Fact]
        public void AcceptedAssignmentIsUploadedAndStaysAcceptedAfterTheNextDownload()
        {
            var connection = CommonAppCore.DataConnection;
            string pk = AssignmentPk("SO0000003", 20);
            // Activity 20 of SO0000003 is accepted locally only. The upload below must carry it to
            // LN.
            AssignmentModel.SaveAssignmentStatus(new List<string> { pk }, Assignment.Status.Accepted);

            var up = Sync(AppCore.SyncService.StartManualUpSyncAsync);
            Assert.Equal(SyncServiceStatus.Success, up.OverallSyncStatus);
            // Every queue entry for this assignment must end at transport status Success, and LN's
            // assignment for activity 20 must read accepted.
            var queued = connection.Query<UpSyncQueue>("SELECT * FROM UpSyncQueue WHERE EntityPk = ?", pk);
            Assert.NotEmpty(queued);
            Assert.All(queued, q => Assert.Equal(UpSyncTransportStatus.Success, q.TransportStatus));
            var assigned = LnOrder("SO0000003").Elements("Activity").Single(a => (int)a.Element("ActivityLineNumber") == 20).Element("Assignment");
            Assert.Equal("accepted", (string)assigned.Element("Status"));

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            // A full sync afterwards must leave the local status at Accepted.
            Assert.Equal(Assignment.Status.Accepted, connection.Read<Assignment>(pk).AssignmentStatus);
        }

        [Fact]
        public void ConfirmedHoursLineGetsItsLineNumberFromLn()
        {
            AddConfirmedHours(OpenAssignment("SO0000002", 10), "REPAIR");

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            var line = CommonAppCore.DataConnection.Query<HoursAccounting>("SELECT * FROM HoursAccounting WHERE ServiceOrderCode = ? AND ServiceTaskCode = 'REPAIR'", "SO0000002").Single();
            // A number below LOCAL_KEY_OFFSET counts as one assigned by LN, so this proves the
            // download replaced the local number.
            Assert.InRange(line.HoursAccountingLineNumber, 1, CommonAppCore.LOCAL_KEY_OFFSET - 1);
        }

        [Fact]
        public void ConfirmedHoursLineContinuedIsOpenAgain()
        {
            AddConfirmedHours(OpenAssignment("SO0000002", 10), "TRAVEL");
            var tasks = new ActivityTaskViewModel();
            tasks.Initialize(OpenAssignment("SO0000002", 10));
            Idle();
            // The confirmed TRAVEL row is the one that offers Continue. Calling Confirm on it
            // continues the line, and the stored record must show IsChecked false again.
            var row = tasks.ActivityTaskItems.Single(i => i.ModelInstance.ServiceTaskCode == "TRAVEL" && i.IsContinueEnabled);
            Assert.True(Done<WriteResult>(done => row.Confirm((r, _) => done(r))).IsSuccessful);
            Assert.False(CommonAppCore.DataConnection.Read<HoursAccounting>(row.ModelInstance.HoursAccountingPk).IsChecked);
        }

        [Fact]
        public void LineRefusedByLnIsListedWithItsMessageAndCanBeDiscarded()
        {
            // Labour type ZZ is one that LN refuses, so the upload ends as LogicalError and leaves
            // an error record to handle.
            AddConfirmedHours(OpenAssignment("SO0000002", 10), "INSPECT", "ZZ");

            Assert.Equal(SyncServiceStatus.LogicalError, Sync(AppCore.SyncService.StartManualUpSyncAsync).OverallSyncStatus);
            var errors = new UpSyncErrorViewModel(null);
            Done<object>(done => errors.Initialize(() => done(null)));
            // Across all error groups exactly one related record is the error entry, and it
            // carries LN's message word for word.
            var refused = errors.UpSyncErrorRecords.SelectMany(r => r.UpSyncRelatedRecords).Single(r => r.IsErrorEntry);
            Assert.Equal("Labor type ZZ does not exist", refused.UpSyncRecord.ErrorText);

            // Marking the refused record for delete lets the next upload succeed and removes the
            // local INSPECT line.
            Assert.True(Done<WriteResult>(done => refused.SetResyncState(UpSyncRequeueStatus.MarkForDelete, (r, _) => done(r))).IsSuccessful);
            Assert.Equal(SyncServiceStatus.Success, Sync(AppCore.SyncService.StartManualUpSyncAsync).OverallSyncStatus);
            Assert.Empty(CommonAppCore.DataConnection.Query<HoursAccounting>("SELECT * FROM HoursAccounting WHERE ServiceOrderCode = ? AND ServiceTaskCode = 'INSPECT'", "SO0000002"));
        }

        // A material line used from the car, its source and item chosen on the new material page.
        private static ActivityNewMaterialCostViewModel NewMaterialFromCar(AssignmentModel assignment, string item)
        {
            var header = new ActivityNewMaterialCostHeaderViewModel();
            // The header view model gives the source group with which the material line is
            // started.
            header.Initialize(assignment, false);
            header.New();
            var material = new ActivityNewMaterialCostViewModel();
            material.Initialize(assignment);
            Done<object>(done => material.New(header.SelectedMaterialCostSourceGroup, () => done(null)));
            material.ModelInstance.Source = MaterialCostSource.FromCar;
            // Each change to ModelInstance is followed by its change method, as the page calls
            // them, before the next field is set.
            material.SourceChanged();
            material.ModelInstance.ItemCode = item;
            material.ItemChanged();
            return material;
        }

        [Fact]
        public void MaterialUsedFromTheCarGetsItsLineNumberFromLn()
        {
            var material = NewMaterialFromCar(OpenAssignment("SO0000002", 10), "FILTER-20");
            // A change quantity of 2 must come back from LN as an actual quantity of 2 after the
            // full sync.
            material.ModelInstance.ToChangeQuantityValue = 2;
            var written = Done<WriteResult>(material.Insert);
            Assert.True(written.IsSuccessful, written.WriteState.ToString());

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            var line = CommonAppCore.DataConnection.Query<MaterialCost>("SELECT * FROM MaterialCost WHERE ServiceOrderCode = ? AND ItemCode = 'FILTER-20'", "SO0000002").Single();
            Assert.InRange(line.MaterialCostLineNumber, 1, CommonAppCore.LOCAL_KEY_OFFSET - 1);
            Assert.Equal(2, line.ActualQuantityValue);
        }

        // The line confirmed in the activity's material list, then {Submit}.
        private static void ConfirmAndSubmitMaterial(AssignmentModel assignment, Func<ActivityMaterialCostItemViewModel, bool> line)
        {
            // The header is initialized with the cost list that its submit acts on.
            var costs = new ActivityMaterialCostViewModel();
            var header = new ActivityMaterialCostHeaderViewModel();
            header.Initialize(assignment, costs);
            costs.Initialize(assignment);
            Idle();
            // Single throws unless exactly one row matches, so callers pick the line by an item or
            // source that is unique on the activity.
            var row = costs.ActivityMaterialCostItems.Single(line);
            Assert.True(Done<WriteResult>(done => row.ConfirmPick((r, _) => done(r))).IsSuccessful);
            header.SubmitMaterialCosts();
            Idle();
        }

        [Fact]
        public void UsedQuantityConfirmedInTheMaterialListIsSubmittedToLn()
        {
            var assignment = OpenAssignment("SO0000002", 10);
            var material = NewMaterialFromCar(assignment, "PUMP-100");
            // A used quantity of 2 must reach LN as ActualQuantity/Value 2 on the PUMP-100 line.
            material.ModelInstance.UsedQuantityValue = 2;
            Assert.True(Done<WriteResult>(material.Insert).IsSuccessful);

            ConfirmAndSubmitMaterial(assignment, i => i.ModelInstance.ItemCode == "PUMP-100");

            Assert.Equal(SyncServiceStatus.Success, Sync(AppCore.SyncService.StartManualUpSyncAsync).OverallSyncStatus);
            var sent = LnOrder("SO0000002").Descendants("MaterialCost").Single(m => (string)m.Element("Item") == "PUMP-100");
            Assert.Equal(2, (double)sent.Element("ActualQuantity").Element("Value"));
        }

        [Fact]
        public void LocalPurchaseWithoutAWarehouseIsUsedAndReachesLnWithItsAmount()
        {
            var assignment = OpenAssignment("SO0000004", 10);
            var material = NewMaterialFromCar(assignment, "PUMP-100");
            // The source is switched to LocalPurchase after the setup for use from the car, so the
            // line has no warehouse but does have a purchase amount of 35 that LN must receive.
            material.ModelInstance.Source = MaterialCostSource.LocalPurchase;
            material.SourceChanged();
            material.ModelInstance.UsedQuantityValue = 1;
            material.ModelInstance.PurchaseAmountValue = 35;
            Assert.True(Done<WriteResult>(material.Insert).IsSuccessful);

            ConfirmAndSubmitMaterial(assignment, i => i.ModelInstance.Source == MaterialCostSource.LocalPurchase);

            Assert.Equal(SyncServiceStatus.Success, Sync(AppCore.SyncService.StartManualUpSyncAsync).OverallSyncStatus);
            var sent = LnOrder("SO0000004").Descendants("MaterialCost").Single(m => (string)m.Element("Source") == "local.purchase");
            Assert.Equal(35, (double)sent.Element("PurchaseAmount").Element("Value"));
        }

        [Fact]
        public void ReturnedBreakdownPartReachesLnWithParentAndPosition()
        {
            var assignment = OpenAssignment("SO0000004", 10);
            var returned = new ActivityNewMaterialCostViewModel();
            returned.Initialize(assignment);
            // A returned part is started directly in the Returned group, without the header used
            // for material from the car.
            Done<object>(done => returned.New(MaterialCostSourceGroup.Returned, () => done(null)));
            returned.ModelInstance.ItemCode = "FILTER-20";
            returned.ItemChanged();
            returned.ModelInstance.ToChangeQuantityValue = 2;
            returned.ModelInstance.ParentItem = "COOLER-7";
            returned.ModelInstance.ParentSerialNumber = "SN7001";
            returned.OnParentItemSelected();
            // Before a position is chosen for parent COOLER-7 with serial SN7001, the insert must
            // fail.
            Assert.False(Done<WriteResult>(returned.Insert).IsSuccessful);
            Idle();
            Assert.True(returned.IsPositionEnabled);
            // After the selected parent and Idle, exactly one position line is offered. Choosing
            // it lets the second insert succeed.
            returned.Position = returned.PositionLines.Single().Value;
            var written = Done<WriteResult>(returned.Insert);
            Assert.True(written.IsSuccessful, written.WriteState.ToString());

            Assert.Equal(SyncServiceStatus.Success, Sync(AppCore.SyncService.StartManualUpSyncAsync).OverallSyncStatus);
            var lines = LnOrder("SO0000004").Descendants("MaterialCost").Where(m => (string)m.Element("Item") == "FILTER-20").ToList();
            // LN must hold a FILTER-20 line with source return.by.car that names parent COOLER-7,
            // serial SN7001 and position 10.
            var removed = lines.Single(m => (string)m.Element("Source") == "return.by.car");
            Assert.Equal(new[] { "COOLER-7", "SN7001", "10" }, new[] { (string)removed.Element("ParentItem"), (string)removed.Element("ParentSerialNumber"), (string)removed.Element("ParentPosition") });
        }

        [Fact]
        public void BreakdownRemovalPresetsItsPartAndKeepsAQuantityWhenEdited()
        {
            var assignment = OpenAssignment("SO0000002", 10);
            // A removal from the physical breakdown of CP-40, serial SN4001, at position 20.
            var change = new MaterialCostPhysicalBreakdownChangeArgs { ChangeAction = ChangeAction.Remove, SourceGroup = MaterialCostSourceGroup.Returned, ParentItem = "CP-40", ParentSerialNumber = "SN4001", Position = 20 };
            var removal = new PhysicalBreakdownMaterialCostDetailViewModel();
            removal.Initialize(assignment, change);
            Done<object>(done => removal.New(MaterialCostSourceGroup.Returned, () => done(null)));
            // New presets the part at that position, FUSE-16, with a total used quantity of 1.
            Assert.Equal(("FUSE-16", 1.0), (removal.ModelInstance.ItemCode, removal.TotalUsedChangeQuantity));
            Assert.True(Done<WriteResult>(removal.Insert).IsSuccessful);

            // The stored removal line is reopened for editing through its line number, with the
            // same breakdown arguments.
            var line = ActivityMaterialCostItemViewModel.GetMaterialCostItemViewModel("SO0000002", 10, removal.ModelInstance.MaterialCostLineNumber);
            var edit = new PhysicalBreakdownMaterialCostDetailViewModel();
            edit.Initialize(assignment, change);
            Done<object>(done => edit.Edit(line.ModelInstance, () => done(null)));
            Idle();
            edit.TotalUsedChangeQuantity = 0;
            // Setting the total to 0 must be refused, because a removal has to keep a quantity.
            Assert.False(Done<WriteResult>(edit.Update).IsSuccessful);
        }

        // An other cost line entered on the activity's new other cost page and confirmed in its list.
        private static void AddConfirmedOtherCost(AssignmentModel assignment, string description)
        {
            var other = new ActivityNewOtherCostOtherViewModel();
            other.Initialize(assignment);
            Idle();
            other.ModelInstance.Description = description;
            // Quantity 1, unit pcs and a unit cost price of 7.5 complete the line, so the insert
            // can pass validation.
            other.ModelInstance.ActualQuantityValue = 1;
            other.UnitCode = "pcs";
            other.ModelInstance.UnitCostPriceValue = 7.5;
            var written = Done<WriteResult>(other.Insert);
            Assert.True(written.IsSuccessful, written.WriteState.ToString());

            var costs = new ActivityOtherCostViewModel();
            // The cost list reports through a callback, so Done waits before its rows are read.
            Done<object>(done => costs.Initialize(assignment, () => done(null)));
            var row = costs.ActivityOtherCostItems.Single(i => i.ModelInstance.Description == description);
            Assert.True(Done<WriteResult>(done => row.Confirm((r, _) => done(r))).IsSuccessful);
        }

        [Fact]
        public void ConfirmedOtherCostGetsItsLineNumberFromLn()
        {
            AddConfirmedOtherCost(OpenAssignment("SO0000002", 10), "Parking fee");

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            var line = CommonAppCore.DataConnection.Query<OtherCost>("SELECT * FROM OtherCost WHERE ServiceOrderCode = ? AND Description = 'Parking fee'", "SO0000002").Single();
            Assert.InRange(line.OtherCostLineNumber, 1, CommonAppCore.LOCAL_KEY_OFFSET - 1);
        }

        [Fact]
        public void OtherCostLineEditedOnItsTypePageIsUpdatedNotAddedAgain()
        {
            var assignment = OpenAssignment("SO0000002", 10);
            var other = new ActivityNewOtherCostOtherViewModel();
            other.Initialize(assignment);
            Idle();
            other.ModelInstance.Description = "Ferry";
            other.ModelInstance.ActualQuantityValue = 1;
            other.UnitCode = "pcs";
            Assert.True(Done<WriteResult>(other.Insert).IsSuccessful);

            // A row's Edit: its type's page on the stored line; (Save) updates it.
            var edit = new ActivityNewOtherCostOtherViewModel { EditedOtherCostPk = other.ModelInstance.Pk };
            edit.Initialize(assignment);
            Idle();
            edit.ModelInstance.Description = "Ferry and toll";
            edit.ModelInstance.ActualQuantityValue = 3;
            Assert.True(Done<WriteResult>(edit.Insert).IsSuccessful);
            // Exactly one Ferry row may remain, and it must carry the new description and quantity
            // 3.
            var line = CommonAppCore.DataConnection.Query<OtherCost>("SELECT * FROM OtherCost WHERE Description LIKE 'Ferry%'").Single();
            Assert.Equal(("Ferry and toll", (double?)3), (line.Description, line.ActualQuantityValue));
        }

        [Fact]
        public void ConfirmedOtherCostAndTravelLinesContinuedAreOpenAgain()
        {
            var assignment = OpenAssignment("SO0000002", 10);
            AddConfirmedOtherCost(assignment, "Toll");
            var costs = new ActivityOtherCostViewModel();
            Done<object>(done => costs.Initialize(assignment, () => done(null)));
            // The confirmed Toll row is the one that offers Continue. Confirming it again must
            // leave the stored line with IsChecked false.
            var cost = costs.ActivityOtherCostItems.Single(i => i.ModelInstance.Description == "Toll" && i.IsContinueEnabled);
            Assert.True(Done<WriteResult>(done => cost.Confirm((r, _) => done(r))).IsSuccessful);
            Assert.False(CommonAppCore.DataConnection.Read<OtherCost>(cost.ModelInstance.Pk).IsChecked);

            // A travel started and stopped on the visit is booked as a confirmed travel line.
            var visit = AppCore.SelectedVisit = VisitModel.GetVisitByAssignment(CommonAppCore.DataConnection.Read<Assignment>(AssignmentPk("SO0000002", 10)));
            Assert.True(Done<WriteResult>(new VisitStartTravelViewModel(visit).StartTravel).IsSuccessful);
            var stop = new VisitStopTravelViewModel();
            stop.Initialize(visit);
            // Moving the start back 30 minutes gives the stopped travel a length to book.
            stop.TravelStartTime = DateTime.UtcNow.AddMinutes(-30);
            Assert.True(Done<WriteResult>(stop.StopTravel).IsSuccessful);
            var travel = new ActivityTravelTimeViewModel();
            travel.Initialize(assignment);
            Idle();
            // The booked travel line offers Continue, and confirming it must reopen the hours
            // record behind it.
            var line = travel.TravelTimes.Single(i => i.IsContinueEnabled);
            Assert.True(Done<WriteResult>(done => line.Confirm((r, _) => done(r))).IsSuccessful);
            Assert.False(CommonAppCore.DataConnection.Read<HoursAccounting>(line.ModelInstance.HoursAccountingPk).IsChecked);
        }

        [Fact]
        public void SerialHistoryFetchedDuringAnUnfinishedLongDownloadStillParsesTheQueuedOrders()
        {
            var connection = CommonAppCore.DataConnection;
            string pk = AssignmentPk("SO0000001", 10);
            // Accepts activity 10 of SO0000001, queues a ServiceOrder download and starts a long
            // download that is left unfinished.
            AssignmentModel.SaveAssignmentStatus(new List<string> { pk }, Assignment.Status.Accepted);
            DownSyncQueue.AddDownSyncObject(connection, nameof(ServiceOrder));
            LongDownSync.StartNew(connection, DateTime.UtcNow, false);

            // The key joins item and serial number with the Entity.PKS separator, here COOLER-7
            // and SN7001.
            var key = "COOLER-7" + Dorveren.MobileX.Common.Entity.PKS + "SN7001";
            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(SyncAction.DownSync, "SerialHistory", key)).OverallSyncStatus);
            // After the targeted SerialHistory download the assignment must still exist, so the
            // orders queued by the unfinished download were parsed.
            Assert.NotNull(connection.Query<Assignment>("SELECT * FROM Assignment WHERE Pk = ?", pk).SingleOrDefault());
        }

        [Fact]
        public void RecordOfATableOutsideTheParsedObjectGetsItsRemoteKeyFromTheTranslateCallback()
        {
            // A temporary SQLite file holds only the four tables used here, so the database shared
            // by the other tests is left untouched. The file is deleted in finally.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".db");
            var connection = new DataConnection(path);
            try
            {
                connection.CreateTable<LNVisitAssignment>();
                connection.CreateTable<LockIndicator>();
                connection.CreateTable<UpSyncQueue>();
                connection.CreateTable<AutoLogicalKeyTranslation>();
                var pks = Dorveren.MobileX.Common.Entity.PKS;
                connection.GetSQLiteConnection().Execute("INSERT INTO LNVisitAssignment (Pk, ServiceOrderCode, VisitLineNumber, AssignmentLineNumber) VALUES (?, 'SO9', 1, 900001)", "SO9" + pks + "1" + pks + "900001");
                var record = connection.Query<BaseClassInstances.TransactionalEntityInstance>("SELECT * FROM LNVisitAssignment").Single();

                // A call's parse job holds no visit assignments.
                var worker = new TranslateAutologicalKeyWorker(connection, CommonAppCore.TableTemplateDictionary[nameof(Call)]);
                worker.TranslateEntityRecordFromAutologicalKey(record, nameof(ServiceOrder), nameof(LNVisitAssignment), nameof(LNVisitAssignment.AssignmentLineNumber),
                    new AutoLogicalKeyTranslation { LocalKey = "900001", RemoteKey = "2" });

                // Translating local key 900001 to remote key 2 must rewrite the last part of the
                // Pk even though the table lies outside that parse job.
                Assert.Equal("SO9" + pks + "1" + pks + "2", connection.Query<BaseClassInstances.TransactionalEntityInstance>("SELECT * FROM LNVisitAssignment").Single().Pk);
            }
            finally
            {
                connection.Close();
                System.IO.File.Delete(path);
            }
        }
    }
}
