using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Xunit;

namespace DorverenMobileX.Tests
{
    /// <summary>
    /// The steps the job tests share on the one started core: waiting for the job queue, a view
    /// model step's callback and a sync, and reading what LN now holds with DorverenLNWebClient's client.
    /// </summary>
    public static class JobSteps
    {
        // The queue is idle once it stays empty a while: a finished job's callback may queue the next.
        public static void Idle()
        {
            for (int i = 0, quiet = 0; i < 600 && quiet < 3; i++)
            {
                quiet = CommonAppCore.JobQueue.JobsEmpty ? quiet + 1 : 0;
                Thread.Sleep(20);
            }
        }

        // Runs a view model step that reports its end through a callback, as its page waits for it.
        public static T Done<T>(Action<Action<T>> step)
        {
            var done = new TaskCompletionSource<T>();
            step(r => done.TrySetResult(r));
            Assert.True(done.Task.Wait(10000), "the step did not end");
            return done.Task.Result;
        }

        public static SyncServiceResult Sync(Func<Task> start)
        {
            var synced = new TaskCompletionSource<SyncServiceResult>();
            using (CommonAppCore.EventBus.Subscribe<SyncFinished>(m => synced.TrySetResult(m.Content)))
            {
                start().Wait();
                Assert.True(synced.Task.Wait(30000), "no end of the sync");
            }
            Idle();
            return synced.Task.Result;
        }

        // Reads from LN with DorverenLNWebClient's client, as the down sync does.
        public static T FromLn<T>(Func<LNWebClient, T> read)
        {
            var client = new LNWebClient(Core.Ln.BaseUrl, "MobileServiceX") { User = "engineer", Password = "service1", Environment = "standin", Company = 100 };
            client.ConnectAsync().Wait();
            var found = read(client);
            client.DisconnectAsync().Wait();
            return found;
        }

        // The records LN now holds under a BDE.
        public static List<XElement> Ln(string bde) => FromLn(client =>
        {
            var found = new List<XElement>();
            new BDEWebClient(client).ExecuteRawListAsync(new BDERequestData<object>(bde), reader => found.AddRange(XElement.Load(reader).Elements(bde))).Wait();
            return found;
        });

        // A record of a BDE as LN now holds it.
        public static XElement LnRecord(string bde, string field, string value) => FromLn(client =>
        {
            XElement found = null;
            new BDEWebClient(client).ExecuteRawListAsync(new BDERequestData<object>(bde)
            {
                Filter = BDEExpression.Create(LogicalOperator.OR, BDEExpression.Create(ComparisonOperator.EQUAL, bde + "." + field, value))
            }, reader => found = XElement.Load(reader).Element(bde)).Wait();
            return found;
        });

        // The order as LN now holds it.
        public static XElement LnOrder(string order) => LnRecord("MobileFieldServiceOrder", "ServiceOrderId", order);

        // A file LN holds.
        public static byte[] LnFile(string name) => FromLn(client =>
        {
            var file = new System.IO.MemoryStream();
            client.DownloadFromServerAsync(name, file).Wait();
            return file.ToArray();
        });
    }
}
