/*
 * Exercises the app's view models and models in process, then checks what the local database and
 * the LN side hold after a sync. The helpers Idle, Done, Sync, Ln and LnFile come from JobSteps.
 * Done hands an operation a completion callback and returns what that callback receives. Tests
 * share CommonAppCore.DataConnection and CommonAppCore.EventBus. Tests that wait for an event-bus
 * message subscribe before starting the work, so a quick finish is not missed. The class is in the
 * "ProtectionKey" xUnit collection, so it does not run in parallel with other classes in that
 * collection.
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
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xunit;
using static DorverenMobileX.Tests.JobSteps;

namespace DorverenMobileX.Tests
{
    /// <summary>The modules reached from the side drawer, driven through their view models against the LN stand-in.</summary>
    [Collection("ProtectionKey")]
    public class ModuleJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Core.Started() runs before every test.
        /// </summary>
        public ModuleJobTests()
        {
            Core.Started();
        }

        [Fact]
        public void GeneralHoursEnteredInTheWeekGetTheirLineNumberFromLn()
        {
            // Subscribing before Initialize catches the notifications raised while the week header
            // loads. The list and detail view models are then initialized on that same header.
            var week = new HoursHeaderViewModel();
            var raised = new List<string>();
            week.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            week.Initialize();
            var list = new HoursListViewModel().Initialize(week);
            var detail = new HoursDetailViewModel().Initialize(week);
            Idle();
            Assert.Contains(nameof(week.EmploymentHoursPerWeekDisplayText), raised);
            // One ADMIN entry of two hours is started at the week's period start, converted to
            // UTC.
            detail.GeneralTaskCode = "ADMIN";
            detail.ModelInstance.LaborTypeCode = "NORMAL";
            detail.ModelInstance.StartTime = week.PeriodLocalStartDate.Value.ToUniversalTime();
            detail.ModelInstance.Duration = TimeSpan.FromHours(2);
            var written = Done<WriteResult>(detail.Insert);
            Assert.Equal(WriteState.Written, written.WriteState);
            // After the refresh, the week's total is the two-hour entry alone.
            list.Refresh();
            Idle();
            Assert.Equal(TimeSpan.FromHours(2), week.TotalHoursPerWeek);

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            // Single() fails unless exactly one ADMIN line exists after the sync.
            var line = CommonAppCore.DataConnection.Query<Hours>("SELECT * FROM Hours WHERE GeneralTaskCode = 'ADMIN'").Single();
            // Only values from 1 up to LOCAL_KEY_OFFSET − 1 pass, so a line number at or above the
            // offset fails the test.
            Assert.InRange(line.HoursLineNumber, 1, CommonAppCore.LOCAL_KEY_OFFSET - 1);
        }

        [Fact]
        public void CallTakenOnTheDeviceGetsItsCallNumberFromLnAndStaysListed()
        {
            var detail = new CallDetailViewModel();
            // New() starts the blank call, and Idle() lets its loading settle before the fields
            // are set.
            detail.New();
            Idle();
            detail.ModelInstance.Description = "Cooling unit makes noise";
            detail.ModelInstance.SoldToBusinessPartnerCode = "BP0002";
            var written = Done<WriteResult>(detail.Insert);
            Assert.Equal(WriteState.Written, written.WriteState);

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            var calls = new CallListViewModel();
            calls.Initialize();
            Idle();
            var call = calls.Calls.Single(c => c.ModelInstance.Description == "Cooling unit makes noise").ModelInstance;
            // The call code must be at most 9 characters; the code itself is the failure message.
            Assert.True(call.CallCode.Length <= 9, call.CallCode);
            // (Delete) tapped again before the list has reloaded finds the call already gone.
            Done<DeleteResult>(done => calls.Delete(call, done));
            Assert.Equal(DeleteState.NothingToDelete, Done<DeleteResult>(done => calls.Delete(call, done)).DeleteState);
        }

        [Fact]
        public void CallRefusedForItsWindowIsWrittenOnceCorrectedWithItsScannedItemAndTimes()
        {
            var detail = new CallDetailViewModel();
            detail.New();
            Idle();
            detail.ModelInstance.Description = "Cooler stops at night";
            detail.ModelInstance.SoldToBusinessPartnerCode = "BP0002";
            var found = new List<bool>();
            // Each barcode callback appends its ok flag, so the expected order is the item result
            // first, then the serial result.
            detail.ItemEntry.TrySetItemBarcode("COOLER-7", (code, ok) => found.Add(ok));
            detail.ItemEntry.TrySetSerializedItemBarcode("SN7001", (code, ok) => found.Add(ok));
            Assert.Equal(new[] { true, true }, found);
            Assert.Equal("SN7001", detail.ModelInstance.SerialNumber);
            // The page's pickers set the display times.
            var start = DateTime.Today.AddDays(1).AddHours(10);
            detail.ModelInstance.ReportedDisplayTime = DateTime.Today.AddHours(8);
            detail.ModelInstance.EarliestStartDisplayTime = start;
            // The finish is set an hour before the start, so the first insert is refused as
            // NotValid.
            detail.ModelInstance.LatestFinishDisplayTime = start.AddHours(-1);
            // A finish before the start is refused; the duration then moves the finish.
            Assert.Equal(WriteState.NotValid, Done<WriteResult>(detail.Insert).WriteState);
            // With the start at 10:00 tomorrow, 150 minutes moves the finish to 12:30.
            detail.ActivityDuration = TimeSpan.FromMinutes(150);
            Assert.Equal(start.AddMinutes(150), detail.ModelInstance.LatestFinishDisplayTime);
            // The finish is then set to 13:00, three hours after the start, without changing the
            // duration.
            detail.ModelInstance.LatestFinishDisplayTime = start.AddHours(3);
            Assert.Equal(WriteState.Written, Done<WriteResult>(detail.Insert).WriteState);

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            var call = Ln("ServiceCall_v2").Single(c => (string)c.Element("problemDescription") == "Cooler stops at night");
            // LN gets the 2h30 duration as "PT2H30M0S" while the finish is 13:00, so the duration
            // does not follow a finish set later.
            Assert.Equal("PT2H30M0S", (string)call.Element("callDuration"));
            // The finish is compared in UTC, the local 13:00 converted.
            Assert.Equal(start.AddHours(3).ToUniversalTime(), (DateTime)call.Element("executionFinishTime"));
            // Opened again, the page gives the loaded duration back: the finish stays LN's.
            var calls = new CallListViewModel();
            calls.Initialize();
            Idle();
            var edit = new CallDetailViewModel();
            edit.Edit(calls.Calls.Single(c => c.ModelInstance.Description == "Cooler stops at night").ModelInstance);
            Idle();
            // Writing the loaded duration back must not recompute the finish as start + 2h30 =
            // 12:30; it has to stay 13:00.
            edit.ActivityDuration = edit.ActivityDuration;
            Assert.Equal(start.AddHours(3), edit.ModelInstance.LatestFinishDisplayTime);
        }

        [Fact]
        public void CallDurationSetBackAfterTheRequiredActivityChangedItIsKept()
        {
            var detail = new CallDetailViewModel();
            // The page's duration picker writes its value before the call is loaded.
            detail.ActivityDuration = TimeSpan.Zero;
            detail.New();
            Idle();
            detail.ActivityDuration = TimeSpan.FromHours(1);
            // The required activity's template brings its own duration.
            detail.ModelInstance.RequiredActivityCode = "ACT-MNT";
            detail.RequiredActivitySelected();
            Idle();
            // The template's two hours replace the one hour set just before.
            Assert.Equal(TimeSpan.FromHours(2), detail.ActivityDuration);
            detail.ActivityDuration = TimeSpan.FromHours(1);
            // Setting one hour after the template's value reaches the model, so the user's choice
            // is not overwritten.
            Assert.Equal(TimeSpan.FromHours(1), detail.ModelInstance.ActivityDuration);
        }

        [Fact]
        public void InstallationMarkedRemovedIsRemovedInLn()
        {
            var installations = new InstallationListViewModel();
            installations.Initialize("BP0002");
            Idle();
            var filter = installations.Installations.Single(i => i.Installation.Item == "FILTER-20");
            // The removal callback passes two values; only the first, the WriteResult, is handed
            // to Done.
            var written = Done<WriteResult>(done => filter.RemoveInstallation((r, _) => done(r)));
            Assert.Equal(WriteState.Written, written.WriteState);

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            // The FILTER-20 installation is located inside group IG0001 of the LN data.
            var line = Ln("MFS_InstallationGroup").Single(g => (string)g.Element("InstallationGroup") == "IG0001").Elements("Installation").Single(i => (string)i.Element("Item") == "FILTER-20");
            Assert.Equal("removed", (string)line.Element("Status"));
        }

        [Fact]
        public void ComponentDeletedFromThePhysicalBreakdownIsGoneInLn()
        {
            var breakdown = new PhysicalBreakdownListViewModel();
            breakdown.Initialize("COOLER-7", "SN7001", null);
            Idle();
            var seal = breakdown.ChildItems.Single(c => c.ModelInstance.Item == "SEAL-5").ModelInstance;
            var deleted = Done<DeleteResult>(done => breakdown.Delete(seal, done));
            // The delete state is the failure message if the delete does not succeed.
            Assert.True(deleted.IsSuccessful, deleted.DeleteState.ToString());
            // A row still listed on a page from before the delete is already gone.
            Assert.Equal(DeleteState.NothingToDelete, Done<DeleteResult>(done => breakdown.Delete(seal, done)).DeleteState);

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            // Assert.Equal compares the sequences in order, so SN7001's remaining children must be
            // FILTER-20 then CP-40, with SEAL-5 gone.
            Assert.Equal(new[] { "FILTER-20", "CP-40" }, Ln("MFS_PhysicalBreakdown").Where(p => (string)p.Element("ParentSerialNumber") == "SN7001").Select(p => (string)p.Element("Item")));
        }

        [Fact]
        public void ComponentAddedToASerialCanBeEditedAndLnHoldsTheEdit()
        {
            // Made New, as the detail page makes it: the insert keeps the installed status, so the row reads back whole.
            var added = Model.New<PhysicalBreakdownDetailModel>();
            added.Initialize("CP-40", "SN4001");
            added.Item = "SEAL-5";
            added.QuantityValue = 2;
            Assert.Equal(WriteState.Written, PhysicalBreakdownModel.Insert(CommonAppCore.DataConnection, added).WriteState);
            // The row is read back by parent item, serial and the position the insert gave it.
            var stored = PhysicalBreakdownDetailModel.ReadPhysicalBreakdown(CommonAppCore.DataConnection, "CP-40", "SN4001", added.Position);
            stored.Description = "spare seals";
            Assert.Equal(WriteState.Written, PhysicalBreakdownModel.Update(CommonAppCore.DataConnection, stored).WriteState);

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            // The quantity is read as a double from the Value element under Quantity, so 2 and 2.0
            // both match.
            Assert.Contains(Ln("MFS_PhysicalBreakdown"), p => (string)p.Element("ParentSerialNumber") == "SN4001" && (string)p.Element("Item") == "SEAL-5"
                && (string)p.Element("Description") == "spare seals" && (string)p.Element("Status") == "installed" && (double)p.Element("Quantity").Element("Value") == 2);
        }

        [Fact]
        public void SerialHistoryFetchedForASerialListsItsPastOrderWithItsCosts()
        {
            var container = new SerialHistoryContainerViewModel("COOLER-7", "SN7001");
            // The refresh button must be enabled for this item and serial before any history is
            // fetched.
            Assert.True(container.IsRefreshButtonEnabled);
            // The object key is the item and the serial joined by Entity.PKS.
            var key = "COOLER-7" + Dorveren.MobileX.Common.Entity.PKS + "SN7001";
            // The sync runs down only, for SerialHistory alone, limited to that key.
            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(SyncAction.DownSync, "SerialHistory", key)).OverallSyncStatus);

            var history = new SerialHistoryListViewModel();
            history.Initialize("COOLER-7", "SN7001");
            Idle();
            // Assert.Single returns the only order, which must be SO0000090.
            var order = Assert.Single(history.SerialHistoryList);
            Assert.Equal("SO0000090", order.OrderCode);
            var report = new SerialHistoryOrderReportViewModel(order);
            // The report rows are indexed by column name; the cost queries are called with all
            // three filters null.
            Assert.Equal("Sam Engineer", Assert.Single(report.GetActivities())["ServiceEngineerName"]);
            Assert.Equal("Repair work", Assert.Single(report.GetLaborCost(null, null, null))["ServiceTaskDisplayValue"]);
            Assert.Equal("Milk filter 20", Assert.Single(report.GetMaterialCost(null, null, null))["MaterialItemDisplayValue"]);
        }

        [Fact]
        public void StockOfAnItemIsListedPerWarehouse()
        {
            var inventory = new InventoryByItemListViewModel();
            // The empty argument starts the list with no item filter; the item is chosen
            // afterwards, as the picker would.
            inventory.Initialize("");
            Idle();
            inventory.SelectedItemCode = "PUMP-100";
            inventory.ItemSelected();
            Idle();
            // PUMP-100 must be on hand in exactly one warehouse, WH01, with 5 units.
            var stock = Assert.Single(inventory.InventoryByItem);
            Assert.Equal("WH01", stock.ModelInstance.WarehouseCode);
            Assert.Equal(5, stock.ModelInstance.OnHandQuantityValue);
        }

        [Fact]
        public void TheDrawersInventoryEntryIsNamedAgainWhenItsVisibilityIs()
        {
            var drawer = new SideDrawerViewModel();
            var raised = new List<string>();
            // Subscribing before Initialize records every notification raised while the drawer
            // sets itself up.
            drawer.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            drawer.Initialize();
            Idle();
            Assert.Contains(nameof(SideDrawerViewModel.IsInventoryVisible), raised);
            Assert.Contains(nameof(SideDrawerViewModel.InventoryLabel), raised);
        }

        [Fact]
        public void BenchStockOrderedForTheCarIsOnOrderInLn()
        {
            var benchStock = new BenchStockListViewModel();
            benchStock.Initialize("");
            Idle();
            // Initialization must select CAR01 as the warehouse without being told.
            Assert.Equal("CAR01", benchStock.SelectedWarehouseCode);
            var fuses = benchStock.BenchStockItems.Single(i => i.ModelInstance.WarehouseItemItemCode == "FUSE-10");
            // The first of the two callback values is the WriteResult; setting 3 only stores the
            // quantity, and OrderItems then places the order.
            var written = Done<WriteResult>(done => fuses.QuantityChanged(3, (r, _) => done(r)));
            Assert.Equal(WriteState.Written, written.WriteState);
            benchStock.OrderItems();
            Idle();

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            var inventory = Ln("MFS_WarehouseItemInventory").Single(i => (string)i.Element("ItemCode") == "FUSE-10");
            // The quantity is compared as the text "3" of the Value element.
            Assert.Equal("3", (string)inventory.Element("OnOrderQuantity").Element("Value"));
            benchStock.Refresh();
            Idle();
            // After a refresh, the list shows the 3 ordered fuses as its total ordered quantity.
            Assert.Equal(3, benchStock.BenchStockItems.Single(i => i.ModelInstance.WarehouseItemItemCode == "FUSE-10").TotalOrderedQuantityValue);
        }

        [Fact]
        public void MaterialOrderedOnAServiceOrderIsTrackedUntilDelivered()
        {
            // The raw row is read first and then passed to GetAssignmentModel for the full model
            // the view models expect.
            var assignment = CommonAppCore.DataConnection.Query<AssignmentModel>("SELECT * FROM Assignment WHERE ServiceOrderCode = 'SO0000002' AND ActivityLineNumber = 10").Single();
            assignment = AssignmentModel.GetAssignmentModel(CommonAppCore.DataConnection, assignment);
            var material = new ActivityNewMaterialCostViewModel();
            material.Initialize(assignment);
            // Done<object> serves callbacks that carry no result, and null is passed through.
            Done<object>(done => material.New(MaterialCostSourceGroup.Ordered, () => done(null)));
            material.ModelInstance.ItemCode = "SEAL-5";
            // ItemChanged is called after setting the code, as the page does, so the item's
            // dependent fields load.
            material.ItemChanged();
            material.ModelInstance.ToBeDeliveredQuantityValue = 2;
            Assert.Equal(WriteState.Written, Done<WriteResult>(material.Insert).WriteState);
            var costs = new ActivityMaterialCostViewModel();
            Done<object>(done => costs.Initialize(assignment, () => done(null)));
            // The ordered line is picked by its OnOrder source, then confirmed.
            var line = costs.ActivityMaterialCostItems.Single(i => i.ModelInstance.ItemCode == "SEAL-5" && i.ModelInstance.Source == MaterialCostSource.OnOrder);
            Assert.Equal(WriteState.Written, Done<WriteResult>(done => line.ConfirmOrder((r, _) => done(r))).WriteState);

            Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
            var ordered = new OrderedMaterialListViewModel();
            ordered.Initialize("SO0000002", "", "All");
            Idle();
            // The ordered materials come in groups, which are flattened before the one SEAL-5 line
            // is taken.
            var seals = ordered.OrderedMaterials.SelectMany(o => o.OrderedMaterials).Single(m => m.ModelInstance.ItemCode == "SEAL-5");
            Assert.Equal(Dorveren.MobileX.MobileService.Core.BusinessRules.OrderedMaterialComposedStatus.Open, seals.ComposedStatus);
            var info = new OrderedMaterialInfoViewModel(seals.ModelInstance);
            Idle();
            Assert.Equal("CAR01", info.ModelInstance.ShipToCode);

            // What is ordered for the car itself is tracked per order line too.
            var forCar = Assert.Single(OrderedMaterialServiceCarListItemViewModel.GetOrderedMaterials("CAR01", "SEAL-5"));
            Assert.Equal(Dorveren.MobileX.MobileService.Core.BusinessRules.OrderedMaterialServiceCarComposedStatus.InProcess, forCar.ComposedStatus);
        }

        [Fact]
        public void EmployeeInformationShowsTheEngineersDepartmentAndServiceCar()
        {
            var employee = new EmployeeInformationViewModel();
            employee.Initialize();
            Idle();
            Assert.Equal("E0001", employee.ModelInstance.EmployeeCode);
            Assert.Contains("Service department", employee.DepartmentDisplayCodeDescription);
            Assert.Contains("Van of Sam", employee.ServiceCarDisplayCodeDescription);
        }

        [Fact]
        public void AboutShowsThePlatformsVersionAndTheUsedProductsFormsFirst()
        {
            var about = new AboutViewModel();
            // The expected version comes from the platform service registered in the TinyIoC
            // container.
            Assert.Equal(TinyIoC.TinyIoCContainer.Current.Resolve<Dorveren.MobileX.Common.Interfaces.ICommonPlatform>().GetVersionName(), about.VersionName);
            Assert.Equal("Xamarin.Forms", about.UsedProducts.First().Name);
        }

        [Fact]
        public void FileUploadedToLnIsKeptUnderItsName()
        {
            // The GUID keeps the file name unique, and the name is what LN stores the file under.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "device-log-" + Guid.NewGuid().ToString("N") + ".txt");
            System.IO.File.WriteAllText(path, "engine log");
            var finished = new TaskCompletionSource<UploadResult>();
            // The subscription and the upload view model are both disposed when the wait ends;
            // startImmediate starts the upload inside the subscription.
            using (CommonAppCore.EventBus.Subscribe<FileUploadFinished>(m => finished.TrySetResult(m.Content)))
            using (var upload = new FileUploadViewModel(path, startImmediate: true))
            {
                // The wait times out after 30000 ms, 30 seconds.
                Assert.True(finished.Task.Wait(30000), "no end of the upload");
            }
            Idle();
            Assert.Equal(FileUploadStatus.Success, finished.Task.Result.FileUploadStatus);
            // The stored bytes are read from LN by file name and decoded as UTF-8 before
            // comparing.
            Assert.Equal("engine log", System.Text.Encoding.UTF8.GetString(LnFile(System.IO.Path.GetFileName(path))));
        }

        [Fact]
        public void DocumentAttachedToAnActivityIsUploadedToLnsDocumentSystem()
        {
            var assignment = CommonAppCore.DataConnection.Query<AssignmentModel>("SELECT * FROM Assignment WHERE ServiceOrderCode = 'SO0000002' AND ActivityLineNumber = 10").Single();
            var page = new ActivityPageViewModel();
            page.Initialize(AssignmentModel.GetAssignmentModel(CommonAppCore.DataConnection, assignment));
            var documents = page.DocumentViewModel;
            Idle();
            Assert.True(documents.IsUploadAllowed);
            // Saving the stream queues the document for the next sync; it is not uploaded until
            // then.
            documents.SaveUpSyncStream(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("pressure 2.1 bar")), "meter-reading.txt");

            var uploaded = new TaskCompletionSource<int>();
            // The subscription is made before the sync so the upload's finish message cannot be
            // missed.
            using (CommonAppCore.EventBus.Subscribe<DocumentUpSyncFinished>(m => uploaded.TrySetResult(m.Content)))
            {
                Assert.Equal(SyncServiceStatus.Success, Sync(() => AppCore.SyncService.StartManualSyncAsync(false)).OverallSyncStatus);
                Assert.True(uploaded.Task.Wait(30000), "no document upload");
            }
            Idle();
            // The document list as LN's document system now describes the activity.
            var described = new TaskCompletionSource<int>();
            using (CommonAppCore.EventBus.Subscribe<DocumentMetaDataDownSyncFinished>(m => described.TrySetResult(m.Content)))
            {
                // The metadata download is what gives the uploaded document its LN FileId in the
                // local list.
                documents.DownSyncDocumentMetaData();
                Assert.True(described.Task.Wait(30000), "no document metadata download");
            }
            Idle();
            documents.Refresh();
            Idle();
            var document = documents.Documents.Single(d => d.Document.Filename == "meter-reading.txt");
            // Only a FileId starting with "FILE" passes.
            Assert.StartsWith("FILE", document.Document.FileId);
            Assert.True(document.IsDocumentLocallyAvailable());

            // A copy lost on the device is downloaded again, as the document list asks for it.
            var fileSystem = Dorveren.MobileX.Common.FileSystem.Current;
            // The local path is built from the object type, the unique file name and the file id,
            // which is how the copy is found again.
            var local = fileSystem.GetDocumentFilePath(document.Document.BusinessObjectType, document.Document.UniqueFilename, document.Document.FileId);
            System.IO.File.Delete(local);
            var downloaded = new TaskCompletionSource<object>();
            using (CommonAppCore.EventBus.Subscribe<DocumentDownSyncFinished>(m => downloaded.TrySetResult(null)))
            {
                // Only the metadata rows with this document's FileId are asked for.
                CommonAppCore.EventBus.Publish(new DocumentsDownSync(this, CommonAppCore.DataConnection.Query<DocumentMetaData>("SELECT * FROM DocumentMetaData WHERE FileId = ?", document.Document.FileId)));
                Assert.True(downloaded.Task.Wait(30000), "no document download");
            }
            Idle();
            Assert.Equal("pressure 2.1 bar", System.IO.File.ReadAllText(local));
            // The downloaded copy counts as the document's local copy again.
            documents.Refresh();
            Idle();
            Assert.True(documents.Documents.Single(d => d.Document.FileId == document.Document.FileId).IsDocumentLocallyAvailable());
        }

        [Fact]
        public void DocumentMetaDataDownloadRunsAgainAfterARunThatFailed()
        {
            // The original callback is kept and restored in the finally block, so later tests get
            // it back even if the publish throws.
            var refresh = CommonAppCore.RefreshDocumentMetaDataDownSyncQueueItemsInRangeCallback;
            CommonAppCore.RefreshDocumentMetaDataDownSyncQueueItemsInRangeCallback = () => throw new InvalidOperationException("visit range not readable");
            try
            {
                // With the callback throwing, this automatic run fails partway.
                CommonAppCore.EventBus.Publish(new DocumentsAutoDownSync(this, true));
                Idle();
            }
            finally
            {
                CommonAppCore.RefreshDocumentMetaDataDownSyncQueueItemsInRangeCallback = refresh;
            }

            var described = new TaskCompletionSource<int>();
            using (CommonAppCore.EventBus.Subscribe<DocumentMetaDataDownSyncFinished>(m => described.TrySetResult(m.Content)))
            {
                // An empty queue is enough; the test passes only if a finished message still
                // arrives after the failed run.
                CommonAppCore.EventBus.Publish(new DocumentMetaDataDownSync(this, new List<DocumentMetaDataDownSyncQueue>()));
                Assert.True(described.Task.Wait(30000), "no document metadata download after the failed one");
            }
            Idle();
        }

        [Fact]
        public void DocumentThatLnDoesNotHoldEndsItsDownloadWithALogicalError()
        {
            // No file with this FileId exists on the LN side.
            var missing = new DocumentMetaData
            {
                BusinessObjectType = "service.order", BusinessObject = "SO0000002", BusinessObjectLineReference = "", BusinessObjectDetailReference = "",
                FileId = "FILE-MISSING", Filename = "missing.txt",
            };
            var downloaded = new TaskCompletionSource<object>();
            using (CommonAppCore.EventBus.Subscribe<DocumentDownSyncFinished>(m => downloaded.TrySetResult(null)))
            {
                CommonAppCore.EventBus.Publish(new DocumentsDownSync(this, new List<DocumentMetaData> { missing }));
                Assert.True(downloaded.Task.Wait(30000), "no document download");
            }
            Idle();

            // Ordering by Id descending takes the newest document-download job, matched by the LN
            // string form of its type.
            var job = CommonAppCore.DataConnection.Query<SyncJobStatus>("SELECT * FROM SyncJobStatus WHERE SyncType = ? ORDER BY Id DESC",
                Utils.EnumToLnString(SyncJobStatus.Type.DocumentDownSync)).First();
            Assert.Equal(SyncServiceStatus.LogicalError, job.Status);
        }

        [Fact]
        public void FailedCopyOverAnOpenedDocumentsTempCopyKeepsThatCopy()
        {
            // Opening a document copies it over its temp copy; the earlier copy is opened if that copy fails.
            var fileSystem = Dorveren.MobileX.Common.FileSystem.Current;
            var tempCopy = fileSystem.CombinePath(fileSystem.GetTempPath(), Guid.NewGuid() + "-manual.txt");
            System.IO.File.WriteAllText(tempCopy, "earlier copy");
            try
            {
                // Copying from a GUID-named file that does not exist, with overwrite true, must
                // return false and leave the target's text as it was.
                Assert.False(fileSystem.CopyFile(fileSystem.CombinePath(fileSystem.GetTempPath(), Guid.NewGuid() + "-gone.txt"), tempCopy, true));
                Assert.Equal("earlier copy", System.IO.File.ReadAllText(tempCopy));
            }
            finally
            {
                // The temp file is deleted whether the asserts pass or not.
                System.IO.File.Delete(tempCopy);
            }
        }

        [Fact]
        public void ParentListOfAComponentMayBeChangedAgainOnceItIsBuilt()
        {
            var parents = new PhysicalBreakdownParentListViewModel();
            // The third argument is left null here, as in the breakdown list above.
            parents.Initialize("CP-40", "SN4001", null);
            Idle();
            Assert.True(parents.IsChangingAllowed);
        }

        [Fact]
        public void ParentListRebuiltAfterADownSyncOfItsItemTellsItsRootAgain()
        {
            var parents = new PhysicalBreakdownParentListViewModel();
            parents.Initialize("CP-40", "SN4001", null);
            Idle();
            var raised = new List<string>();
            parents.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            var synced = new SyncServiceResult();
            // The down-synced key is the breakdown record of CP-40 / SN4001 at position 10, which
            // matches the list's item.
            synced.DownSyncEntities.Add(new SyncJobResult.ProcessedEntity { Name = "PhysicalBreakdown", ObjectKeys = { PhysicalBreakdown.GetPhysicalBreakdownPk("CP-40", "SN4001", 10) } });
            // Only the sync result is handed over; no real sync runs.
            parents.ConsiderRefreshOnSync(synced);
            Idle();
            Assert.Contains(nameof(PhysicalBreakdownParentListViewModel.RootItem), raised);
        }

        [Fact]
        public void ExpandedParentListTellsItsRootEntryIsHidden()
        {
            var parents = new PhysicalBreakdownParentListViewModel();
            parents.Initialize("CP-40", "SN4001", null);
            Idle();
            Assert.True(parents.IsRootItemVisible);
            var raised = new List<string>();
            parents.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            // Expanding the list hides the root entry, and a notification for IsRootItemVisible
            // must be raised.
            parents.ShowList = true;
            Idle();
            Assert.False(parents.IsRootItemVisible);
            Assert.Contains(nameof(PhysicalBreakdownParentListViewModel.IsRootItemVisible), raised);
        }
    }
}
