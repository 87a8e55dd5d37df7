/*
 * Tests the shared building blocks one at a time. It covers TinyMessengerHub delivery and
 * unsubscribe, the TinyIoC container and the CommonAppCore event bus. It also covers Model's
 * property store and change notification, and enum string conversion. The rest are the parse and
 * down-sync pieces that turn XML records into table rows, trim the down-sync queue and build key
 * filters. The database tests each create a throwaway SQLite file in the temp folder and close and
 * delete it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using TinyIoC;
using TinyMessenger;
using Xunit;

namespace DorverenMobileX.Tests
{
    public class MessageHubTests
    {
        [Fact]
        public void PublishReachesSubscribersOfTheTypeThatPassTheirFilter()
        {
            var hub = new TinyMessengerHub();
            var received = new List<string>();
            // Two subscribers of LoginSuccessfully, one with a filter that admits only content b,
            // plus a subscriber of another message type that should see nothing.
            hub.Subscribe<LoginSuccessfully>(m => received.Add("all:" + m.Content));
            hub.Subscribe<LoginSuccessfully>(m => received.Add("filtered:" + m.Content), m => m.Content == "b");
            hub.Subscribe<CacheCleared>(m => received.Add("other:" + m.Content));

            hub.Publish(new LoginSuccessfully(this, "a"));
            hub.Publish(new LoginSuccessfully(this, "b"));

            // The order shows that each synchronous publish reaches its subscribers before the
            // next one starts; the CacheCleared handler never runs.
            Assert.Equal(new[] { "all:a", "all:b", "filtered:b" }, received);
        }

        [Fact]
        public void DisposedTokenStopsDeliveryAndPublishAsyncDelivers()
        {
            var hub = new TinyMessengerHub();
            int count = 0;
            // Interlocked because PublishAsync may run the handler on another thread.
            var token = hub.Subscribe<SyncFinished>(m => Interlocked.Increment(ref count));

            var delivered = new ManualResetEventSlim();
            // The callback fires after delivery, so waiting on it makes the count check
            // deterministic.
            hub.PublishAsync(new SyncFinished(this, new SyncServiceResult()), r => delivered.Set());
            Assert.True(delivered.Wait(5000));
            Assert.Equal(1, count);

            // After disposing the token, a synchronous publish leaves the count at one.
            token.Dispose();
            hub.Publish(new SyncFinished(this, new SyncServiceResult()));
            Assert.Equal(1, count);
        }
    }

    /// <summary>
    /// Touches process-wide state (TinyIoCContainer.Current and CommonAppCore.EventBus), so it runs
    /// in the ProtectionKey collection.
    /// </summary>
    [Collection("ProtectionKey")]
    public class CommonStaticStateTests
    {
        public interface ISampleService { }
        private class SampleService : ISampleService { }

        [Fact]
        public void ContainerHandsOutOneInstancePerRegistration()
        {
            // The test expects resolving IDisposable, which it has not registered, to throw rather
            // than return null.
            Assert.Throws<TinyIoCResolutionException>(() => TinyIoCContainer.Current.Resolve<IDisposable>());

            TinyIoCContainer.Current.Register<ISampleService, SampleService>();
            var first = TinyIoCContainer.Current.Resolve<ISampleService>();

            Assert.IsType<SampleService>(first);
            // A second Resolve returns the same object, so this registration hands out a single
            // shared instance.
            Assert.Same(first, TinyIoCContainer.Current.Resolve<ISampleService>());
        }

        [Fact]
        public void WeakSubscriptionDeliversFromTheEventBusUntilDisposed()
        {
            var received = new List<string>();
            // Messages reach the handler through CommonAppCore.EventBus, not a local hub.
            var subscription = new WeakSubscription<CacheCleared>(m => received.Add(m.Content));

            CommonAppCore.EventBus.Publish(new CacheCleared("Warehouse"));
            subscription.Dispose();
            CommonAppCore.EventBus.Publish(new CacheCleared("Address"));

            Assert.Equal(new[] { "Warehouse" }, received);
            // KeepAlive holds the subscription to the end of the method. Without it a garbage
            // collection could drop the weak subscription early, and the second message would be
            // missed for the wrong reason.
            GC.KeepAlive(subscription);
        }
    }

    public class ModelTests
    {
        /// <summary>
        /// Each property uses a different accessor form of Model: an explicit key, no key,
        /// SetNewValue, and enum storage.
        /// </summary>
        private class Sample : Model
        {
            public string Code { get => GetValue<string>("Code"); set => SetValue("Code", value); }
            public int? Quantity { get => GetValue<int?>(); set => SetValue(value); }
            public string Description { get => GetValue<string>(); set => SetNewValue(value); }
            public SyncServiceStatus Status { get => GetEnum<SyncServiceStatus>(); set => SetEnum(value); }
            /// <summary>
            /// Reads the Status key as a string, exposing the stored form of the enum.
            /// </summary>
            public string StatusString => GetValue<string>(nameof(Status));
        }

        [Fact]
        public void SettersStoreUnderTheirNameAndNotify()
        {
            var sample = new Sample();
            var changed = new List<string>();
            sample.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            sample.Code = "A1";
            sample.Quantity = 3;
            sample.Description = "Pump";
            // The second identical assignment must not raise another change event.
            sample.Description = "Pump";
            sample.Status = SyncServiceStatus.InProgress;

            // A name-first call with a string value keeps its meaning: value "A1" under key "Code".
            Assert.Equal("A1", sample.Code);
            Assert.Equal("A1", sample.Property("Code").GetPropertyValue());
            // No entry exists under the value, which shows the string was not taken as the key.
            Assert.Null(sample.Property("A1"));
            Assert.Equal(3, sample.Quantity);
            Assert.Equal(SyncServiceStatus.InProgress, sample.Status);
            // The enum is stored in its EnumToLnString form.
            Assert.Equal(Utils.EnumToLnString(SyncServiceStatus.InProgress), sample.StatusString);
            // SetNewValue notifies only a change.
            Assert.Equal(new[] { "Code", "Quantity", "Description", "Status" }, changed);
        }

        [Fact]
        public void LnStringOfAMemberWithOneLetterWordsParsesBackToThatMember()
        {
            // RFQNegotiation is stored and sent as "r.f.q.negotiation".
            var lnValue = Utils.EnumToLnString(NoteBusinessObjectType.RFQNegotiation);
            Assert.Equal("r.f.q.negotiation", lnValue);
            // With Unknown passed as the fallback, the dotted form is expected to parse back to
            // RFQNegotiation.
            Assert.Equal(NoteBusinessObjectType.RFQNegotiation, Utils.ParseLnEnum(lnValue, NoteBusinessObjectType.Unknown));
        }
    }

    public class ParseRuleTests
    {
        [Fact]
        public void RecordElementBecomesATableRowWithComposedKey()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var connection = new DataConnection(path);
            try
            {
                // Columns mirror SampleRow so the row can be read back with the SQLite query
                // mapper.
                new DataCommand(connection, "CREATE TABLE Sample (Pk TEXT, OrderCode TEXT, LineNumber INTEGER, AmountValue REAL, AmountCurrency TEXT, PlannedStart BIGINT, IsDone INTEGER, Remark TEXT)").ExecuteNonQuery();
                // Spec strings name the XML element first and the column second, so OrderId fills
                // OrderCode and Line fills LineNumber.
                var primaryKeys = new TableFields("OrderId:OrderCode", "Line:LineNumber");
                // (PrimaryKey) fills the column with the composed key, and [Value] and [Currency]
                // pick a child of Amount. <DateTime> and <YesNo> convert the text. Remark has no
                // element in the record and is expected to stay null.
                var tableFields = new TableFields("Pk:(PrimaryKey)", "OrderId:OrderCode", "Line:LineNumber", "Amount:AmountValue:[Value]", "Amount:AmountCurrency:[Currency]",
                    "Planned:PlannedStart:<DateTime>", "Done:IsDone:<YesNo>", "Remark");
                var record = XElement.Parse("<Sample><OrderId>SO1</OrderId><Line>10</Line><Amount><Value>12.5</Value><Currency>EUR</Currency></Amount>" +
                    "<Planned>2024-03-01T10:00:00Z</Planned><Done>yes</Done></Sample>");

                var keys = new TableFields();
                // Builds the key from the primary key fields in order, taking each value from the
                // matching element's text.
                foreach (var field in primaryKeys.List)
                    keys.AddKeyField(field, record.Element(field.XmlName).Value);
                Assert.Equal(1, DataCommand.ExecuteInsertQuery(connection, "Sample", keys, tableFields.SetFieldValues(record)));

                var row = connection.GetSQLiteConnection().Query<SampleRow>("SELECT * FROM Sample")[0];
                // Key parts are joined with Entity.PKS in primary key order: order code, then
                // line, giving SO1, PKS, 10.
                Assert.Equal("SO1" + Entity.PKS + "10", row.Pk);
                Assert.Equal(10, row.LineNumber);
                Assert.Equal(12.5, row.AmountValue);
                Assert.Equal("EUR", row.AmountCurrency);
                // The timestamp is expected as the ticks of the same wall-clock time.
                Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0).Ticks, row.PlannedStart);
                // yes is stored as 1.
                Assert.Equal(1, row.IsDone);
                Assert.Null(row.Remark);
            }
            finally
            {
                connection.Close();
                File.Delete(path);
            }
        }

        [Fact]
        public void RemovedObjectOfAnUnknownTypeLeavesTheQueuedObjectsOfTheTypeBefore()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var connection = new DataConnection(path);
            try
            {
                // The queue starts with two ServiceOrder entries, SO1 and SO2.
                connection.CreateTable<DownSyncObjectQueue>();
                DownSyncObjectQueue.AddDownSyncObject(connection, "ServiceOrder", "SO1");
                DownSyncObjectQueue.AddDownSyncObject(connection, "ServiceOrder", "SO2");

                // Removes SO1 as a ServiceOrder and SO2 as a Contract while the template is for
                // ServiceOrder. Only SO1 is expected to go, because the removed SO2 has another
                // type.
                DownSyncObjectQueue.RemoveSyncObjectsInTransaction(connection, new List<SyncObject>
                {
                    new SyncObject { ObjectType = "ServiceOrder", Key1 = "SO1" },
                    new SyncObject { ObjectType = "Contract", Key1 = "SO2" },
                }, new DownSyncJobTemplate("MobileFieldServiceOrder", "ServiceOrder"));

                Assert.Equal(new[] { "SO2" }, DownSyncObjectQueue.GetObjects(connection, "ServiceOrder").ConvertAll(x => x.Key1));
            }
            finally
            {
                connection.Close();
                File.Delete(path);
            }
        }

        [Fact]
        public void ChangedRecordWithoutKeyCodesIsLeftOutOfTheKeyFilter()
        {
            // The template's key names and its parse primary keys name the same field.
            var template = new DownSyncJobTemplate("MobileFieldServiceOrder", "ServiceOrder")
            {
                KeyNames = new TableFields("ServiceOrderId:ServiceOrderCode"),
                XmlParseJobTemplate = new XmlParseJobTemplate("MobileFieldServiceOrder") { PrimaryKeys = new TableFields("ServiceOrderId:ServiceOrderCode") },
            };
            var change = Utils.EnumToLnString(DownSyncCache.Action.Change);
            // Two change lists: one whose key code is null and one with SO1.
            var job = new DownSyncJob(template, new List<FilterKeysList>
            {
                new FilterKeysList(change, new List<FilterKey> { new FilterKey(null) }),
                new FilterKeysList(change, new List<FilterKey> { new FilterKey("SO1") }),
            });

            Assert.Equal(-1, job.PrepairFilterExpression());
            // Only the SO1 comparison is left in the logical filter; the record with a null key
            // adds none.
            var key = Assert.IsType<Dorveren.LN.WebClient.Bde.ComparisonExpression>(Assert.Single(((Dorveren.LN.WebClient.Bde.LogicalExpression)job.GetFilterExpression()).Expression));
            Assert.Equal("SO1", key.InstanceValue);
        }

        /// <summary>
        /// Filled by the SQLite query mapper, which matches properties to columns by name.
        /// </summary>
        private class SampleRow
        {
            public string Pk { get; set; }
            public int LineNumber { get; set; }
            public double AmountValue { get; set; }
            public string AmountCurrency { get; set; }
            public long PlannedStart { get; set; }
            public int IsDone { get; set; }
            public string Remark { get; set; }
        }
    }
}
