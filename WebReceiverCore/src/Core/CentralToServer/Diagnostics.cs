/*
 * Converts a raw diagnostic frame to JSON: Process reads the subtype byte, and for subtype 0
 * GetVoltages reads bytes 7 to 15 as minimum, current and maximum values.
 */
using Newtonsoft.Json.Linq;
using WebReceiverCore.Core;

namespace WebReceiverCore.Core.CentralToServer
{
    class Diagnostics
    {
        public static JObject GetVoltages(byte[] data)
        {
            dynamic json = new JObject();
            try
            {
                json["cmd"] = "get_voltages";
                // Each byte holds tenths of a volt, so 123 becomes 12.3.
                json["v12_min"] = data[7] / 10.0;
                json["v12"] = data[8] / 10.0;
                json["v12_max"] = data[9] / 10.0;
                json["vbat_min"] = data[10] / 10.0;
                json["vbat"] = data[11] / 10.0;
                json["vbat_max"] = data[12] / 10.0;
                json["vref_min"] = data[13] / 10.0;
                json["vref"] = data[14] / 10.0;
                json["vref_max"] = data[15] / 10.0;
                return json;
            }
            catch
            {
                // A frame shorter than 16 bytes returns only the fields set before the failing
                // index.
                return json;
            }
        }
        public static JObject Process(Central central, byte[] data)
        {
            if (data[1] == 0) // Diagnostic Main Type = 0
            {
                return GetVoltages(data);
            }
            // Any other subtype yields null.
            return null;
        }
    }
}
