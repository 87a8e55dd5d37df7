/*
 * Describes one parameter or return value of a DLL call and maps it to and from XML attributes: ct
 * for the container, dims for a size, dt for the data type and scope for the direction. DLLType
 * reads and writes only these attributes. SimpleParameter adds the element's text as a typed
 * Value, with one sealed subclass per data type that handles that type's text form. XmlParameter
 * marks a value whose content is child elements. Missing or unknown attribute text reads back as
 * EMPTY or VOID, and WriteXml leaves out exactly those values.
 */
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
        /// <summary>
        /// These are attribute names and values as they appear on the wire. The Get methods below
        /// compare against them exactly and case-sensitively, so a dt of "INT" reads as VOID.
        /// </summary>
        private const string CONTAINER_TYPE = "ct";
        private const string DIMS = "dims";
        private const string SCOPE = "scope";
        private const string INTEGER = "int";
        private const string STRING = "string";
        private const string BOOLEAN = "boolean";
        /// <summary>
        /// The double type is spelled r8 in the XML, not double.
        /// </summary>
        private const string DOUBLE = "r8";
        private const string ELEMENTS = "elements";

        /// <summary>
        /// Scope values. SimpleParameter writes a value only for in and inout, and DLLWebClient
        /// fills only out and inout parameters from a reply.
        /// </summary>
        private const string IN = "in";
        private const string OUT = "out";
        private const string INOUT = "inout";

        /// <summary>
        /// Defaults to EMPTY, so no ct attribute is written unless the value is set to ELEMENTS.
        /// </summary>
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

        /// <summary>
        /// Zero means no dims attribute is written. ReadXml leaves Dims unchanged when the
        /// attribute is absent, and StringParameter raises it to the longest string assigned.
        /// </summary>
        public int Dims
        {
            get;
            set;
        }
        /// <summary>
        /// Defaults to VOID, for which WriteXml writes no dt attribute.
        /// </summary>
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

        /// <summary>
        /// Scope starts as IN from both the field and this constructor, so a fresh parameter sends
        /// its value. ReadXml, in contrast, sets EMPTY, not IN, when the element has no scope
        /// attribute.
        /// </summary>
        public DLLType()
        {
            Scope = ParameterScope.IN;
        }

        /// <summary>
        /// IXmlSerializable requires this method, and returning null is the usual answer when no
        /// schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the attributes of the element the reader is on without moving it; SimpleParameter
        /// then reads the element's text. A dims value that is not a number makes Convert.ToInt32
        /// throw.
        /// </summary>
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



        /// <summary>
        /// Writes attributes only, so the writer must be inside a start tag with no content written
        /// yet. XmlSerializer opens the element before calling this, and SerializeRequest calls it
        /// straight after opening method. Example: DataType INT, Scope OUT and Dims 0 give dt="int"
        /// scope="out" and nothing else.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer)
        {
            if (ContainerType == ContainerType.ELEMENTS)
            {
                writer.WriteAttributeString(CONTAINER_TYPE, ELEMENTS);
            }

            if (Dims != 0)
            {
                writer.WriteAttributeString(DIMS, Dims + "");
            }

            // VOID has no case, so no dt attribute is written for it.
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

            // EMPTY has no case. This is how SerializeRequest drops the scope from a void return
            // value.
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

        /// <summary>
        /// Only the exact text elements gives ELEMENTS; anything else, including a missing
        /// attribute, gives EMPTY.
        /// </summary>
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

        /// <summary>
        /// Example: dt="r8" gives DOUBLE, while a missing or unrecognised dt gives VOID.
        /// </summary>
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

        /// <summary>
        /// A missing or unknown scope gives EMPTY. A parameter read this way is passed over by
        /// DLLWebClient's output scan if the same object is used in a later call.
        /// </summary>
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

            return ParameterScope.EMPTY;
        }
    }

    /// <summary>
    /// Adds a typed Value carried as the element's text. Subclasses supply ReadValue and may
    /// override WriteValue when their wire form differs from XmlWriter's default.
    /// </summary>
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
            // For the int, bool and double parameters Value is never null, so 0, false and 0.0 are
            // still written; only a null string is skipped.
            if (Value != null)
            {
                // OUT parameters send their attributes alone, because their value comes from the
                // reply.
                if (Scope == ParameterScope.IN || Scope == ParameterScope.INOUT)
                {
                    WriteValue(writer);
                }
            }
        }

        /// <summary>
        /// XmlWriter.WriteValue formats by the value's runtime type in XML form, for example a bool
        /// as true or false.
        /// </summary>
        protected virtual void WriteValue(XmlWriter writer)
        {
            writer.WriteValue(Value);
        }

        /// <summary>
        /// IsStartElement calls MoveToContent, which also moves a fresh subtree reader onto its
        /// root, so the attributes are read from the parameter element itself. An empty element
        /// keeps the current Value; otherwise ReadValue consumes the element's text and its end
        /// tag.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.IsStartElement())
            {
                base.ReadXml(reader);
            }
            if (!reader.IsEmptyElement)
            {
                Value = ReadValue(reader);
            }
        }

        /// <summary>
        /// Must read the text of the element the reader is on and leave the reader past that
        /// element.
        /// </summary>
        protected abstract T ReadValue(XmlReader reader);
    }

    public sealed class StringParameter : SimpleParameter<String>
    {


        /// <summary>
        /// Only the setter is overridden; the getter is inherited. Dims only grows: starting from
        /// 0, "abc" sets it to 3, and then "a" leaves it at 3. Because ReadXml reads dims before
        /// the text, the result is the larger of the dims read and the string length.
        /// </summary>
        public override String Value
        {
            set
            {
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
            // The empty string keeps Dims at 0 and makes Value non-null, so an IN string parameter
            // is written with empty text from the start.
            Value = "";
        }
        protected override String ReadValue(XmlReader reader)
        {
            // Returns an empty string when the element has no text.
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
            // Throws if the element's text is not an integer.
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
            // Writes 1 or 0 in place of the true or false that the base WriteValue would produce.
            writer.WriteValue(Value ? "1" : "0");
        }

        protected override bool ReadValue(XmlReader reader)
        {
            // Only the exact text 1 reads as true; 0, true or any other text reads as false.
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
            // Parses the XML number format, which uses a period as the decimal separator whatever
            // the current culture.
            return reader.ReadElementContentAsDouble();
        }
    }

    /// <summary>
    /// Sets ContainerType to ELEMENTS, so WriteXml emits ct="elements" and DLLWebClient reads such
    /// a return value from its first child element. It adds no reading or writing of its own.
    /// </summary>
    public abstract class XmlParameter : DLLType
    {
        public XmlParameter()
        {
            ContainerType = ContainerType.ELEMENTS;
        }


    }

}
