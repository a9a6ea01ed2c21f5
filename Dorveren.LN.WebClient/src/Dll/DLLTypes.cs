/*
 * Typed DLL parameters that serialize themselves as XML attributes plus an element body. DLLType
 * reads and writes the shared attributes (container type, dims, data type and scope), mapping
 * short codes such as "int" or "r8" to enum values. SimpleParameter<T> adds a typed Value that is
 * written only for in and inout scopes, and each subclass supplies its own text conversion.
 * Unknown or missing codes read back as EMPTY or VOID instead of failing.
 */
using System.Xml.Schema;

namespace Dorveren.LN.WebClient.Dll {
    using System;
    using System.Xml.Serialization;
    using System.Xml;

    public abstract class DLLType: IXmlSerializable {
        private const String DATA_TYPE = "dt";
        private const String CONTAINER_TYPE = "ct";
        private const String DIMS = "dims";
        private const String SCOPE = "scope";

        private const String INTEGER = "int";
        private const String STRING = "string";
        private const String BOOLEAN = "boolean";
        private const String DOUBLE = "r8";
        private const String ELEMENTS = "elements";
        private const String IN = "in";
        private const String OUT = "out";
        private const String INOUT = "inout";

        public ContainerType ContainerType { get; set;}

        public int Dims { get; set; }

        public DataType DataType { get; set; }

        public ParameterScope Scope { get; set;}

        public DLLType() {
            // New parameters default to IN, so their value is written unless Scope is changed.
            Scope = ParameterScope.IN;
        }

        public XmlSchema GetSchema() {
            return null;
        }

        public virtual void ReadXml(XmlReader reader) {
            ContainerType = GetContainerType(reader.GetAttribute(CONTAINER_TYPE));
            string strDims = reader.GetAttribute(DIMS);
            // A missing dims attribute leaves Dims unchanged; a non-numeric one makes
            // Convert.ToInt32 throw.
            if (strDims != null)
                Dims = Convert.ToInt32(strDims);
            DataType = GetDataType(reader.GetAttribute(DATA_TYPE));
            // A missing scope attribute reads as EMPTY, not IN, so the constructor default does
            // not survive ReadXml.
            Scope = GetScope(reader.GetAttribute(SCOPE));
        }

        public virtual void WriteXml(XmlWriter writer) {
            // Only ELEMENTS is written; EMPTY writes no ct attribute, which GetContainerType reads
            // back as EMPTY.
            if (ContainerType == ContainerType.ELEMENTS)
                writer.WriteAttributeString(CONTAINER_TYPE, ELEMENTS);
            
            if (Dims != 0)
                writer.WriteAttributeString(DIMS, Dims.ToString());

            // Values with no case here, such as VOID, write no dt attribute.
            switch (this.DataType) {
                case DataType.BOOLEAN: writer.WriteAttributeString(DATA_TYPE, BOOLEAN); break;
                case DataType.DOUBLE: writer.WriteAttributeString(DATA_TYPE, DOUBLE); break;
                case DataType.INT: writer.WriteAttributeString(DATA_TYPE, INTEGER); break;
                case DataType.STRING: writer.WriteAttributeString(DATA_TYPE, STRING); break;
            }

            // EMPTY scope writes nothing, and ReadXml maps a missing scope back to EMPTY.
            switch (Scope) {
                case ParameterScope.IN: writer.WriteAttributeString(SCOPE, IN); break;
                case ParameterScope.INOUT: writer.WriteAttributeString(SCOPE, INOUT); break;
                case ParameterScope.OUT: writer.WriteAttributeString(SCOPE, OUT); break;
            }
        }

        private ContainerType GetContainerType(string str) {
            if (str != null) {
                switch (str) {
                    case ELEMENTS: return ContainerType.ELEMENTS;
                }
            }
            return ContainerType.EMPTY;
        }

        private DataType GetDataType(string str) {
            if (str != null) {
                switch (str) {
                    case INTEGER: return DataType.INT;
                    case BOOLEAN: return DataType.BOOLEAN;
                    case DOUBLE: return DataType.DOUBLE;
                    case STRING: return DataType.STRING;
                }
            }
            return DataType.VOID;
        }

        private ParameterScope GetScope(string str) {
            if (str != null) {
                switch (str) {
                    case IN: return ParameterScope.IN;
                    case OUT: return ParameterScope.OUT;
                    case INOUT: return ParameterScope.INOUT;
                }
            }

            return ParameterScope.EMPTY;
        }
    }

    public abstract class SimpleParameter<T>: DLLType {
        public SimpleParameter(DataType dataType) {
            DataType = dataType;
        }

        public virtual T Value{get; set;}

        public override void WriteXml(XmlWriter writer) {
            base.WriteXml(writer);
            // A null Value writes no body; for int, bool and double this check always passes. OUT
            // parameters send only their attributes and no value.
            if (Value != null) {
                if (Scope == ParameterScope.IN || Scope == ParameterScope.INOUT) {
                    WriteValue(writer);
                }
            }
        }

        protected virtual void WriteValue(XmlWriter writer) {
            writer.WriteValue(Value);
        }

        public override void ReadXml(XmlReader reader) {
            // Attributes are read only when positioned on a start element; otherwise only the
            // value step below runs.
            if (reader.IsStartElement())
                base.ReadXml(reader);
            // An empty element keeps the current Value, such as "" for a StringParameter, and is
            // stepped over, as reading the content steps over a full one.
            if (!reader.IsEmptyElement)
                Value = ReadValue(reader);
            else
                reader.Read();
        }

        /// <summary>
        /// Implementations read the element content and move past its end tag, as the
        /// ReadElementContentAs methods do.
        /// </summary>
        protected abstract T ReadValue(XmlReader reader);
    }

    public sealed class StringParameter : SimpleParameter<string> {
        public StringParameter():base(DataType.STRING) {
            // Starts at "" so that an unset string still writes an empty body instead of none.
            Value = "";
        }

        /// <summary>
        /// Only the setter is overridden and the getter is inherited. Dims grows to the longest
        /// string assigned and never shrinks: "abcd" then "ab" leaves Dims at 4.
        /// </summary>
        public override string Value {
            set {
                base.Value = value;
                if (value != null && Dims < value.Length)
                    Dims = value.Length;
            }
        }

        protected override string ReadValue(XmlReader reader) {
            return reader.ReadElementContentAsString();
        }
    }

    public sealed class IntParameter : SimpleParameter<int> {
        public IntParameter():base(DataType.INT) {
        }

        protected override int ReadValue(XmlReader reader) {
            // Content that is not an integer makes ReadElementContentAsInt throw.
            return reader.ReadElementContentAsInt();
        }
    }

    public sealed class BoolParameter : SimpleParameter<bool> {
        public BoolParameter():base(DataType.BOOLEAN) {
        }

        /// <summary>
        /// Booleans travel as "1" or "0"; ReadValue treats only "1" as true, so "true" reads as
        /// false.
        /// </summary>
        protected override void WriteValue(XmlWriter writer) {
            writer.WriteValue(Value? "1": "0");
        }

        protected override bool ReadValue(XmlReader reader) {
            string s = reader.ReadElementContentAsString();
            return s == "1";
        }
    }

    public sealed class DoubleParameter : SimpleParameter<double> {
        public DoubleParameter():base(DataType.DOUBLE) {
        }

        protected override double ReadValue(XmlReader reader) {
            return reader.ReadElementContentAsDouble();
        }
    }

    public abstract class XmlParameter: DLLType {
        /// <summary>
        /// Marks the container as ELEMENTS, so WriteXml emits ct="elements" unless ContainerType is
        /// changed later.
        /// </summary>
        public XmlParameter() {
            ContainerType = ContainerType.ELEMENTS;
        }
    }

}
