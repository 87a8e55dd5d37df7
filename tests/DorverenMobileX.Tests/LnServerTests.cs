/*
 * Runs the client classes LNWebClient, BDEWebClient, DLLWebClient and LNUtils against an
 * in-process LnServer.Server. LnServerFixture starts that server on a free loopback port with seed
 * data from data/ln-data.xml. xUnit builds one fixture for the test class and disposes it
 * afterwards, which stops the server and deletes its file folder. Each test connects through
 * ConnectAsync, runs show, list, change, file or DLL calls through small helpers, checks the
 * replies and disconnects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.LN.WebClient.Dll;
using Xunit;

namespace DorverenMobileX.Tests
{
    // The LN stand-in, started in this process on a free loopback port with its seed data.
    public sealed class LnServerFixture : IDisposable
    {
        private readonly LnServer.Server _server;
        /// <summary>
        /// Per-fixture folder for the files the server stores; Dispose removes it.
        /// </summary>
        private readonly string _files = Path.Combine(Path.GetTempPath(), "LnServerTests-" + Guid.NewGuid().ToString("N"));

        public LnServerFixture()
        {
            // Binding port 0 lets the OS choose a free port; the listener is stopped at once so
            // the server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Seed data is read from the data folder next to the test binaries.
            _server = new LnServer.Server(Path.Combine(AppContext.BaseDirectory, "data", "ln-data.xml"), _files);
            _server.Start(port);
            BaseUrl = "http://127.0.0.1:" + port + "/ln";
        }

        public string BaseUrl { get; }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_files, true);
        }
    }

    // DorverenLNWebClient's own client (LNWebClient, BDEWebClient, DLLWebClient, LNUtils) against the LN stand-in.
    public class LnServerTests : IClassFixture<LnServerFixture>
    {
        private readonly LnServerFixture _server;

        public LnServerTests(LnServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Defaults to the seeded credentials. ConnectAsync throws on refusal, so callers get
        /// either a connected client or an exception.
        /// </summary>
        private async Task<LNWebClient> ConnectAsync(string password = "service1")
        {
            var client = new LNWebClient(_server.BaseUrl, "MobileServiceX")
            {
                User = "engineer",
                Password = password,
                Environment = "standin",
                Company = 100
            };
            await client.ConnectAsync();
            return client;
        }

        private static async Task<List<XElement>> ShowAsync(LNWebClient client, XElement model)
        {
            // The show request takes its name from the model's element name and sends the model as
            // its body. A non-success reply fails the test with the server's message text.
            var response = await new BDEWebClient(client).ExecuteShowAsync(new BDERequestData<XElement>(model.Name.LocalName) { BdeModel = model });
            Assert.True(response.IsSuccess, response.ErrorResult?.MessageText);
            return response.DataArea;
        }

        private static async Task<List<XElement>> ListRawAsync(LNWebClient client, string bde, string dataArea, int fetchSize, List<int> pages = null, BDEExpression filter = null)
        {
            var records = new List<XElement>();
            // The callback gets each page's reader and collects that BDE's records in order. When
            // pages is given, it also records each page's count.
            var response = await new BDEWebClient(client).ExecuteRawListAsync(
                new BDERequestData<object>(bde) { DataArea = dataArea, IteratorFetchSize = fetchSize, Filter = filter },
                reader =>
                {
                    var page = XElement.Load(reader).Elements(bde).ToList();
                    pages?.Add(page.Count);
                    records.AddRange(page);
                });
            Assert.True(response.IsSuccess);
            return records;
        }

        // The down sync's key download of one order.
        private static async Task<XElement> OrderAsync(LNWebClient client, string orderId)
        {
            // An OR over a single key comparison selects one order; Assert.Single fails unless
            // exactly one record comes back.
            return Assert.Single(await ListRawAsync(client, "MobileFieldServiceOrder",
                "<DataArea><MobileFieldServiceOrder><ServiceEngineer>E0001</ServiceEngineer></MobileFieldServiceOrder></DataArea>", 50, null,
                BDEExpression.Create(LogicalOperator.OR, BDEExpression.Create(ComparisonOperator.EQUAL, "MobileFieldServiceOrder.ServiceOrderId", orderId))));
        }

        private static async Task<(BDEResponseData<object> Response, XElement Echo)> ChangeAsync(BDEWebClient bde, string dataArea, int locn)
        {
            XElement echo = null;
            // DataAreaCallback captures the data area the server sends back, so tests can compare
            // the replies of two calls.
            var response = await bde.ExecuteChangeAsync(new BDERequestData<object>("MobileFieldServiceOrder")
            {
                DataArea = dataArea,
                Locn = locn,
                DataAreaCallback = reader => { reader.MoveToContent(); echo = XElement.Parse(reader.ReadOuterXml()); }
            });
            return (response, echo);
        }

        [Fact]
        public async Task ConnectsWithTheSeededUserAndRefusesAWrongPassword()
        {
            var client = await ConnectAsync();
            Assert.True(client.Connected);
            Assert.Equal("engineer", client.ConnectInfo.Lnuser);
            Assert.Equal(100, client.ConnectInfo.Company);
            Assert.Equal("LN-STANDIN-1", client.ConnectInfo.BackendId);
            await client.DisconnectAsync();

            // LnWebConnection marks the credentials wrong on exactly this text.
            var refused = await Assert.ThrowsAsync<SecurityException>(() => ConnectAsync("wrong"));
            Assert.Equal("Authentication failed (wrong username/password)", refused.Message);
        }

        [Fact]
        public async Task RegistersAMobileIdWhoseLastTransportIsKnown()
        {
            var client = await ConnectAsync();
            var utils = new LNUtils(new DLLWebClient(client));

            // Right after registration, the test expects an ID starting with MOB and a last
            // transport number of 0.
            var mobileId = await utils.createMobileId("Mobile Service", "TESTDEVICE");

            Assert.StartsWith("MOB", mobileId);
            Assert.Equal(0, await utils.retrieveLastLocn(mobileId));
            // An unknown device makes the client register again.
            Assert.Equal(-1, await utils.retrieveLastLocn("NOSUCHDEVICE"));
            await client.DisconnectAsync();
        }

        [Fact]
        public async Task InitializeNamesTheUsersEngineerWithTheFeaturesLast()
        {
            var client = await ConnectAsync();

            // Sends a financial company of 0; the reply is expected to carry the user's company,
            // 100, instead.
            var initialize = Assert.Single(await ShowAsync(client,
                new XElement("MFS_Initialize", new XElement("FinancialCompany", 0), new XElement("AppProtocolVersion", 1))));

            Assert.Equal("E0001", (string)initialize.Element("ServiceEngineer"));
            Assert.Equal("100", (string)initialize.Element("FinancialCompany"));
            Assert.NotNull(initialize.Element("Languages"));
            // Checks position, not just presence: Features must be the last child element.
            var features = initialize.Elements().Last();
            Assert.Equal("Features", features.Name.LocalName);
            Assert.Equal("yes", (string)features.Element("InitialFeature"));
            await client.DisconnectAsync();
        }

        [Fact]
        public async Task ListsTheEngineersOrdersPageByPageAndFiltersOnKeys()
        {
            var client = await ConnectAsync();
            var pages = new List<int>();

            // A fetch size of 2 forces several pages.
            var orders = await ListRawAsync(client, "MobileFieldServiceOrder",
                "<DataArea><MobileFieldServiceOrder><ServiceEngineer>E0001</ServiceEngineer></MobileFieldServiceOrder></DataArea>", 2, pages);

            // Only the first three orders are checked by ID; the total count is whatever the seed
            // holds.
            Assert.Equal(new[] { "SO0000001", "SO0000002", "SO0000003" }, orders.Select(o => (string)o.Element("ServiceOrderId")).Take(3));
            // Full pages of two, the rest on the last one.
            Assert.Equal(Enumerable.Repeat(2, orders.Count / 2).Concat(Enumerable.Repeat(1, orders.Count % 2)), pages);
            // Dates are relative to the day the server started, so the agenda has today's visits.
            var start = XmlConvert.ToDateTime((string)orders[0].Element("Activity").Element("Assignment").Element("PlannedStartTime"), XmlDateTimeSerializationMode.Local);
            Assert.Equal(DateTime.Today, start.Date);
            // An engineer with no orders yields an empty list, not an error, since the helper also
            // asserts success.
            Assert.Empty(await ListRawAsync(client, "MobileFieldServiceOrder",
                "<DataArea><MobileFieldServiceOrder><ServiceEngineer>E0999</ServiceEngineer></MobileFieldServiceOrder></DataArea>", 50));

            // A typed list over two address codes joined by OR; both come back in that order.
            var addresses = await new BDEWebClient(client).ExecuteListAsync(new BDERequestData<XElement>("Address_v3")
            {
                Filter = BDEExpression.Create(LogicalOperator.OR,
                    BDEExpression.Create(ComparisonOperator.EQUAL, "Address_v3.addressCode", "ADR0002"),
                    BDEExpression.Create(ComparisonOperator.EQUAL, "Address_v3.addressCode", "ADR0003"))
            });
            Assert.Equal(new[] { "ADR0002", "ADR0003" }, addresses.DataArea.Select(a => (string)a.Element("addressCode")));
            await client.DisconnectAsync();
        }

        [Fact]
        public async Task UploadedFileDownloadsUnchanged()
        {
            var client = await ConnectAsync();
            // Any bytes will do; the server returns a name, which is then used for the download.
            var content = Encoding.UTF8.GetBytes("%PDF visit report");

            var name = await client.UploadToServerAsync(new MemoryStream(content));
            var downloaded = new MemoryStream();
            await client.DownloadFromServerAsync(name, downloaded);

            Assert.Equal(content, downloaded.ToArray());
            await client.DisconnectAsync();
        }

        [Fact]
        public async Task UpSyncedHoursLineGetsServerKeysOnceAndIsLoggedForTheNextDownSync()
        {
            var client = await ConnectAsync();
            var utils = new LNUtils(new DLLWebClient(client));
            var bde = new BDEWebClient(client) { MobileId = await utils.createMobileId("Mobile Service", "TESTDEVICE") };
            // One second back from now, so the change logged below falls after the start time even
            // with rounding to seconds.
            var before = DateTime.UtcNow.AddSeconds(-1);
            // The unchanged parents carry only their keys so the server can find the activity;
            // only the HoursAccounting line is created.
            var hours = @"<DataArea><MobileFieldServiceOrder actionType=""unchanged""><ServiceOrderId>SO0000002</ServiceOrderId>
                <Activity actionType=""unchanged""><ActivityLineNumber>10</ActivityLineNumber>
                <HoursAccounting actionType=""create""><ServiceEngineer>E0001</ServiceEngineer><ServiceTask>REPAIR</ServiceTask><LaborType>NORMAL</LaborType>
                <StartTime>2024-05-02T08:00:00Z</StartTime><Duration>PT1H30M0S</Duration><CostType>labo</CostType></HoursAccounting>
                </Activity></MobileFieldServiceOrder></DataArea>";

            // Transport number 1; the test later expects retrieveLastLocn to report 1.
            var (response, echo) = await ChangeAsync(bde, hours, 1);
            // A resend of the same transport gets the same answer and is not booked again.
            var (resent, resentEcho) = await ChangeAsync(bde, hours, 1);

            Assert.True(response.IsSuccess);
            var line = echo.Element("MobileFieldServiceOrder").Element("Activity").Element("HoursAccounting");
            // The echo carries fields the server filled in: year, period and a new line number.
            Assert.Equal("2024", (string)line.Element("Year"));
            Assert.Equal("18", (string)line.Element("Period"));
            Assert.NotEmpty((string)line.Element("HoursAccountingLineNumber"));
            // Matching echoes and a single hours line on the order show that the resend was
            // answered from the first booking.
            Assert.Equal(echo.ToString(), resentEcho.ToString());
            Assert.Equal(1, await utils.retrieveLastLocn(bde.MobileId));
            var order = await OrderAsync(client, "SO0000002");
            Assert.Single(order.Descendants("HoursAccounting"));

            // Change log since before the booking: expected not to be an initial load, and to list
            // the order as AssignedServiceOrder with its ID in Key2.
            var log = Assert.Single(await ShowAsync(client, new XElement("MFS_LatestChangesLog",
                new XElement("StartTime", XmlConvert.ToString(before, XmlDateTimeSerializationMode.Utc)))));
            Assert.Equal("false", (string)log.Element("InitialLoad"));
            Assert.Contains(log.Elements("Object"), o => (string)o.Element("ObjectType") == "AssignedServiceOrder" && (string)o.Element("Key2") == "SO0000002");
            await client.DisconnectAsync();
        }

        [Fact]
        public async Task UpSyncBreakingTheDataIsAFunctionalError()
        {
            var client = await ConnectAsync();
            var bde = new BDEWebClient(client);

            // This client has no MobileId; both changes are sent with Locn -1.
            var (unknownOrder, _) = await ChangeAsync(bde,
                @"<DataArea><MobileFieldServiceOrder actionType=""change""><ServiceOrderId>SO0009999</ServiceOrderId><OrderText>x</OrderText></MobileFieldServiceOrder></DataArea>", -1);
            var (unknownLaborType, _) = await ChangeAsync(bde,
                @"<DataArea><MobileFieldServiceOrder actionType=""unchanged""><ServiceOrderId>SO0000003</ServiceOrderId>
                <Activity actionType=""unchanged""><ActivityLineNumber>10</ActivityLineNumber>
                <HoursAccounting actionType=""create""><ServiceEngineer>E0001</ServiceEngineer><LaborType>ZZ</LaborType><StartTime>2024-05-02T08:00:00Z</StartTime></HoursAccounting>
                </Activity></MobileFieldServiceOrder></DataArea>", -1);

            // Data failures come back as ErrorResult message texts instead of exceptions.
            Assert.Equal("MobileFieldServiceOrder SO0009999 does not exist", unknownOrder.ErrorResult.MessageText);
            Assert.Equal("Labor type ZZ does not exist", unknownLaborType.ErrorResult.MessageText);
            var order = await OrderAsync(client, "SO0000003");
            // The rejected hours line was not stored on the order.
            Assert.Empty(order.Descendants("HoursAccounting"));
            await client.DisconnectAsync();
        }
    }
}
