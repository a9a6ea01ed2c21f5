/*
 * Describes a call to a named DLL function, with a typed return slot and ordered parameters.
 */
namespace Dorveren.LN.WebClient.Dll {
    using System;
    using System.Xml.Serialization;

    public class DLLCall {

        private string m_function;

        public string DllName { get; set; }

        public DLLType ReturnValue {
            get; set;
        }

        public string Function {
            get { return m_function; }
            // Lower-cases the name, and null becomes "", so Function never returns null.
            set {
                if (value != null)
                    m_function = value.ToLower();
                else
                    m_function = "";
            }
        }

        public DLLType[] Parameters {
            get; set;
        }

    }
}
