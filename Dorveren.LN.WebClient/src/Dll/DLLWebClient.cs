namespace Dorveren.LN.WebClient.Dll {
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using System.Xml;

    /// <summary>
    /// Runs library (DLL) functions on the server through an IDLLProvider.
    /// </summary>
    /// <remarks>
    /// Request, one XML stream; each element carries the attributes and content that
    /// DLLType.WriteXml writes for that value:
    /// <code>
    /// &lt;dllcall dll="ottstpmobile" function="get.last.locn"&gt;
    ///   &lt;return dt="int" scope="in"&gt;0&lt;/return&gt;          (only when the call has a ReturnValue)
    ///   &lt;parameter dt="string" dims="6" scope="in"&gt;mobile&lt;/parameter&gt;
    ///   &lt;parameter ct="elements" scope="in"&gt;&lt;someRequest&gt;...&lt;/someRequest&gt;&lt;/parameter&gt;
    ///   &lt;parameter ct="elements" scope="inout" /&gt;
    /// &lt;/dllcall&gt;
    /// </code>
    /// Reply: the return value, then one parameter element for every OUT or INOUT parameter of the
    /// call, in call order, each with the attributes it was sent with:
    /// <code>
    /// &lt;dllresult&gt;&lt;return dt="int"&gt;17&lt;/return&gt;&lt;parameter ct="elements" scope="inout"&gt;&lt;someResponse&gt;...&lt;/someResponse&gt;&lt;/parameter&gt;&lt;/dllresult&gt;
    /// </code>
    /// A call that fails on the server is answered with &lt;dllresult&gt;&lt;error&gt;text&lt;/error&gt;&lt;/dllresult&gt;.
    /// </remarks>
    public class DLLWebClient {
        private const String CALL = "dllcall";
        private const String RESULT = "dllresult";
        private const String DLL = "dll";
        private const String FUNCTION = "function";
        private const String RETURN = "return";
        private const String PARAMETER = "parameter";
        private const String ERROR = "error";

        private IDLLProvider m_provider;

        public DLLWebClient(IDLLProvider provider) {
            m_provider = provider;
        }

        /// <summary>
        /// Sends the call and fills its ReturnValue and its OUT and INOUT parameters in place.
        /// Throws InvalidOperationException with the server's text when the server reports a
        /// failure.
        /// </summary>
        public async Task ExecuteDLLAsync(DLLCall call) {
            using (MemoryStream request = new MemoryStream()) {
                using (XmlWriter writer = XmlWriter.Create(request)) {
                    writer.WriteStartElement(CALL);
                    writer.WriteAttributeString(DLL, call.DllName);
                    writer.WriteAttributeString(FUNCTION, call.Function);
                    if (call.ReturnValue != null)
                        WriteElement(writer, RETURN, call.ReturnValue);
                    if (call.Parameters != null) {
                        foreach (DLLType parameter in call.Parameters)
                            WriteElement(writer, PARAMETER, parameter);
                    }
                    writer.WriteEndElement();
                }
                using (Stream response = await m_provider.ExecuteDLLAsync(request)) {
                    ReadResult(response, call);
                }
            }
        }

        private static void WriteElement(XmlWriter writer, String name, DLLType value) {
            writer.WriteStartElement(name);
            value.WriteXml(writer);
            writer.WriteEndElement();
        }

        private static void ReadResult(Stream response, DLLCall call) {
            int next = 0;
            using (XmlReader reader = XmlReader.Create(response)) {
                reader.MoveToContent();
                reader.ReadStartElement(RESULT);
                while (reader.MoveToContent() == XmlNodeType.Element) {
                    if (reader.Name == ERROR)
                        throw new InvalidOperationException(reader.ReadElementContentAsString());
                    DLLType target = null;
                    if (reader.Name == RETURN) {
                        target = call.ReturnValue;
                    } else if (reader.Name == PARAMETER && call.Parameters != null) {
                        while (next < call.Parameters.Length && !IsReturned(call.Parameters[next]))
                            next++;
                        if (next < call.Parameters.Length)
                            target = call.Parameters[next++];
                    }
                    if (target == null) {
                        reader.Skip();
                        continue;
                    }
                    // A subtree keeps each value's reader inside its own element, whatever it
                    // consumes; disposing it leaves the outer reader on that element's end.
                    using (XmlReader valueReader = reader.ReadSubtree()) {
                        valueReader.MoveToContent();
                        target.ReadXml(valueReader);
                    }
                    reader.Read();
                }
            }
        }

        private static bool IsReturned(DLLType parameter) {
            return parameter.Scope == ParameterScope.OUT || parameter.Scope == ParameterScope.INOUT;
        }
    }
}
