namespace Dorveren.LN.WebClient
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    // t.Dispose() is used to stop the CancellatonToken and thus stopping the timer.
    // Technically this isn't like disposing an instance, yet it does the same 
    // thing for any external container. Said differently;
    //
    // after calling Dispose:
    // - the used Token is Cancelled
    // - the timer won't tick again.
    // - IsCancellationRequested will eval to true.
    // - It may be in use by framework etc., so don't try setting it to null etc.
    // - Think Dispose -> Cancel.
    internal sealed class Timer : CancellationTokenSource, IDisposable
    {
        internal Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            // Fires the callback once after dueTime milliseconds; period is never used, so there
            // is no repeat.
            Task.Delay(dueTime, Token)
                .ContinueWith((t, s) =>
                {
                    // Callback and state travel as the continuation's state object rather than
                    // being captured by the lambda.
                    var tuple = (Tuple<TimerCallback, object>)s;
                    tuple.Item1(tuple.Item2);

                }, Tuple.Create(callback, state),
               CancellationToken.None,
               TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnRanToCompletion,
               TaskScheduler.Default);
        }

        /// <summary>
        /// Hides the base Dispose, so the source is only cancelled and not released; calling
        /// through a CancellationTokenSource reference reaches the base Dispose instead.
        /// </summary>
        public new void Dispose()
        {
            base.Cancel();
        }
    }
}

namespace Dorveren.LN.WebClient.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// This class contains the documentation of the Namespace of the Log library.
    /// </summary>
    class NamespaceDoc
    {
    }
}

namespace Dorveren.LN.WebClient.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Factory class that returns instances of the ILogManager interface.
    /// </summary>
    public static class LogManagerFactory
    {
        public static ILogManager LogManager
        {
            get
            {
                return m_logManager;
            }
            set
            {
                m_logManager = value;
            }
        }

        /// <summary>
        /// Starts as a no-op manager so logging works before anything is configured. Setting null
        /// is not guarded.
        /// </summary>
        private static ILogManager m_logManager = new NullLogManager();
    }
}

namespace Dorveren.LN.WebClient.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Dummy implementation of <see cref="ILogger"/>.
    /// </summary>
    class NullLogger : ILogger
    {
        #region ILogger Members

        public void Debug(string message)
        {
        }

        public void Info(string message)
        {
        }

        public void Error(string message)
        {
        }

        public void Error(string message, Exception exception)
        {
        }

        public bool IsDebugEnabled
        {
            get { return false; }
        }

        public bool IsInfoEnabled
        {
            get { return false; }
        }

        public bool IsErrorEnabled
        {
            get { return false; }
        }

        #endregion
    }
}

namespace Dorveren.LN.WebClient.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Factory class that returns instances of the NullLogManager class.
    /// </summary>
    class NullLogManager : ILogManager
    {
        public ILogger GetLogger<T>()
        {
            return new NullLogger();
        }
    }
}

namespace Dorveren.LN.WebClient.Dll
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    // Produces a DllCall Wrapper around a DLL used to wrap around a backendcall myself
    public class DLLCall
    {
        public String DllName { get; set; }
        public DLLType ReturnValue { get; set; }

        private String m_function;
        public String Function
        {
            get
            {
                return m_function;
            }
            set
            {
                // A null name becomes an empty string; any other name is lowercased so it can be
                // compared with the reply element name.
                if (value != null)
                {
                    m_function = value.ToLower();
                }
                else
                {
                    m_function = "";
                }
            }
        }
        public DLLType[] Parameters { get; set; }

    }

}

namespace Dorveren.LN.WebClient.Dll
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System.Threading.Tasks;

    public class DLLType : IXmlSerializable
    {
        // Xml schema defintion.
        private const string DATA_TYPE = "dt";
        private const string CONTAINER_TYPE = "ct";
        private const string DIMS = "dims";
        private const string SCOPE = "scope";
        private const string INTEGER = "int";
        private const string STRING = "string";
        private const string BOOLEAN = "boolean";
        private const string DOUBLE = "r8";
        private const string ELEMENTS = "elements";

        private const string IN = "in";
        private const string OUT = "out";
        private const string INOUT = "inout";

        private ContainerType m_containerType = ContainerType.EMPTY;
        public ContainerType ContainerType
        {
            get
            {
                return m_containerType;
            }
            set
            {
                m_containerType = value;
            }
        }

        public int Dims
        {
            get;
            set;
        }
        private DataType m_dataType = DataType.VOID;
        public DataType DataType
        {
            get
            {
                return m_dataType;
            }
            set
            {
                m_dataType = value;
            }
        }
        private ParameterScope m_scope = ParameterScope.IN;
        public ParameterScope Scope
        {
            get
            {
                return m_scope;
            }
            set
            {
                m_scope = value;
            }
        }

        public DLLType()
        {
            Scope = ParameterScope.IN;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            this.ContainerType = GetContainerType(reader.GetAttribute(CONTAINER_TYPE));

            String dims = reader.GetAttribute(DIMS);
            if (dims != null)
            {
                this.Dims = Convert.ToInt32(dims);
            }
            this.DataType = GetDataType(reader.GetAttribute(DATA_TYPE));
            this.Scope = GetScope(reader.GetAttribute(SCOPE));
        }



        public virtual void WriteXml(XmlWriter writer)
        {
            if (ContainerType == ContainerType.ELEMENTS)
            {
                writer.WriteAttributeString(CONTAINER_TYPE, ELEMENTS);
            }

            if (Dims != 0)
            {
                // Zero Dims writes no dims attribute; reading an absent dims leaves Dims
                // unchanged.
                writer.WriteAttributeString(DIMS, Dims + "");
            }

            // VOID writes no dt attribute, and reading a missing or unknown dt gives VOID, so the
            // two round-trip.
            switch (DataType)
            {
                case DataType.BOOLEAN:
                    writer.WriteAttributeString(DATA_TYPE, BOOLEAN);
                    break;

                case DataType.DOUBLE:
                    writer.WriteAttributeString(DATA_TYPE, DOUBLE);
                    break;

                case DataType.INT:
                    writer.WriteAttributeString(DATA_TYPE, INTEGER);
                    break;

                case DataType.STRING:
                    writer.WriteAttributeString(DATA_TYPE, STRING);
                    break;
            }

            switch (Scope)
            {
                case ParameterScope.IN:
                    writer.WriteAttributeString(SCOPE, IN);
                    break;

                case ParameterScope.INOUT:
                    writer.WriteAttributeString(SCOPE, INOUT);
                    break;

                case ParameterScope.OUT:
                    writer.WriteAttributeString(SCOPE, OUT);
                    break;
            }
        }

        private ContainerType GetContainerType(String str)
        {
            if (str != null && str == ELEMENTS)
            {
                return ContainerType.ELEMENTS;
            }
            else
            {
                return ContainerType.EMPTY;
            }
        }

        private DataType GetDataType(String str)
        {
            if (str != null)
            {
                switch (str)
                {
                    case INTEGER:
                        return DataType.INT;

                    case BOOLEAN:
                        return DataType.BOOLEAN;

                    case DOUBLE:
                        return DataType.DOUBLE;

                    case STRING:
                        return DataType.STRING;
                }
            }

            return DataType.VOID;
        }

        private ParameterScope GetScope(String str)
        {
            if (str != null)
            {
                switch (str)
                {
                    case IN:
                        return ParameterScope.IN;

                    case OUT:
                        return ParameterScope.OUT;

                    case INOUT:
                        return ParameterScope.INOUT;
                }
            }

            // A missing or unknown scope reads as EMPTY, not IN, which excludes the parameter from
            // output matching.
            return ParameterScope.EMPTY;
        }
    }

    public abstract class SimpleParameter<T> : DLLType
    {
        public SimpleParameter(DataType dataType)
        {
            this.DataType = dataType;
        }

        public virtual T Value { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // A value is written only for IN and INOUT; OUT parameters send just their attributes.
            if (Value != null)
            {
                if (Scope == ParameterScope.IN || Scope == ParameterScope.INOUT)
                {
                    WriteValue(writer);
                }
            }
        }

        protected virtual void WriteValue(XmlWriter writer)
        {
            writer.WriteValue(Value);
        }

        public override void ReadXml(XmlReader reader)
        {
            // Attributes are read only when positioned on a start element; the value is read only
            // when the element has content.
            if (reader.IsStartElement())
            {
                base.ReadXml(reader);
            }
            if (!reader.IsEmptyElement)
            {
                Value = ReadValue(reader);
            }
        }

        protected abstract T ReadValue(XmlReader reader);
    }

    public sealed class StringParameter : SimpleParameter<String>
    {


        public override String Value
        {
            set
            {
                // Dims grows to the longest string assigned and never shrinks; assigning "abc"
                // then "a" leaves Dims at 3.
                base.Value = value;  // always call base setters first
                if (value != null)
                {
                    if (Dims < value.Length)
                    {
                        Dims = value.Length;
                    }
                }

            }
        }

        public StringParameter()
            : base(DataType.STRING)
        {
            // Starts as empty so the value is always written for IN scope.
            Value = "";
        }
        protected override String ReadValue(XmlReader reader)
        {
            return reader.ReadElementContentAsString();
        }

    }

    public sealed class IntParameter : SimpleParameter<int>
    {
        public IntParameter()
            : base(DataType.INT)
        {
        }
        protected override int ReadValue(XmlReader reader)
        {
            return reader.ReadElementContentAsInt();
        }

    }

    public sealed class BoolParameter : SimpleParameter<bool>
    {
        public BoolParameter()
            : base(DataType.BOOLEAN)
        {
        }

        protected override void WriteValue(XmlWriter writer)
        {
            // Booleans go over the wire as "1" or "0"; on read only "1" is true, so any other text
            // becomes false.
            writer.WriteValue(Value ? "1" : "0");
        }

        protected override bool ReadValue(XmlReader reader)
        {
            return reader.ReadElementContentAsString() == "1";
        }
    }

    public sealed class DoubleParameter : SimpleParameter<double>
    {
        public DoubleParameter()
            : base(DataType.DOUBLE)
        {
        }

        protected override double ReadValue(XmlReader reader)
        {
            return reader.ReadElementContentAsDouble();
        }
    }

    public abstract class XmlParameter : DLLType
    {
        public XmlParameter()
        {
            ContainerType = ContainerType.ELEMENTS;
        }


    }

}

namespace Dorveren.LN.WebClient.Dll
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// This class contains the documentation of the Namespace of the Dll library.
    /// </summary>
    class NamespaceDoc
    {
    }
}

namespace Dorveren.LN.WebClient.Dll
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Dorveren.LN.WebClient;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Threading.Tasks;
    using Dorveren.LN.WebClient.Log;

    public class DLLWebClient
    {

        static DLLWebClient() 
        {
            s_emptyNamespace = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding the
            // default xsi and xsd declarations.
            s_emptyNamespace.Add("", "");
        }

        private IDLLProvider m_webClient;

        public DLLWebClient(IDLLProvider webClient)
        {	
            m_webClient = webClient;
        }        

        public async Task ExecuteDLLAsync(DLLCall dllcall)
        {
            // Serialize request
            using (MemoryStream requestStream = new MemoryStream())
            {
                SerializeRequest(requestStream, dllcall);
                // Rewind after writing so the provider reads the request from the start.
                requestStream.Position = 0;

                // Make web request (async)
                Stream response = await m_webClient.ExecuteDLLAsync(requestStream);

                // Deserialize response
                DeserializeResponse(response, dllcall);
            }
        }

        private void SerializeRequest(MemoryStream requestStream, DLLCall dllcall)
        {
            using (XmlWriter w = XmlWriter.Create(requestStream))
            {
                w.WriteStartDocument();
                w.WriteStartElement("constructor");
                w.WriteAttributeString("language", "BaanDLL");
                w.WriteElementString("dll", dllcall.DllName);
                w.WriteStartElement("method");

                DLLType rv = dllcall.ReturnValue;
                if (rv != null)
                {
                    // A return value with no data type and no container is written with EMPTY
                    // scope, so no scope attribute is emitted; otherwise it is always forced to
                    // OUT, whatever the caller set.
                    if (rv.DataType != DataType.VOID || rv.ContainerType != ContainerType.EMPTY)
                    {
                        rv.Scope = ParameterScope.OUT;
                    }
                    else
                    {
                        rv.Scope = ParameterScope.EMPTY;
                    }
                    rv.WriteXml(w);
                }

                // The function name is written as text after the return-value attributes;
                // attributes must come first because an XmlWriter cannot add them once content has
                // started.
                w.WriteValue(dllcall.Function);
                w.WriteEndElement();

                if (dllcall.Parameters != null)
                {
                    w.WriteStartElement("parameters");
                    foreach (DLLType p in dllcall.Parameters)
                    {
                        // Each parameter uses a serializer for its runtime type, so subclasses
                        // write their own root element; the empty namespace set keeps xmlns
                        // declarations off it.
                        XmlSerializer serializer = new XmlSerializer(p.GetType(), "");
                        serializer.Serialize(w, p, s_emptyNamespace);
                    }
                    w.WriteEndElement();
                }

                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        private void DeserializeResponse(Stream response, DLLCall dllcall)
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.ConformanceLevel = ConformanceLevel.Fragment;
            // The stream returned by the provider must be seekable; rewinding to the start fails
            // on a forward-only stream.
            response.Position = 0;
            using (XmlReader reader = XmlReader.Create(response, readerSettings))
            {
                // Only a non-empty root element is handled; an empty document or a self-closing
                // root returns without touching the call, so output parameters keep their prior
                // values.
                if ((reader.MoveToContent() == System.Xml.XmlNodeType.Element) && (reader.IsStartElement() && !reader.IsEmptyElement))
                {
                    switch (reader.Name)
                    {
                        case "reply":
                            reader.ReadStartElement();

                            using (XmlReader child = reader.ReadSubtree())
                            {
                                DeserializeSuccessResponse(child, dllcall);
                            }
                            break;

                        case "error":
                            DeserializeErrorResponse(reader, dllcall);
                            break;

                        default:
                            throw new InvalidOperationException("Unexpected element:" + reader.Name);
                    }
                }
            }
        }

        private void DeserializeSuccessResponse(XmlReader reader, DLLCall dllcall)
        {
            if (reader.MoveToContent() == XmlNodeType.Element)
            {
                if (reader.IsEmptyElement)
                {
                    return;
                }

                // The cursor is computed before any reading; -2 means no parameters or no
                // remaining OUT/INOUT slot, and further reply elements are then skipped.
                int outputParameterIndex = NextOutputParameter(dllcall.Parameters, -1);
                reader.ReadStartElement();
                reader.MoveToContent();

                if (reader.MoveToContent() == XmlNodeType.Element)
                {
                    while (!reader.EOF)
                    {
                        if (reader.IsStartElement() && !reader.IsEmptyElement)
                        {
                            // Function was lowercased by DLLCall, so the reply's return-value
                            // element must use the same lowercase name or it is treated as an
                            // output parameter.
                            if (reader.Name == dllcall.Function)
                            {
                                // Return value has the same name as the DLL function.
                                DeserializeReturnValue(reader, dllcall.ReturnValue);
                            }
                            else
                            {
                                // Deserialize only output parameters.
                                using (XmlReader child = reader.ReadSubtree())
                                {
                                    if (outputParameterIndex >= 0)
                                    {                                        
                                        // Reply elements other than the return value are matched
                                        // to OUT/INOUT parameters by position, not by name. If the
                                        // reply omits one or reorders them, values land in the
                                        // wrong parameters.
                                        dllcall.Parameters[outputParameterIndex].ReadXml(child);
                                        outputParameterIndex = NextOutputParameter(dllcall.Parameters, outputParameterIndex);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name != dllcall.Function && outputParameterIndex >= 0)
                            {
                                // A self-closing output element still takes its output slot.
                                using (XmlReader child = reader.ReadSubtree())
                                {
                                    dllcall.Parameters[outputParameterIndex].ReadXml(child);
                                }
                                outputParameterIndex = NextOutputParameter(dllcall.Parameters, outputParameterIndex);
                            }
                            reader.Read();
                        }
                    }
                }
            }
        }

        private void DeserializeReturnValue(XmlReader reader, DLLType returnValue)
        {
            if (returnValue.ContainerType == ContainerType.EMPTY)
            {
                returnValue.ReadXml(reader);
            }
            else if(returnValue.ContainerType == ContainerType.ELEMENTS)
            {
                // An ELEMENTS container wraps its content; step inside the wrapper and hand the
                // child only its inner subtree.
                reader.ReadStartElement();
                using(XmlReader child = reader.ReadSubtree())
                {
                    returnValue.ReadXml(child);
                }
            }
            else
            {
                // Any container type other than EMPTY or ELEMENTS ends the read with an exception.
                throw new NotImplementedException("array type, not yet implemented.");
            }
        }

        private void DeserializeErrorResponse(XmlReader reader, DLLCall dllcall)
        {
            StringBuilder sb = new StringBuilder();

            reader.ReadStartElement();
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    // All element texts of the error are joined with no separator into one
                    // exception message; the method never returns normally.
                    sb.Append(reader.ReadElementContentAsString());
                }
                else
                {
                    reader.Read();
                }
            }

            throw new InvalidOperationException(sb.ToString());
        }

        /// <summary>
        /// Returns the index of the next OUT or INOUT parameter after previousIndex, or -2 if none.
        /// Starting at -1 finds the first; for scopes IN, OUT, INOUT it yields 1, then 2, then -2.
        /// </summary>
        private int NextOutputParameter(DLLType[] parameters, int previousIndex)
        {
            if (parameters == null)
            {
                return -2;
            }

            for (int index = previousIndex + 1; index < parameters.Length; ++index)
            {
                ParameterScope scope = parameters[index].Scope;
                if (scope == ParameterScope.OUT || scope == ParameterScope.INOUT)
                {
                    return index;
                }
            }

            return -2;
        }

        private static XmlSerializerNamespaces s_emptyNamespace;
    }
}

namespace Dorveren.LN.WebClient.Bde
{
    using System;
    using System.Xml.Serialization;
    using System.ComponentModel;

    public class AbstractBDEModel
    {
        [XmlAttribute("actionType"), DefaultValue(ActionType.EMPTY)]
        public ActionType ActionType { get; set; }
    }
}

namespace Dorveren.LN.WebClient.Bde
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    public class BDEResponse
    {
        public Stream ResponseStream { get; private set; }
        public int ReturnValue { get; private set; }
        /// <summary>
        /// Success is defined only as a return value of zero.
        /// </summary>
        public bool IsSuccess { get { return ReturnValue == 0; } }

        public ControlArea ControlArea { get; set; }

        public InformationArea InformationArea { get; set; }

        public ResultMessage ErrorResult { get; set; }

        public BDEResponse(Stream responseStream, int returnValue)
        {
            ResponseStream = responseStream;
            ReturnValue = returnValue;
        }

    }
}

namespace Dorveren.LN.WebClient.Bde
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    public class BDERequestData<T>
    {
        // Input parameters
        public int MaxNumberOfObjects { get; set; }

        public int IteratorFetchSize { get; set; }

        public String BdeName { get; private set; }

        /// <summary>
        /// Starts at -1 until a caller sets it.
        /// </summary>
        private int locn = -1;
        public int Locn { 
            get
            {
                return locn;
            }
            set 
            {
                locn = value;
            }
        }

        public T BdeModel { get; set; }

        public String DataArea { get; set; }

        public BDEExpression Filter { get; set; }
        public List<String> SelectionAttributes { get; set; }

        public ProcessingScope ProcessingScope { get; set; }
        public bool DiscardResponseData { get; set; }

        // Output methods
        public DataAreaReceived DataAreaCallback { get; set; } 

        public BDERequestData(String bdeName)
        {
            BdeName = bdeName;
        }

        /// <summary>
        /// Creates the list on first use and appends in order; duplicates are kept. A null array
        /// throws.
        /// </summary>
        public void AddSelectionAttributes(params String[] attributes)
        {
            if (SelectionAttributes == null)
            {
                SelectionAttributes = new List<string>();
            }
            foreach (String attribute in attributes)
            {
                SelectionAttributes.Add(attribute);
            }
        }

    }
}

namespace Dorveren.LN.WebClient.Bde
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// This class contains the documentation of the Namespace of the Bde library.
    /// </summary>
    class NamespaceDoc
    {
    }
}
