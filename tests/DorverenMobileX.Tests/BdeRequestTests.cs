/*
 * Checks the XML that BDEWebClient writes for a list request and how it reads an initialize reply.
 * It does so without a server: a RecordingProvider captures the request stream and answers with a
 * fixed body. Each test builds a BDERequestData and runs one client call. It then inspects either
 * RecordingProvider.Request or the model parsed from the reply.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Entities;
using Xunit;

namespace DorverenMobileX.Tests
{
    public class BdeRequestTests
    {
        // Records the request the BDE client sends and answers with a fixed reply body.
        private sealed class RecordingProvider : IBDEProvider
        {
            /// <summary>
            /// Defaults to a list reply with an empty DataArea so list calls complete; tests that
            /// need data replace it before the call.
            /// </summary>
            public string Reply = "<ListResponse><DataArea/></ListResponse>";
            /// <summary>
            /// Overwritten on each call, so after a client call it holds that call's request; it is
            /// null until the first call.
            /// </summary>
            public XDocument Request;

            public Task<BDEResponse> ExecuteBDEAsync(string bdeName, string bdeMethod, Stream requestStream)
            {
                // Loads the whole request stream here, so the test can read the XML after the call
                // without the stream.
                Request = XDocument.Load(requestStream);
                var reply = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Reply));
                // Hands back an already completed task wrapping the reply bytes, so no real I/O
                // takes place.
                return Task.FromResult(new BDEResponse(reply, 0));
            }
        }

        [Fact]
        public async Task ListRequestCarriesFilterAsServerReadsIt()
        {
            var provider = new RecordingProvider();
            var client = new BDEWebClient(provider) { MobileId = "MOB1" };
            // An AND over two comparisons; the second has a null value, which the test expects to
            // be sent as an emptyValue element and not as instanceValue.
            var request = new BDERequestData<object>("MobileFieldServiceOrder")
            {
                Locn = 5,
                Filter = BDEExpression.Create(LogicalOperator.AND,
                    BDEExpression.Create(ComparisonOperator.EQUAL, "ServiceEngineer", "E001"),
                    BDEExpression.Create(ComparisonOperator.GREATER_OR_EQUAL, "PlannedStart", null)),
            };

            await client.ExecuteListAsync(request);

            var control = provider.Request.Root.Element("ControlArea");
            Assert.Equal("ListRequest", provider.Request.Root.Name.LocalName);
            // No IteratorFetchSize is set on the request, so 250 is the value the client is
            // expected to write on its own.
            Assert.Equal("250", (string)control.Element("iteratorFetchSize"));
            Assert.Equal("MOB1", (string)control.Element("mobileId"));
            Assert.Equal("5", (string)control.Element("mobileLocn"));
            var logical = control.Element("Filter").Element("LogicalExpression");
            Assert.Equal("and", (string)logical.Element("logicalOperator"));
            var comparisons = logical.Elements("ComparisonExpression");
            Assert.Collection(comparisons,
                c =>
                {
                    Assert.Equal("eq", (string)c.Element("comparisonOperator"));
                    Assert.Equal("ServiceEngineer", (string)c.Element("attributeName"));
                    Assert.Equal("E001", (string)c.Element("instanceValue"));
                },
                c =>
                {
                    Assert.Equal("ge", (string)c.Element("comparisonOperator"));
                    Assert.NotNull(c.Element("emptyValue"));
                    Assert.Null(c.Element("instanceValue"));
                });
        }

        [Fact]
        public async Task NoMobileIdSendsNoLocation()
        {
            var provider = new RecordingProvider();
            // No MobileId here, so the test expects both mobileId and mobileLocn to be left out
            // even though Locn is 5, and Filter to be omitted when none is set.
            var client = new BDEWebClient(provider);

            await client.ExecuteListAsync(new BDERequestData<object>("X") { Locn = 5 });

            var control = provider.Request.Root.Element("ControlArea");
            Assert.Null(control.Element("mobileId"));
            Assert.Null(control.Element("mobileLocn"));
            Assert.Null(control.Element("Filter"));
        }

        [Fact]
        public async Task InitializeReplyKeepsTheFieldsAfterItsFeatures()
        {
            // ServiceCar and CarWarehouse come after the nested Features block, so the test checks
            // that the reader still picks up fields that follow a nested element.
            var provider = new RecordingProvider
            {
                Reply = "<InitializeResponse><DataArea><MFS_Initialize><ServiceEngineer>E0001</ServiceEngineer>" +
                        "<Features><StartStopTravel>yes</StartStopTravel></Features>" +
                        "<ServiceCar>CAR01</ServiceCar><CarWarehouse>WH02</CarWarehouse></MFS_Initialize></DataArea></InitializeResponse>"
            };
            var client = new BDEWebClient(provider);

            var reply = await client.ExecuteMethodAsync(new BDERequestData<InitializeDataParameters>("MFS_Initialize"), "Initialize");

            // A feature sent as yes reads back as true in the BackendFeatures dictionary.
            Assert.True(reply.BdeModel.BackendFeatures.GetDictionary()["StartStopTravel"]);
            Assert.Equal("CAR01", reply.BdeModel.ServiceCarCode);
            Assert.Equal("WH02", reply.BdeModel.CarWarehouseCode);
        }
    }
}
