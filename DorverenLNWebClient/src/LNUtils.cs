/*
 * Wraps two functions of the "ottstpmobile" DLL as async methods. Each builds a DLLCall with typed
 * parameter objects, attaches a return-value object, and runs the call through the shared
 * DLLWebClient. It then reads the result from that attached object.
 */
using Dorveren.LN.WebClient.Dll;
using System.Threading.Tasks;

namespace Dorveren.LN.WebClient
{
    public class LNUtils
    {
        /// <summary>
        /// Both methods use this one client; the constructor stores whatever is passed, null
        /// included.
        /// </summary>
        private DLLWebClient m_dllClient;

        public LNUtils(DLLWebClient dllClient)
        {
            m_dllClient = dllClient;
        }

        public async Task<string> createMobileId(string applicationName, string deviceName)
        {
            DLLCall dll = new DLLCall();
            dll.DllName = "ottstpmobile";
            dll.Function = "register.new.mobile.service";

            StringParameter returnValue = new StringParameter();
            // The method keeps this reference and reads its Value after the await, so the result
            // is taken from this object and not from ExecuteDLLAsync.
            dll.ReturnValue = returnValue;
            
            StringParameter applicationNameParameter = new StringParameter();
            applicationNameParameter.Value = applicationName;
            StringParameter deviceNameParameter = new StringParameter();
            deviceNameParameter.Value = deviceName;

            DLLType[] parameters = { applicationNameParameter, deviceNameParameter };
            dll.Parameters = parameters;

            await m_dllClient.ExecuteDLLAsync(dll);
            return returnValue.Value;
        }

        public async Task<int> retrieveLastLocn(string mobileId)
        {
            DLLCall dll = new DLLCall();
            dll.DllName = "ottstpmobile";
            dll.Function = "get.last.locn";

            IntParameter returnValue = new IntParameter();
            dll.ReturnValue = returnValue;

            StringParameter mobileIdParameter = new StringParameter();
            mobileIdParameter.Value = mobileId;
            
            DLLType[] parameters = { mobileIdParameter};
            dll.Parameters = parameters;

            // Exceptions from the awaited call reach the caller, and the return value is not read.
            await m_dllClient.ExecuteDLLAsync(dll);
            return returnValue.Value;
        }
    }
}
