/*
 * Wraps two fixed ottstpmobile DLL functions as async methods. Each builds a DLLCall with typed
 * return and parameter slots and awaits DLLWebClient.ExecuteDLLAsync. It then reads the result
 * from the same ReturnValue object, so it returns whatever that call left there.
 */
using Dorveren.LN.WebClient.Dll;
using System;
using System.Threading.Tasks;

namespace Dorveren.LN.WebClient
{
    //some useful DLLs
    public class LNUtils
    {
        DLLWebClient m_dllClient;

        public LNUtils(DLLWebClient dllClient)
        {
            m_dllClient = dllClient;
        }

        public async Task<string> createMobileId(string applicationName, string deviceName)
        {
            // Both strings go out as IN parameters, and each StringParameter sets Dims to its
            // value's length.
            DLLCall call = new DLLCall()
            {
                DllName = "ottstpmobile",
                Function = "register.new.mobile.service",
                ReturnValue = new StringParameter(),
                Parameters = new DLLType[]
                {
                    new StringParameter(){Value = applicationName},
                    new StringParameter(){Value = deviceName}
                }
            };

            await m_dllClient.ExecuteDLLAsync(call);
            return ((StringParameter)call.ReturnValue).Value;
        }

        public async Task<int> retrieveLastLocn(string mobileId)
        {
            // An IntParameter starts at 0, so 0 is returned if the call leaves the slot unchanged.
            DLLCall call = new DLLCall()
            {
                DllName = "ottstpmobile",
                Function = "get.last.locn",
                ReturnValue = new IntParameter(),
                Parameters = new DLLType[]
                {
                    new StringParameter(){Value = mobileId},
                }
            };

            await m_dllClient.ExecuteDLLAsync(call);
            return ((IntParameter)call.ReturnValue).Value;
        }
    }
}
