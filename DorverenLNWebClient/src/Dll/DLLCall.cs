/*
 * Describes one DLL call for DLLWebClient: the DLL name, the function, a return value slot and the
 * parameters, whose order decides how reply values are matched to them.
 */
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
                // Lowercases the name and turns null into an empty string, so Function is never
                // null. DLLWebClient compares reply element names, case-sensitively, against this
                // lowercase form.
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
