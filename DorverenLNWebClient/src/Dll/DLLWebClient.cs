/*
 * Runs one DLL call through an IDLLProvider. ExecuteDLLAsync serializes the DLLCall into an XML
 * request, passes it to the provider and parses the reply back into the same DLLCall. Results land
 * in the call's ReturnValue and output parameters, so the caller reads them from that object after
 * the await. A reply rooted in error, or in any element other than reply, ends in an
 * InvalidOperationException. Output parameters are matched to reply elements by their position
 * among the OUT and INOUT entries, not by name.
 */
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

        /// <summary>
        /// XmlSerializer adds xmlns:xsi and xmlns:xsd declarations unless it is given a namespaces
        /// object. This single empty mapping suppresses them on every parameter element.
        /// </summary>
        static DLLWebClient() 
        {
            s_emptyNamespace = new XmlSerializerNamespaces();
            s_emptyNamespace.Add("", "");
        }

        /// <summary>
        /// The transport, set once in the constructor and used by every call made on this instance.
        /// </summary>
        private IDLLProvider m_webClient;

        public DLLWebClient(IDLLProvider webClient)
        {	
            m_webClient = webClient;
        }        

        /// <summary>
        /// The request stream lives until the reply has been parsed and is disposed afterwards. The
        /// response stream is not disposed here.
        /// </summary>
        public async Task ExecuteDLLAsync(DLLCall dllcall)
        {
            // Serialize request
            using (MemoryStream requestStream = new MemoryStream())
            {
                SerializeRequest(requestStream, dllcall);
                // Writing leaves the position at the end, so without this rewind the provider
                // would read an empty request.
                requestStream.Position = 0;

                // Make web request (async)
                Stream response = await m_webClient.ExecuteDLLAsync(requestStream);

                // Deserialize response
                DeserializeResponse(response, dllcall);
            }
        }

        /// <summary>
        /// Example: DLL x, function f, no return value and one IN IntParameter of 5 give
        /// &lt;constructor
        /// language="BaanDLL"&gt;&lt;dll&gt;x&lt;/dll&gt;&lt;method&gt;f&lt;/method&gt;&lt;parameters&gt;&lt;IntParameter
        /// dt="int" scope="in"&gt;5&lt;/IntParameter&gt;&lt;/parameters&gt;&lt;/constructor&gt;.
        /// Disposing the writer flushes it, and the stream stays open because XmlWriter.Create does
        /// not close its output by default.
        /// </summary>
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
                    // A return value with a data type or a container gets scope out, and a void
                    // one gets EMPTY so that WriteXml writes no scope. Either way, the caller's
                    // object is changed.
                    if (rv.DataType != DataType.VOID || rv.ContainerType != ContainerType.EMPTY)
                    {
                        rv.Scope = ParameterScope.OUT;
                    }
                    else
                    {
                        rv.Scope = ParameterScope.EMPTY;
                    }
                    // This must run before the WriteValue below, because attributes can only be
                    // written before an element's content.
                    rv.WriteXml(w);
                }

                w.WriteValue(dllcall.Function);
                w.WriteEndElement();

                // A null array writes no parameters element, while an empty array writes an empty
                // one. A null entry in the array throws at GetType.
                if (dllcall.Parameters != null)
                {
                    w.WriteStartElement("parameters");
                    foreach (DLLType p in dllcall.Parameters)
                    {
                        // A new serializer per parameter, typed to its runtime subclass, so that
                        // subclass's WriteXml overrides run. The empty default namespace and
                        // s_emptyNamespace keep namespace attributes off the element.
                        XmlSerializer serializer = new XmlSerializer(p.GetType(), "");
                        serializer.Serialize(w, p, s_emptyNamespace);
                    }
                    w.WriteEndElement();
                }

                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        /// <summary>
        /// Fragment conformance accepts a reply without an XML declaration. Setting Position
        /// requires a seekable stream. A missing root, or an empty one such as &lt;reply/&gt;,
        /// returns without touching the call.
        /// </summary>
        private void DeserializeResponse(Stream response, DLLCall dllcall)
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.ConformanceLevel = ConformanceLevel.Fragment;
            response.Position = 0;
            using (XmlReader reader = XmlReader.Create(response, readerSettings))
            {
                if ((reader.MoveToContent() == System.Xml.XmlNodeType.Element) && (reader.IsStartElement() && !reader.IsEmptyElement))
                {
                    switch (reader.Name)
                    {
                        case "reply":
                            // Steps inside reply. The subtree then covers reply's first child,
                            // which DeserializeSuccessResponse treats as the wrapper around the
                            // results.
                            reader.ReadStartElement();

                            using (XmlReader child = reader.ReadSubtree())
                            {
                                DeserializeSuccessResponse(child, dllcall);
                            }
                            break;

                        case "error":
                            // This call always throws.
                            DeserializeErrorResponse(reader, dllcall);
                            break;

                        default:
                            throw new InvalidOperationException("Unexpected element:" + reader.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the children of the wrapper element. A child named like the function fills
        /// ReturnValue, and every other child fills the next output parameter. Example: with
        /// parameters [IN a, OUT b, INOUT c] and children p, q, r, none named like the function, p
        /// fills b, q fills c, the index becomes -2 and r is skipped.
        /// </summary>
        private void DeserializeSuccessResponse(XmlReader reader, DLLCall dllcall)
        {
            if (reader.MoveToContent() == XmlNodeType.Element)
            {
                if (reader.IsEmptyElement)
                {
                    return;
                }

                // This is -2 when no parameter is OUT or INOUT, in which case every child other
                // than the return value is skipped.
                int outputParameterIndex = NextOutputParameter(dllcall.Parameters, -1);
                reader.ReadStartElement();
                reader.MoveToContent();

                if (reader.MoveToContent() == XmlNodeType.Element)
                {
                    while (!reader.EOF)
                    {
                        if (reader.IsStartElement() && !reader.IsEmptyElement)
                        {
                            // The comparison is case-sensitive, so it matches only if the reply
                            // spells the function in the lowercase form held by Function.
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
                                    // When no output slot is left, disposing the subtree still
                                    // skips the whole element.
                                    if (outputParameterIndex >= 0)
                                    {                                        
                                        // Once the subtree reader is disposed, the outer reader
                                        // sits on this element's end tag, and the else branch
                                        // below steps over it.
                                        dllcall.Parameters[outputParameterIndex].ReadXml(child);
                                        outputParameterIndex = NextOutputParameter(dllcall.Parameters, outputParameterIndex);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This branch is also reached on end tags, text and whitespace, which
                            // the Read below simply passes. An empty element named like the
                            // function is passed too, leaving ReturnValue untouched.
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

        /// <summary>
        /// With EMPTY, the value is the element itself, and the parameter's ReadXml consumes it.
        /// With ELEMENTS, the value is the element's first child, read through a subtree limited to
        /// that child, as for an XmlParameter. Any other container type throws.
        /// </summary>
        private void DeserializeReturnValue(XmlReader reader, DLLType returnValue)
        {
            if (returnValue.ContainerType == ContainerType.EMPTY)
            {
                returnValue.ReadXml(reader);
            }
            else if(returnValue.ContainerType == ContainerType.ELEMENTS)
            {
                reader.ReadStartElement();
                using(XmlReader child = reader.ReadSubtree())
                {
                    returnValue.ReadXml(child);
                }
            }
            else
            {
                throw new NotImplementedException("array type, not yet implemented.");
            }
        }

        /// <summary>
        /// Concatenates the text of each child element with no separator:
        /// &lt;error&gt;&lt;code&gt;12&lt;/code&gt;&lt;text&gt;failed&lt;/text&gt;&lt;/error&gt;
        /// gives "12failed". It then always throws with that text, even when the text is empty. A
        /// child that has child elements of its own makes ReadElementContentAsString throw instead.
        /// </summary>
        private void DeserializeErrorResponse(XmlReader reader, DLLCall dllcall)
        {
            StringBuilder sb = new StringBuilder();

            reader.ReadStartElement();
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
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
        /// Returns the index of the first OUT or INOUT parameter after previousIndex, or -2 when
        /// there is none or the array is null. Callers pass -1 to start at index 0 and test the
        /// result for &gt;= 0.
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

        /// <summary>
        /// Built once by the static constructor and shared by all instances.
        /// </summary>
        private static XmlSerializerNamespaces s_emptyNamespace;
    }
}
