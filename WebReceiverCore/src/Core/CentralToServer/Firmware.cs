/*
 * Turns a firmware reply frame from a central into a JSON response, choosing the handler by the
 * byte at index 1 and reading payload bytes from index 7 on.
 */
using Newtonsoft.Json.Linq;
using System.Diagnostics.CodeAnalysis;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.CentralToServer
{
    public class Firmware
    {
        public static void GetFirmwareVersion(Central central, byte[] data, ref dynamic response)
        {
            response.cmd = "fw_version";
            // Bytes 7, 8 and 9 of 2, 5 and 1 give "2r5.1", which is also stored on the central.
            central.VersaoFW = string.Format("{0}r{1}.{2}", data[7], data[8], data[9]);
            response.version = central.VersaoFW;
        }

        public static void FirmwareAck(byte[] data, ref dynamic response)
        {
            response.cmd = "fw_ack";
            response.result = data[7] == 0 ? "ack" : "nack";
        }

        public static JObject Process(Central central, byte[] data)
        {
            dynamic response = new JObject();

            // Any subcommand other than 0 or 4 returns an empty JSON object.
            switch (data[1])
            {
                case 0:
                    GetFirmwareVersion(central, data, ref response);
                    break;
                case 4:
                    FirmwareAck(data, ref response);
                    break;
            }

            return response;
        }
    }
}
