/*
 * Runs Show, Create, Change, Delete and List methods on a named BDE through an IBDEProvider by
 * exchanging XML documents. Each call builds a ControlArea from the request and serializes a
 * "<method>Request" document into a memory stream. It passes the stream to the provider, then
 * parses the response stream. A success response is walked child by child into ControlArea,
 * InformationArea and a data-area callback; a failure response is read as a ResultMessage. List
 * calls repeat with the returned IteratorId until none is left, a request fails or CancelList is
 * called, and m_cancelList is one flag shared by all list calls on an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Threading.Tasks;

using BusinessObject = System.Object;
using XmlReader = System.Xml.XmlReader;

namespace Dorveren.LN.WebClient.Bde
{
    public class BDEWebClient
    {
        /// <summary>
        /// Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding its
        /// default xsi and xsd namespace declarations to the serialized request elements.
        /// </summary>
        static XmlSerializerNamespaces s_emptyNamespace;
        private IBDEProvider m_webClient;
        /// <summary>
        /// Reset to false at the start of every ExecuteRawListAsync run and checked only between
        /// iterator pages, so a cancel takes effect after the page in progress.
        /// </summary>
        private bool m_cancelList;

        /// <summary>
        /// Copied into every ControlArea built by CreateControlArea.
        /// </summary>
        public bool LocalTime {get; set;}

        /// <summary>
        /// Sent only together with a request Locn other than -1; see CreateControlArea.
        /// </summary>
        public string MobileId { get; set; }

        static BDEWebClient()
        {
            s_emptyNamespace = new XmlSerializerNamespaces();
            s_emptyNamespace.Add("", "");
        }
        public BDEWebClient(IBDEProvider webClient)
        {
            m_webClient = webClient;
            LocalTime = false;
        }
        public async Task<BDEResponseData<T>> ExecuteShowAsync<T>(BDERequestData<T> bdeData)
        {
            return await ExecuteMethodAsync<T>(bdeData, "Show");
        }
        public async Task<BDEResponseData<T>> ExecuteCreateAsync<T>(BDERequestData<T> bdeData)
        {
            return await ExecuteMethodAsync<T>(bdeData, "Create");
        }
        public async Task<BDEResponseData<T>> ExecuteChangeAsync<T>(BDERequestData<T> bdeData)
        {
            return await ExecuteMethodAsync<T>(bdeData, "Change");
        }
        public async Task<BDEResponseData<T>> ExecuteDeleteAsync<T>(BDERequestData<T> bdeData)
        {
            return await ExecuteMethodAsync<T>(bdeData, "Delete");
        }
        /// <summary>
        /// Chooses the data-area handling first: none when DiscardResponseData is set, the caller's
        /// callback if given, otherwise a default that deserializes a list of T. A null provider
        /// result becomes an ErrorResult with an empty MessageDetails list, so callers still get a
        /// non-null error object.
        /// </summary>
        public async Task<BDEResponseData<T>> ExecuteMethodAsync<T>(BDERequestData<T> bdeData, string bdemethod)
        {
            var controlArea = CreateControlArea(bdeData);
            var inputDataArea = bdeData.BdeModel;
            var responseMessage = new BDEResponseData<T>();

            DataAreaReceived dataAreaCb = null;

            if (!bdeData.DiscardResponseData)
            {
                if (bdeData.DataAreaCallback != null)
                {
                    dataAreaCb = bdeData.DataAreaCallback;
                }
                else
                {
                    // Assigns rather than appends, so if a response held several DataArea elements
                    // only the last one would remain.
                    dataAreaCb = (reader) =>
                    {
                        responseMessage.DataArea = this.DeserializeDataArea<T>(reader, typeof(T));
                    };
                }
            }
            var response = await ExecuteMethodAsync<T>(bdeData.BdeName, bdemethod, 
                                                       controlArea, inputDataArea,
                                                       bdeData.DataArea, 
                                                       dataAreaCb);
            if (response == null)
            {
                responseMessage.ErrorResult = new ResultMessage { MessageDetails = new List<Message>() };
                return responseMessage;
            }
            if (!response.IsSuccess)
            {
                responseMessage.ErrorResult = response.ErrorResult;
            }
            // Copied whether or not the call succeeded.
            responseMessage.InformationArea = response.InformationArea;
            return responseMessage;
        }
        /// <summary>
        /// The callback runs once per page, so the first page assigns DataArea and every later page
        /// appends to it; with three pages of 250 objects the result holds 750.
        /// </summary>
        public async Task<BDEResponseData<T>> ExecuteListAsync<T>(BDERequestData<T> bdeData)
        {
            var responseMessage = new BDEResponseData<T>();
            DataAreaReceived dataAreaCb = (reader) =>
            {
                var businessObjects = this.DeserializeDataArea<T>(reader, typeof(T));
                if (responseMessage.DataArea == null)
                {
                    responseMessage.DataArea = businessObjects;
                }
                else
                {
                    responseMessage.DataArea.AddRange(businessObjects);
                }
            };
            var response = await ExecuteRawListAsync<T>(bdeData, dataAreaCb);
            if (response == null)
            {
                responseMessage.ErrorResult = new ResultMessage { MessageDetails = new List<Message>() };
                return responseMessage;
            }
            if( !response.IsSuccess )
            {
                responseMessage.ErrorResult = response.ErrorResult;
            }
            responseMessage.InformationArea = response.InformationArea;

            return responseMessage;
        }
        /// <summary>
        /// Returns the response of the last request made, so the caller sees the final page's
        /// status and control area, not the first.
        /// </summary>
        public async Task<BDEResponse> ExecuteRawListAsync<T>(
            BDERequestData<T> bdeData,
            DataAreaReceived dataAreaCallback)
        {
            var controlArea = CreateControlArea(bdeData);
            controlArea.MaxNumberOfObjects = bdeData.MaxNumberOfObjects;
            // A fetch size of 0 means unset and is sent as 250; any other value passes through
            // unchanged.
            controlArea.IteratorFetchSize = (bdeData.IteratorFetchSize == 0 ? 250 : bdeData.IteratorFetchSize);

            m_cancelList = false;
            var response = await ExecuteMethodAsync<T>(bdeData.BdeName, "List",
                 controlArea, bdeData.BdeModel, bdeData.DataArea, dataAreaCallback);

            // The same ControlArea is reused for follow-up pages; the filter is dropped after the
            // first request and later pages send no model or data area, only the iterator id.
            controlArea.Filter = null;

            // The loop ends on a null or failed response, a response without a control area, an
            // IteratorId of 0 meaning no more pages, or a cancel.
            while (response != null && response.IsSuccess
                && response.ControlArea != null && response.ControlArea.IteratorId != 0 && !m_cancelList)
            {
                controlArea.IteratorId = response.ControlArea.IteratorId;
                response = await ExecuteMethodAsync<object>(bdeData.BdeName, "List",
                    controlArea, null, null, dataAreaCallback);
            }
            // The server iterator is cleared only when it is still open; the clear request is
            // started but not awaited, so this method returns without waiting for it.
            if( m_cancelList && response != null && response.ControlArea != null && response.ControlArea.IteratorId != 0 )
            {
                doCancelListAsync(bdeData.BdeName, response.ControlArea.IteratorId);
            }

            return response;
        }
        public void CancelList()
        {
            m_cancelList = true;
        }
        /// <summary>
        /// Sends a "List" request with Paging "clear" for the given iterator and Locn -1, with no
        /// data area and no callback.
        /// </summary>
        async void doCancelListAsync(string bdeName, int iteratorId)
        {
            var controlArea = new ControlArea();
            controlArea.Locn = -1;
            controlArea.IteratorId = iteratorId;
            controlArea.Paging = "clear";

            // Failures of this request are not reported to the caller.
            try
            {
                await ExecuteMethodAsync<object>(bdeName, "List",
                                                 controlArea, null, null, null);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Parsing happens inside the using block, before the request stream is disposed, and the
        /// data-area callback runs synchronously during parsing, before this task completes.
        /// </summary>
        private async Task<BDEResponse> ExecuteMethodAsync<T>(string bdename,
                                                              string bdemethod,
                                                              ControlArea controlArea,
                                                              T inputDataArea,
                                                              string rawDataArea,
                                                              DataAreaReceived dataAreaCallback)
        {
            BDEResponse result = null;

            using (var requestStream = new MemoryStream())
            {
                SerializeRequest<T>(requestStream, bdemethod, controlArea, inputDataArea, rawDataArea);
                // Rewound so the provider reads the document just written from its start.
                requestStream.Position = 0;
     
                result = await m_webClient.ExecuteBDEAsync(bdename, bdemethod, requestStream);
                if (result != null)
                {
                    if (result.IsSuccess)
                    {
                        DeserializeSuccessResponse(result, dataAreaCallback);
                    }
                    else
                    {
                        DeserializeFailureResponse(result);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// A raw data-area string takes precedence over the business object and is written as is
        /// with WriteRaw, so it must already be well-formed XML. For method "Create" the root
        /// element is CreateRequest.
        /// </summary>
        private void SerializeRequest<T>(Stream requestStream, string method, ControlArea controlArea, T businessObject, string rawDataArea)
        {
            using (var writer = XmlWriter.Create(requestStream))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(method + "Request");
                if (controlArea != null)
                {
                    var xmlSerializer = new XmlSerializer(typeof(ControlArea), "");
                    xmlSerializer.Serialize(writer, controlArea, s_emptyNamespace);
                }

                if (rawDataArea != null)
                {
                    writer.WriteRaw(rawDataArea);
                }
                else if (businessObject != null)
                {
                    writer.WriteStartElement("DataArea");
                    var xmlSerializer = new XmlSerializer(typeof(T), "");
                    xmlSerializer.Serialize(writer, businessObject, s_emptyNamespace);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }
        /// <summary>
        /// The reader accepts fragments, steps into the root element and visits its children. Empty
        /// child elements and non-element nodes are skipped, so an empty DataArea never reaches the
        /// callback. Disposing each subtree reader moves the outer reader past that element,
        /// including elements that no branch handles.
        /// </summary>
        private void DeserializeSuccessResponse(BDEResponse result, DataAreaReceived dataAreaCallback)
        {
            var settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            // Rewound so parsing starts at the beginning regardless of where the provider left the
            // stream.
            result.ResponseStream.Position = 0;

            using (var reader = XmlReader.Create(result.ResponseStream, settings))
            {
                if (reader.MoveToContent() == XmlNodeType.Element)
                {
                    reader.ReadStartElement();
                    while (!reader.EOF)
                    {
                        if (!reader.IsStartElement() || reader.IsEmptyElement)
                        {
                            reader.Read();
                            continue;
                        }
                        using (var subTreeReader = reader.ReadSubtree())
                        {
                            if (reader.Name == "ControlArea")
                            {
                                result.ControlArea = DeserializeControlArea(subTreeReader);
                            }
                            else if (reader.Name == "DataArea" && dataAreaCallback != null)
                            {
                                dataAreaCallback(subTreeReader);
                            }
                            else if (reader.Name == "InformationArea")
                            {
                                result.InformationArea = DeserializeInformationArea(subTreeReader);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the whole stream as one ResultMessage; the "as" cast leaves ErrorResult null if
        /// the deserialized object is some other type.
        /// </summary>
        private void DeserializeFailureResponse(BDEResponse result)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ResultMessage));
            result.ResponseStream.Position = 0;
            result.ErrorResult = serializer.Deserialize(result.ResponseStream) as ResultMessage;
        }
        private ControlArea DeserializeControlArea(XmlReader reader)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ControlArea));
            return (serializer.Deserialize(reader) as ControlArea);
        }
        private InformationArea DeserializeInformationArea(XmlReader reader)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(InformationArea));
            return (serializer.Deserialize(reader) as InformationArea);
        }
        /// <summary>
        /// Expects a reader positioned on the DataArea element. Each child start element is
        /// deserialized with a serializer for the given type, and null results are dropped. For a
        /// DataArea with two item children the list holds two objects. The empty check must come
        /// before ReadStartElement, which consumes the element.
        /// </summary>
        private List<T> DeserializeDataArea<T>(XmlReader reader, Type type)
        {
            List<T> businessObjects = new List<T>();
            var dataAreaSerializer = new System.Xml.Serialization.XmlSerializer(type);
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();

            if (!empty)
            {
                while (!reader.EOF)
                {
                    if (!reader.IsStartElement())
                    {
                        reader.Read();
                        continue;
                    }
                    T dataObject = (T)dataAreaSerializer.Deserialize(reader.ReadSubtree());
                    if (dataObject != null)
                    {
                        businessObjects.Add(dataObject);
                    }
                }
            }
            // Disposing the subtree reader passed in from DeserializeSuccessResponse advances the
            // outer reader past the DataArea element.
            reader.Dispose();
            return businessObjects;
        }
        /// <summary>
        /// Filter text is wrapped in a Filter object only when present. MobileId and Locn are sent
        /// together: MobileId set and Locn 3 sends both, while a null MobileId or Locn -1 sends
        /// Locn -1 and no MobileId.
        /// </summary>
        private ControlArea CreateControlArea<T>(BDERequestData<T> bdeData)
        {
            var controlArea = new ControlArea();
            controlArea.LocalTime = this.LocalTime;

            if (bdeData.Filter != null)
            {
                controlArea.Filter = new Filter();
                controlArea.Filter.Expression = bdeData.Filter;
            }
            controlArea.SelectionAttributes = bdeData.SelectionAttributes;
            controlArea.ProcessingScope = bdeData.ProcessingScope;

            if ((MobileId != null )&&(bdeData.Locn != -1))
            {
                controlArea.MobileId = MobileId;
                controlArea.Locn = bdeData.Locn;
            }
            else
            {
                controlArea.Locn = -1;
            }

            return controlArea;
        }
    }
}
