/*
 * Drives visit and activity work the way pages do: view models are built and initialized on a
 * visit or an assignment, their callbacks go through Done, and Idle runs before results are read
 * from the local database. Many tests then run a manual up-sync and read back what LN received
 * through LnOrder, LnRecord or LnFile. SelectVisit also sets AppCore.SelectedVisit, and
 * NewLocalVisit, OpenAssignment and ShownForASecondAssignment build on it. All of them work
 * through the shared CommonAppCore.DataConnection. As part of the ProtectionKey collection, these
 * tests do not run in parallel with other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Dorveren.MobileX.MobileService.Core.ViewModels.visit;
using Xunit;
using static DorverenMobileX.Tests.JobSteps;

namespace DorverenMobileX.Tests
{
    /// <summary>The jobs on a visit and its activities, through the view models and models a page calls.</summary>
    [Collection("ProtectionKey")]
    public class VisitJobTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so Core.Started runs before each one.
        /// </summary>
        public VisitJobTests()
        {
            Core.Started();
        }

        /// <summary>
        /// Passes the manual up-sync start to the Sync step and keeps only the overall status,
        /// which the tests compare with SyncServiceStatus.Success.
        /// </summary>
        private static SyncServiceStatus UpSync() => Sync(AppCore.SyncService.StartManualUpSyncAsync).OverallSyncStatus;

        // A new order with one new activity, as the engineer enters them.
        private static string NewLocalVisit(string activityDescription)
        {
            var order = new VisitDetailModel();
            // Plans the order three days after today's UTC date at 08:00, so its planned start
            // lies in the future.
            order.Initialize(DateTime.UtcNow.Date.AddDays(3).AddHours(8));
            order.ServiceTypeCode = "REP";
            order.SoldToBusinessPartner = "BP0001";
            order.SalesCurrencyCode = "EUR";
            Assert.True(order.InsertOrder().IsSuccessful);
            // The virtual tables are rebuilt and Idle runs before SelectVisit queries the new
            // order's assignment. The activity insert below is followed by the same pair.
            AppCore.RebuildVirtualTables();
            Idle();

            var visit = SelectVisit(order.ServiceOrderCode);
            // The activity is initialized on the selected visit, so it is added to the order just
            // created.
            var activity = Model.New<VisitNewActivityModel>(m => m.Initialize(visit));
            activity.ActivityDescription = activityDescription;
            Assert.True(VisitNewActivityModel.Insert(CommonAppCore.DataConnection, activity).IsSuccessful);
            AppCore.RebuildVirtualTables();
            Idle();
            // Returns the local order code, which callers use as the key for their queries.
            return order.ServiceOrderCode;
        }

        // The assignment as the visit's activity list hands it to its activity page.
        private static AssignmentModel OpenAssignment(string order)
        {
            var visit = SelectVisit(order);
            VisitActivityListViewModel activities = null;
            // The list is assigned inside the lambda handed to Done, so it can still be read after
            // Done returns. Its constructor takes the completion callback.
            Done<object>(done => (activities = new VisitActivityListViewModel(() => done(null))).Initialize(visit));
            Idle();
            // If an order lists several assignments, the first one is taken.
            return activities.VisitAssignments.First().Assignment;
        }

        // The visit as the agenda hands it on when the engineer taps it.
        private static VisitModel SelectVisit(string order)
        {
            Idle();
            // First throws if the order has no assignment row, so a wrong order code fails here.
            var assignment = CommonAppCore.DataConnection.Query<Assignment>("SELECT * FROM Assignment WHERE ServiceOrderCode = ?", order).First();
            // Besides returning the visit, this sets it as the app's selected visit, the way the
            // agenda leaves it before a visit page opens.
            return AppCore.SelectedVisit = VisitModel.GetVisitByAssignment(assignment);
        }

        [Fact]
        public void VisitShowsItsCustomerContactActivitiesAndTexts()
        {
            var visit = SelectVisit("SO0000004");
            VisitMenuViewModel menu = null;
            // The menu is assigned inside the lambda handed to Done, so its model can be read
            // afterwards.
            Done<object>(done => (menu = new VisitMenuViewModel(() => done(null))).Initialize(visit));
            Assert.Equal("Baker Dairy", menu.ModelInstance.AddressName);
            Assert.Equal("Ms. Jane Baker", menu.ModelInstance.SoldToContactTitleAndFullName);

            VisitActivityListViewModel activities = null;
            Done<object>(done => (activities = new VisitActivityListViewModel(() => done(null))).Initialize(visit));
            // Single also checks that this order shows exactly one assignment.
            Assert.Equal("Repair cooling", activities.VisitAssignments.Single().Assignment.ActivityDescription);

            var texts = new VisitTextsViewModel();
            texts.Initialize(visit.ServiceOrderCode, visit.ActivityLineNumber, visit.AssignmentLineNumber, true, false);
            // The texts are read only after Idle.
            Idle();
            Assert.Equal("Cooling unit stops at night.", texts.ServiceOrderTextsViewModel.ModelInstance.OrderText);
            Assert.Equal("Check the compressor first.", texts.ActivityTextsViewModels.Single().ModelInstance.ActivityText);
        }
        [Fact]
        public void TravelStartedAndStoppedOnAnAcceptedVisitIsBookedOnItsAssignment()
        {
            var visit = SelectVisit("SO0000004");
            // Starting travel must set ActualTravelStartTime on the assignment row itself.
            Assert.True(Done<WriteResult>(new VisitStartTravelViewModel(visit).StartTravel).IsSuccessful);
            Assert.NotNull(CommonAppCore.DataConnection.Read<Assignment>(visit.AssignmentPk).ActualTravelStartTime);

            // LN's settings have the stop confirmed on its page (the visit page stops at once without it).
            Assert.True(AppCore.ProfileEnvironmentSettings.ConfirmTravelStopData);
            var stop = new VisitStopTravelViewModel();
            stop.Initialize(visit);
            // The start is set 40 minutes back, so the booked line should last about 40 minutes.
            // The range check below allows a minute either way for the time that passes before the
            // stop.
            stop.TravelStartTime = DateTime.UtcNow.AddMinutes(-40);
            // This distance of 12 should reappear as the OtherCost quantity 12, and as "12" in the
            // uploaded order.
            stop.Distance = 12;
            Assert.True(Done<WriteResult>(stop.StopTravel).IsSuccessful);

            // Single with the Trav cost type expects exactly one travel line on the order.
            var line = CommonAppCore.DataConnection.Query<HoursAccounting>("SELECT * FROM HoursAccounting WHERE ServiceOrderCode = ?", "SO0000004").Single(h => h.CostType == HoursAccountingCostType.Trav);
            Assert.False(line.IsTravelStart);
            Assert.InRange(line.Duration.TotalMinutes, 39, 41);
            var assignment = CommonAppCore.DataConnection.Read<Assignment>(visit.AssignmentPk);
            // The assignment's travel finish equals the line's start plus its duration.
            Assert.Equal(line.StartTime.Value.Add(line.Duration), assignment.ActualTravelFinishTime);
            Assert.Equal(12, CommonAppCore.DataConnection.Query<OtherCost>("SELECT * FROM OtherCost WHERE ServiceOrderCode = ?", "SO0000004").Single().ActualQuantityValue);

            Assert.Equal(SyncServiceStatus.Success, UpSync());
            var activity = LnOrder("SO0000004").Element("Activity");
            Assert.NotNull(activity.Element("Assignment").Element("ActualTravelFinishTime"));
            // The travel line reaches LN with the TRAVEL service task.
            Assert.Equal("TRAVEL", (string)activity.Element("HoursAccounting").Element("ServiceTask"));
            Assert.Equal("12", (string)activity.Element("OtherCost").Element("ActualQuantity").Element("Value"));
        }

        [Fact]
        public void NewOrderWithANewActivityIsMovedAndCreatedInLn()
        {
            var connection = CommonAppCore.DataConnection;
            string order = NewLocalVisit("Install new pump");
            var planned = connection.Query<Assignment>("SELECT * FROM Assignment WHERE ServiceOrderCode = ?", order).Single();
            // The planned assignment belongs to the order's only activity.
            Assert.Equal(connection.Query<Activity>("SELECT * FROM Activity WHERE ServiceOrderCode = ?", order).Single().ActivityLineNumber, planned.ActivityLineNumber);

            // Moves the visit two hours later, giving "move" as the text.
            Assert.True(VisitDetailModel.MoveVisit(order, planned.ActivityLineNumber, planned.AssignmentLineNumber, planned.ServiceEngineerId, TimeSpan.FromHours(2), "move").IsSuccessful);
            // The stored planned start must have shifted by exactly two hours.
            Assert.Equal(planned.AssignmentPlannedStartTime.Value.AddHours(2), connection.Read<Assignment>(planned.Pk).AssignmentPlannedStartTime);

            Assert.Equal(SyncServiceStatus.Success, UpSync());
            // After the sync, the activity is found by its description, and its order code is
            // taken from that row rather than from the local code used before.
            var created = connection.Query<Activity>("SELECT * FROM Activity WHERE Description = 'Install new pump'").Single();
            var lnActivity = LnOrder(created.ServiceOrderCode).Elements("Activity").Single();
            Assert.Equal("Install new pump", (string)lnActivity.Element("Description"));
            // LN's planned start is converted to UTC before it is compared with the locally stored
            // UTC value.
            Assert.Equal(planned.AssignmentPlannedStartTime.Value.AddHours(2), ((DateTime)lnActivity.Element("Assignment").Element("PlannedStartTime")).ToUniversalTime());
        }
    
        [Fact]
        public void LocallyCreatedVisitIsDeletedFromTheAgendaWhileASyncedOneCannotBe()
        {
            string order = NewLocalVisit("Visit made by mistake");
            var agenda = new VisitListViewModel(null, true);
            Idle();
            // The agenda lists the visit created locally just above.
            var local = agenda.Visits.Single(v => v.Visit.ServiceOrderCode == order);
            Assert.True(local.CanBeDeleted);
            // An order delivered by LN offers no delete.
            Assert.False(agenda.Visits.First(v => v.Visit.ServiceOrderCode == "SO0000002").CanBeDeleted);

            // The visit is deleted through the agenda by its Id, and the outcome goes to the
            // callback.
            Assert.True(Done<DeleteResult>(done => agenda.Delete(local.Visit.Id, done)).IsSuccessful);
            // The order, its activities and any queued up-sync rows keyed on it are all gone, so
            // nothing of the visit is left to upload.
            Assert.Null(CommonAppCore.DataConnection.Read<ServiceOrder>(order));
            Assert.Empty(CommonAppCore.DataConnection.Query<Activity>("SELECT * FROM Activity WHERE ServiceOrderCode = ?", order));
            Assert.Empty(CommonAppCore.DataConnection.Query<UpSyncQueue>("SELECT * FROM UpSyncQueue WHERE PrimaryKeyValue = ?", order));
        }

        [Fact]
        public void ActivityTextOnAVisitWithTwoActivitiesIsShownOnceOnItsActivity()
        {
            string order = NewLocalVisit("Check the valves");
            // A second activity with its own text is added to the same visit.
            var activity = Model.New<VisitNewActivityModel>(m => m.Initialize(SelectVisit(order)));
            activity.ActivityDescription = "Flush the lines";
            activity.ActivityText = "Close the main valve first.";
            Assert.True(VisitNewActivityModel.Insert(CommonAppCore.DataConnection, activity).IsSuccessful);
            AppCore.RebuildVirtualTables();
            Idle();

            // The activity's (Texts): its own text once, however many activities the visit holds.
            var texts = new VisitTextsViewModel();
            // The texts are opened on the second activity's own line numbers.
            texts.Initialize(order, activity.ActivityLineNumber, activity.AssignmentLineNumber, false, false);
            Idle();
            // Single fails if the text shows up more than once or not at all.
            Assert.Equal("Close the main valve first.", texts.ActivityTextsViewModels.Single().ModelInstance.ActivityText);
        }

        [Fact]
        public void AgendaFilterThatANewerOneCancelledAfterItsLastCheckLeavesTheShownRowsAsTheyAre()
        {
            var agenda = new VisitListViewModel(null, true);
            Idle();
            // The refresh's filter publishes the rows from a thread-pool thread.
            Assert.True(SpinWait.SpinUntil(() => agenda.VisitsByDate != null, 10000));
            // Keeps the published collection so it can be checked by reference afterwards.
            var shown = agenda.VisitsByDate;

            // A filter over other rows (none: it has no check left) that a newer filter cancelled.
            agenda.Visits = new System.Collections.ObjectModel.ObservableCollection<VisitListItemViewModel>();
            // A CancellationToken built with true is already cancelled.
            agenda.FilterTask("", "All", ListItemsRefreshed.ListRefreshType.Source, new CancellationToken(true));
            // Assert.Same compares references: the collection shown earlier must not have been
            // replaced, not even by an equal one.
            Assert.Same(shown, agenda.VisitsByDate);
        }
    
        [Fact]
        public void ActivityPageShowsTheActivityItsEngineerAndIsOpenForWork()
        {
            var assignment = OpenAssignment("SO0000004");
            var page = new ActivityPageViewModel();
            // The page, menu and header are all initialized on the same assignment, and one Idle
            // covers their loads.
            page.Initialize(assignment);
            var menu = new ActivityMenuViewModel();
            menu.Initialize(assignment);
            var header = new ActivityHeaderViewModel();
            header.Initialize(assignment);
            Idle();

            Assert.False(page.HasDocuments);
            Assert.Equal("Repair cooling", menu.ModelInstance.ActivityDescription);
            Assert.Equal("Sam Engineer", menu.VisitEngineerNames);
            Assert.Contains("Repair", menu.ServiceTypeDisplayText);
            Assert.Equal("Check the compressor first.", header.ActivityMaterialCostModel.ActivityText);
            // Changes are allowed on this accepted assignment.
            Assert.True(header.IsChangingAllowed);
        }
    
        [Fact]
        public void DiagnosisPickedFromTheCodeListsIsSavedSubmittedAndReachesLn()
        {
            var assignment = OpenAssignment("SO0000004");
            var diagnosis = new ActivityDiagnosisViewModel();
            diagnosis.Initialize(assignment);
            Idle();
            // LEAK must be among the problems offered from the code lists.
            Assert.Contains(diagnosis.ActualProblems, p => p.Code == "LEAK");
            // Each code is set on the model and then its selection handler is called, as a picker
            // would do.
            diagnosis.ModelInstance.ActualProblemCode = "LEAK";
            diagnosis.OnActualProblemSelected();
            diagnosis.ModelInstance.ActualSolutionCode = "RESEAL";
            diagnosis.OnActualSolutionSelected();
            diagnosis.ModelInstance.SolutionText = "Compressor seals replaced.";
            Assert.Contains("Seals replaced", diagnosis.SelectedActualSolutionDisplayText);
            // The diagnosis is saved first and then submitted. Idle runs before the up-sync reads
            // the queue.
            Assert.True(Done<WriteResult>(diagnosis.Update).IsSuccessful);
            diagnosis.SubmitDiagnosis();
            Idle();

            Assert.Equal(SyncServiceStatus.Success, UpSync());
            var activity = LnOrder("SO0000004").Element("Activity");
            Assert.Equal("LEAK", (string)activity.Element("ActualProblemCode"));
            Assert.Equal("RESEAL", (string)activity.Element("ActualSolutionCode"));
            Assert.Equal("Compressor seals replaced.", (string)activity.Element("SolutionText"));
        }
    
        // A pressure measured on the order's activity, as the new-inspection page saves it; the
        // activity's inspections listed again.
        private static ActivityInspectionViewModel AddInspection(string order, double value)
        {
            var assignment = OpenAssignment(order);
            var page = new ActivityPageViewModel();
            page.Initialize(assignment);
            var inspections = new ActivityInspectionViewModel();
            inspections.Initialize(page);
            var inspection = new ActivityNewInspectionViewModel();
            inspection.Initialize(assignment);
            // The new inspection is started on the assignment, and the callback goes through Done.
            Done<object>(done => inspection.New(assignment, () => done(null)));
            Assert.True(inspections.IsNewInspectionAllowed);
            // The item and its serial number are scanned (the barcode lookup).
            Assert.True(Done<bool>(done => inspection.TrySetItemBarcode("COOLER-7", (code, found) => done(found))));
            Assert.True(Done<bool>(done => inspection.TrySetSerializedItemBarcode("SN7001", (code, found) => done(found))));
            // The item scanned again clears the serial, and its details are offered no more; the serial
            // scanned again offers them again.
            Assert.True(inspection.IsSerialNumberHyperlinkActive);
            // Stays null until a change of the hyperlink flag is raised. Assert.False and
            // Assert.True on a null bool fail, so an event that never fires is caught.
            bool? serialDetailsOffered = null;
            inspection.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(inspection.IsSerialNumberHyperlinkActive))
                {
                    serialDetailsOffered = inspection.IsSerialNumberHyperlinkActive;
                }
            };
            // Scanning the item again must clear the serial number and raise the flag as false.
            Assert.True(Done<bool>(done => inspection.TrySetItemBarcode("COOLER-7", (code, found) => done(found))));
            Assert.Null(inspection.ModelInstance.SerialNumber);
            Assert.False(serialDetailsOffered);
            // Scanning the serial again must raise the flag as true.
            Assert.True(Done<bool>(done => inspection.TrySetSerializedItemBarcode("SN7001", (code, found) => done(found))));
            Assert.True(serialDetailsOffered);
            inspection.ModelInstance.MeasurementCode = "PRESS";
            // The measurement type is selected before the value is set, and the inspection then
            // counts as numeric.
            inspection.MeasurementTypeSelected();
            inspection.ModelInstance.MeasuredValueNumeric = value;
            Assert.True(inspection.IsNumeric);
            Assert.True(Done<WriteResult>(inspection.Insert).IsSuccessful);

            // Refreshing and running Idle before returning puts the new row into the list the
            // caller reads.
            inspections.Refresh();
            Idle();
            return inspections;
        }

        [Fact]
        public void InspectionMeasuredConfirmedAndSubmittedReachesLn()
        {
            var inspections = AddInspection("SO0000004", 2.5);
            // The row made on the device is told apart from LN's rows by its sort line number.
            var row = inspections.ActivityInspectionItems.Single(i => Model.IsLocallyCreated(i.ModelInstance.SortLineNumber));
            // Confirm reports a result and a second value; only the result goes to Done.
            Assert.True(Done<WriteResult>(done => row.Confirm((r, _) => done(r))).IsSuccessful);
            inspections.SubmitInspections();
            Idle();
            // After the submit, the stored inspection carries an up-sync queue id, so it is queued
            // for upload.
            Assert.NotNull(CommonAppCore.DataConnection.Read<Inspection>(row.ModelInstance.Pk).UpSyncQueueId);

            Assert.Equal(SyncServiceStatus.Success, UpSync());
            // LN's inspections are matched on the value text "2.5", so the new one is found among
            // any planned ones.
            var measured = LnOrder("SO0000004").Element("Activity").Elements("Inspection").Single(i => (string)i.Element("MeasuredValueNumeric") == "2.5");
            Assert.Equal("SN7001", (string)measured.Element("SerialNumber"));
            Assert.Equal(2.5, (double)measured.Element("MeasuredValueNumeric"));
        }
    
        [Fact]
        public void InspectionPlannedInLnMeasuredHereIsChangedInLn()
        {
            var assignment = OpenAssignment("SO0000004");
            var page = new ActivityPageViewModel();
            page.Initialize(assignment);
            var inspections = new ActivityInspectionViewModel();
            inspections.Initialize(page);
            Idle();
            // LN's planned inspection is looked up by this InspectionGuid.
            var planned = "5b1e7c3a-2f4d-4e8b-9a61-0c7d2e3f4a10"; // LN's planned inspection on the activity
            var inspection = new ActivityNewInspectionViewModel();
            inspection.Initialize(assignment);
            Done<object>(done => inspection.Edit(inspections.ActivityInspectionItems.Single(i => i.ModelInstance.InspectionGuid == planned).ModelInstance, () => done(null)));
            // The value is set on the view model here, not on its model instance.
            inspection.MeasuredValueNumeric = 4.3;
            Assert.True(Done<WriteResult>(inspection.Update).IsSuccessful);
            inspections.Refresh();
            Idle();
            // The row is found again by its guid after the refresh.
            var row = inspections.ActivityInspectionItems.Single(i => i.ModelInstance.InspectionGuid == planned);
            Assert.True(Done<WriteResult>(done => row.Confirm((r, _) => done(r))).IsSuccessful);
            inspections.SubmitInspections();
            Idle();

            // LN's own line holds the value (it went up as a change, not as a new line).
            Assert.Equal(SyncServiceStatus.Success, UpSync());
            var measured = LnOrder("SO0000004").Element("Activity").Elements("Inspection").Single(i => (string)i.Element("InspectionGuid") == planned);
            Assert.Equal(4.3, (double)measured.Element("MeasuredValueNumeric"));
        }

        [Fact]
        public void InspectionDeletedBeforeItsSyncLeavesNothingToUpload()
        {
            // A separate order is used, so that inspections the other tests add to their order are
            // not touched.
            var inspections = AddInspection("SO0000041", 1.5);
            var row = inspections.ActivityInspectionItems.Single(i => i.ModelInstance.MeasurementCode == "PRESS");
            Assert.True(Done<DeleteResult>(done => inspections.Delete(row.ModelInstance, done)).IsSuccessful);
            // Deleting an inspection that was never synced must leave no up-sync queue row for it.
            Assert.Empty(CommonAppCore.DataConnection.Query<UpSyncQueue>("SELECT * FROM UpSyncQueue WHERE EntityPk = ?", row.ModelInstance.Pk));
        }

        [Fact]
        public void EstimatedTravelTimeGivenItsDurationBecomesATravelLineInLn()
        {
            var assignment = OpenAssignment("SO0000040");
            var travel = new ActivityTravelTimeViewModel();
            travel.Initialize(assignment);
            Idle();
            var estimate = travel.TravelTimes.Single();
            // Before a duration is given, the estimate is not an hours accounting line.
            Assert.False(estimate.ModelInstance.IsHoursAccountingLine);
            Assert.True(Done<WriteResult>(done => estimate.DurationChanged(TimeSpan.FromMinutes(35), (r, _) => done(r))).IsSuccessful);

            travel.Refresh();
            Idle();
            // After the refresh, the single row is the new hours accounting line, holding the 35
            // minutes.
            var line = travel.TravelTimes.Single();
            Assert.True(line.ModelInstance.IsHoursAccountingLine);
            Assert.Equal(TimeSpan.FromMinutes(35), line.ModelInstance.Duration);
            Assert.True(Done<WriteResult>(done => line.Confirm((r, _) => done(r))).IsSuccessful);

            Assert.Equal(SyncServiceStatus.Success, UpSync());
            var booked = LnOrder("SO0000040").Element("Activity").Element("HoursAccounting");
            Assert.Equal("TRAVEL", (string)booked.Element("ServiceTask"));
            Assert.Equal("1", (string)booked.Element("TravelLineNumber"));
            // The duration reaches LN in the XML schema duration form: 35 minutes becomes
            // PT0H35M0S.
            Assert.Equal("PT0H35M0S", (string)booked.Element("Duration"));
        }
    
        [Fact]
        public void NotesFromLnAreCountedOnTheActivityRowAndInItsDiagnosis()
        {
            var visit = SelectVisit("SO0000040");
            VisitActivityListViewModel activities = null;
            Done<object>(done => (activities = new VisitActivityListViewModel(() => done(null))).Initialize(visit));
            Idle();
            var row = activities.VisitAssignments.Single();
            var diagnosis = new ActivityDiagnosisViewModel();
            diagnosis.Initialize(row.Assignment);
            Idle();

            // The row and the diagnosis both count LN's one note.
            Assert.Equal(1, row.NumberOfNotes);
            Assert.Equal(1, diagnosis.NumberOfNotes);
            var note = ActivityNoteModel.GetNotes(CommonAppCore.DataConnection, "SO0000040", 10, true).Single();
            Assert.Equal("Pump 2 was noisy at the last visit.", note.Text);
            Assert.Equal("Pat Planner", note.CreatedByName);
        }
    
        [Fact]
        public void ActivityNoteIsAddedAndEditedByItsCreatorOnlyAndGoesToLn()
        {
            var others = new ActivityNotesViewModel();
            others.Initialize(OpenAssignment("SO0000040"));
            // A note written by someone else cannot be edited.
            others.SelectedNote = others.Notes.Single();
            Assert.False(others.IsNoteEditable);

            var notes = new ActivityNotesViewModel();
            notes.Initialize(OpenAssignment("SO0000042"));
            // The note is added on a different order, so its text is the only Note in that
            // uploaded order.
            notes.Insert("Gate code 1234", false);
            notes.SelectedNote = notes.Notes.Single();
            // The engineer may edit the note just added.
            Assert.True(notes.IsNoteEditable);
            notes.Update(notes.SelectedNote, "Gate code 4321", true);

            Assert.Equal(SyncServiceStatus.Success, UpSync());
            Assert.Equal("Gate code 4321", (string)LnOrder("SO0000042").Descendants("Note").Single().Element("Text"));
        }
    
        [Fact]
        public void SubmittingTheNotesOfOneAssignmentLeavesAnotherOrdersNoteForLater()
        {
            var notes = new ActivityNotesViewModel();
            notes.Initialize(OpenAssignment("SO0000004"));
            notes.Insert("Ring at the side door", false);
            // Matches notes of the order that were changed locally but are not yet queued for
            // upload.
            const string unsent = "SELECT * FROM ActivityNote WHERE ServiceOrderCode = 'SO0000004' AND LocalChangeTime IS NOT NULL AND UpSyncQueueId IS NULL";
            Assert.Single(CommonAppCore.DataConnection.Query<ActivityNote>(unsent));

            // Submitting for another order's assignment must leave this order's note unqueued.
            ActivityNote.Submit(CommonAppCore.DataConnection, CommonAppCore.DataConnection.Query<Assignment>("SELECT * FROM Assignment WHERE ServiceOrderCode = ?", "SO0000041").First());
            Assert.Single(CommonAppCore.DataConnection.Query<ActivityNote>(unsent));

            // Submitting for the note's own order queues it, and the query then finds nothing.
            ActivityNote.Submit(CommonAppCore.DataConnection, CommonAppCore.DataConnection.Query<Assignment>("SELECT * FROM Assignment WHERE ServiceOrderCode = ?", "SO0000004").First());
            Assert.Empty(CommonAppCore.DataConnection.Query<ActivityNote>(unsent));
        }
    
        [Fact]
        public void NewSerialNumberIsRegisteredForItsOwnerAndCreatedInLn()
        {
            var serial = new AddSerialNumberViewModel();
            serial.New("COOLER-7", "SN7002", "BP0002", "ADR0002", DateTime.UtcNow, true, true);
            Idle();
            Assert.True(serial.IsChangingAllowed);
            // Confirming stores the serial with the given owner, which the query below checks.
            Assert.True(Done<WriteResult>(serial.Confirm).IsSuccessful);
            Assert.Equal("BP0002", CommonAppCore.DataConnection.Query<SerializedItem>("SELECT * FROM SerializedItem WHERE SerialNumber = 'SN7002'").Single().OwnerCode);

            Assert.Equal(SyncServiceStatus.Success, UpSync());
            // After the upload, the new serial is found among LN's MFS_SerializedItem records by
            // its serial number.
            var created = LnRecord("MFS_SerializedItem", "SerialNumber", "SN7002");
            Assert.Equal("COOLER-7", (string)created.Element("ItemCode"));
            Assert.Equal("BP0002", (string)created.Element("OwnerCode"));
        }
    
        [Fact]
        public void ItemAndSerialNumberDetailsShowWhatLnDelivered()
        {
            var item = new ItemDetailDisplayViewModel();
            item.Initialize("FILTER-20", "SO0000002");
            item.Show();
            var serial = new SerializedItemDetailDisplayViewModel();
            serial.Initialize("COOLER-7", "SN7001", "SO0000004");
            // Show is called on both detail view models, and one Idle covers their loads.
            serial.Show();
            Idle();

            Assert.Contains("Milk filter 20", item.ItemText);
            Assert.Contains("Pieces", item.InventoryUnit);
            Assert.Equal("Service car of Sam", item.Warehouse);
            Assert.Contains("Milk cooling unit 7", serial.ItemText);
            Assert.Contains("Baker Dairy", serial.Owner);
            Assert.Equal("SO0000004", serial.GetServiceOrder());
        }
    
        [Fact]
        public void SignedVisitReportIsFinalizedAsHtmlAndUploadedWithItsVisit()
        {
            string pk = CommonAppCore.DataConnection.Query<Assignment>("SELECT * FROM Assignment WHERE ServiceOrderCode = ?", "SO0000041").Single().Pk;
            // Saves the statuses one at a time in this order, so the assignment ends completed and
            // can be picked for the report.
            foreach (var status in new[] { Assignment.Status.Started, Assignment.Status.Stopped, Assignment.Status.Completed })
                AssignmentModel.SaveAssignmentStatus(new List<string> { pk }, status);
            Idle();
            var visit = SelectVisit("SO0000041");
            var report = new VisitReportViewModel(visit);
            // The report is refreshed through its callback before the selection pages are built on
            // it.
            Done<object>(done => report.Refresh(() => done(null)));

            // The completed assignment is ticked on the selection page and the selection confirmed.
            var selection = new VisitReportAssignmentSelectionViewModel();
            var header = new VisitReportAssignmentHeaderViewModel();
            // The header is given the selection before the selection is given the header, so each
            // one holds the other.
            header.Initialize(visit, report, selection);
            selection.Initialize(visit, header);
            Idle();
            // Single expects exactly one selectable assignment and ticks it.
            selection.TopItems.SelectMany(t => t.VisitReportAssignmentSelectionItems).Single(i => i.IsSelectable).IsActualVisitChecked = true;
            Assert.True(header.IsSubmitEnabled);
            // After the selection is confirmed, the report is refreshed so later steps see it.
            Assert.True(Done<WriteResult>(done => report.Confirm(done)).IsSuccessful);
            Done<object>(done => report.Refresh(() => done(null)));

            // The report page renders the report's content into an HTML file.
            var content = new VisitReportModel();
            content.Initialize(report.Assignments, report.VisitReportLanguageCode);
            var fields = content.GetDocumentData(visit, report);
            // The Activities cost handler passes only the activity and the document fields on to
            // GetActivities, leaving the detail argument unused.
            report.UpdateReportStatus(new Dictionary<string, GetCostHandler> { ["Activities"] = (activity, documentFields, detail) => content.GetActivities(activity, documentFields) });
            Assert.True(report.FinalizeIsAllowed);
            report.HTMLReportPath = Path.Combine(FileSystem.Current.GetTempPath(), "VisitReport_SO0000041.html");
            // The file holds the order code and the customer name, which are checked in the
            // uploaded file at the end.
            File.WriteAllText(report.HTMLReportPath, "<html><body>" + fields["ServiceOrder"] + " " + fields["SoldToBusinessPartnerName"] + "</body></html>");

            // Unsigned, the report is refused; the customer signs with a representative's name only.
            Assert.False(Done<WriteResult>(report.Finalize).IsSuccessful);
            var customer = new CustomerSignOffViewModel();
            customer.Initialize(report);
            customer.CustomerSignature = "customer-signature";
            // A signature without a representative's name is refused.
            Assert.False(customer.Save().IsSuccessful);
            customer.CustomerName = "Jane Baker";
            Assert.True(customer.Save().IsSuccessful);
            var engineer = new EngineerSignOffViewModel();
            engineer.Initialize(report);
            engineer.EngineerSignature = "engineer-signature";
            Assert.True(engineer.Save().IsSuccessful);
            Assert.True(Done<WriteResult>(report.Finalize).IsSuccessful);
            Assert.True(report.IsFinalized);
            // The visit keeps only the file name. The finalized file is found under the app's
            // VisitReports documents folder.
            Assert.Equal("VisitReport_SO0000041.html", report.ActualVisit.VisitReportLocation);
            Assert.True(File.Exists(Path.Combine(FileSystem.Current.DocumentsPath, "VisitReports", "VisitReport_SO0000041.html")));

            Assert.Equal(SyncServiceStatus.Success, UpSync());
            var lnVisit = LnOrder("SO0000041").Element("LNVisit");
            Assert.Equal("VisitReport_SO0000041.html", (string)lnVisit.Element("VisitReportFilename"));
            Assert.Equal("1", (string)lnVisit.Element("LNVisitAssignment").Element("AssignmentLineNumber"));
            // The uploaded file's bytes are decoded as UTF-8 before the content check.
            Assert.Contains("SO0000041 Baker Dairy", System.Text.Encoding.UTF8.GetString(LnFile("VisitReport_SO0000041.html")));
        }

        [Fact]
        public void ActivityServiceTypeReadAsACodeDescriptionEntityKeepsItsCode()
        {
            var menu = new ActivityMenuViewModel();
            menu.Initialize(OpenAssignment("SO0000004"));
            Idle();

            // The service type is read through the CodeDescriptionEntityBase type, and its code
            // must still come back.
            CodeDescriptionEntityBase serviceType = menu.ModelInstance.ServiceType;
            Assert.Equal(("REP", "Repair"), (serviceType.Code, serviceType.Description));
        }

        [Fact]
        public void TwoOrderCodesTakenBeforeEitherIsUsedDiffer()
        {
            // Two keys are taken without anything being stored in between, and they still have to
            // differ.
            var first = AutoLogicalKeyTranslation.GetNewLocalCodeKey(CommonAppCore.DataConnection);
            Assert.NotEqual(first, AutoLogicalKeyTranslation.GetNewLocalCodeKey(CommonAppCore.DataConnection));
        }

        [Fact]
        public void InspectionsOfAnActivityWithTwoAssignmentsShowTheTextOfTheAssignmentOpened()
        {
            Assert.Equal("Bring the filter set.", ShownForASecondAssignment("Bring the filter set.", assignment =>
            {
                var page = new ActivityPageViewModel();
                page.Initialize(assignment);
                var inspections = new ActivityInspectionViewModel();
                inspections.Initialize(page);
                // Returns a getter, so the text is read only after the second assignment has been
                // removed.
                return () => inspections.ModelInstance.AssignmentText;
            }));
        }

        [Fact]
        public void ActivityHeaderOfAnActivityWithTwoAssignmentsShowsTheTextOfTheAssignmentOpened()
        {
            Assert.Equal("Ask for the key at the desk.", ShownForASecondAssignment("Ask for the key at the desk.", assignment =>
            {
                var header = new ActivityHeaderViewModel();
                header.Initialize(assignment);
                return () => header.ActivityMaterialCostModel.AssignmentText;
            }));
        }

        [Fact]
        public void CostsAndDiagnosisOfAnActivityWithTwoAssignmentsShowTheTextOfTheAssignmentOpened()
        {
            Assert.Equal("Bring the long ladder.", ShownForASecondAssignment("Bring the long ladder.", assignment =>
            {
                var costs = new ActivityOtherCostViewModel();
                costs.Initialize(assignment);
                return () => costs.ModelInstance.AssignmentText;
            }));
            Assert.Equal("Bring the long ladder.", ShownForASecondAssignment("Bring the long ladder.", assignment =>
            {
                var diagnosis = new ActivityDiagnosisViewModel();
                diagnosis.Initialize(assignment);
                return () => diagnosis.ModelInstance.AssignmentText;
            }));
            Assert.Equal("Bring the long ladder.", ShownForASecondAssignment("Bring the long ladder.", assignment =>
            {
                var materials = new ActivityMaterialCostViewModel();
                materials.Initialize(assignment);
                return () => materials.ModelInstance.AssignmentText;
            }));
        }

        // What a page opened on a second assignment of a new activity, with its own text, shows.
        private static string ShownForASecondAssignment(string text, Func<AssignmentModel, Func<string>> open)
        {
            var assignment = OpenAssignment(NewLocalVisit("Check the filters"));
            var second = CommonAppCore.DataConnection.Read<Assignment>(assignment.AssignmentPk);
            // The row copy and the opened model both move to the next assignment line, so the
            // model now points at the new assignment.
            second.AssignmentLineNumber = assignment.AssignmentLineNumber = second.AssignmentLineNumber + 1;
            // The key is rebuilt from the order, activity and new assignment line, so the insert
            // adds a row instead of clashing with the first one.
            second.Pk = Assignment.GetAssignmentPk(second.ServiceOrderCode, second.ActivityLineNumber, second.AssignmentLineNumber);
            second.AssignmentText = text;
            CommonAppCore.DataConnection.Insert(second);
            // The page is opened and Idle runs while the second row exists.
            var shown = open(assignment);
            Idle();
            // Removing the row before the getter is read means the text shown must already have
            // been loaded.
            CommonAppCore.DataConnection.DeleteObject(second);
            return shown();
        }

        [Fact]
        public void VisitReportNotYetFinalizedKeepsItsVisitWhenAChangedFieldIsUpdated()
        {
            string order = NewLocalVisit("Tighten the flanges");
            string pk = CommonAppCore.DataConnection.Query<Assignment>("SELECT * FROM Assignment WHERE ServiceOrderCode = ?", order).Single().Pk;
            // Moves the new order's assignment through started, stopped and completed, so it can
            // be selected for a visit report.
            foreach (var status in new[] { Assignment.Status.Started, Assignment.Status.Stopped, Assignment.Status.Completed })
                AssignmentModel.SaveAssignmentStatus(new List<string> { pk }, status);
            var visit = SelectVisit(order);
            var assignments = VisitReportAssignmentSelectionItemModel.GetReportAssignmentSelectionItems(visit);
            // Stores the visit holding the assignment together with the report's assignment
            // selection.
            Assert.True(LNVisitModel.Insert(CommonAppCore.DataConnection, LNVisitModel.GetLNVisitHoldingAssignment(CommonAppCore.DataConnection, visit), assignments).IsSuccessful);

            var stored = LNVisitModel.GetLNVisitHoldingAssignment(CommonAppCore.DataConnection, visit);
            stored.LocationAddressCode = "ADR0002";
            Assert.True(LNVisitModel.Update(CommonAppCore.DataConnection, stored, assignments).IsSuccessful);
            // The null-conditional access makes a missing visit row fail the assert as null,
            // instead of throwing.
            Assert.Equal("ADR0002", CommonAppCore.DataConnection.Read<LNVisit>(stored.Pk)?.LocationAddressCode);
        }

        [Fact]
        public void ClosingTheVisitReportOfAnOrderKeepsAnotherOrdersVisitWithTheSameLine()
        {
            // Both orders get a visit with the same line number, 7.
            foreach (var order in new[] { "SO0000003", "SO0000004" })
                CommonAppCore.DataConnection.Insert(new LNVisit { ServiceOrderCode = order, VisitLineNumber = 7, Status = LNVisitStatus.Planned });

            LNVisitModel.DeleteTempData(CommonAppCore.DataConnection, "SO0000003");

            var kept = CommonAppCore.DataConnection.Query<LNVisit>("SELECT * FROM LNVisit WHERE VisitLineNumber = 7");
            Assert.Equal(new[] { "SO0000004" }, kept.Select(v => v.ServiceOrderCode));
            // Removes the remaining visit, so no test row stays behind.
            LNVisitModel.DeleteTempData(CommonAppCore.DataConnection, "SO0000004");
        }
    }
}
