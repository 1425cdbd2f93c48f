/*
 * Builds a new JSON object whose only field is cmd set to "config_error".
 */
using Newtonsoft.Json.Linq;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class ErrorConfig
    {
        public static JObject Process()
        {
            // Declaring it dynamic lets the assignment below add a "cmd" property at runtime.
            dynamic payload = new JObject();
            payload.cmd = "config_error";

            return payload;
        }
    }
}
