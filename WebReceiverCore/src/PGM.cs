/*
 * Turns a PGM reply frame from a central into a JSON response: Process picks the read or update
 * decoder from byte 1, and each decoder fills the shared JObject in place, mapping a nonzero
 * status byte 7 to an error through Const.PGM_CALLBACK.
 */
using Newtonsoft.Json.Linq;

namespace WebReceiverCore
{
    class PGM
    {
        public static void GetPGM(Central central, byte[] data, ref dynamic response)
        {
            response.cmd = "get_pgm";

            if (data[7] != 0)
            {
                response.error = Const.PGM_CALLBACK[data[7]];
                if (response.error == "wrong password")
                {
                    response.cmd = "password";
                }

                return;
            }

            JArray outputs = new JArray();
            // Reads one byte per output from byte 8, stopping at the product's PGM count or the
            // frame end; e.g. four PGMs in a 10-byte frame give at most two.
            for (int i = 0; i < Lorrevio.Database.Model.ProductParams[(int)central.ProductID.Value].pgms && 8 + i < data.Length; i++)
            {
                // 0xff marks an absent output, which is skipped; otherwise only bit 0 gives the
                // state.
                if (data[8 + i] != 0xff)
                {
                    dynamic output = new JObject();
                    output.pgm = i + 1;
                    output.ativada = (data[8 + i] & 0b1) == 1;

                    outputs.Add(output);
                }
            }

            response.result = outputs;
        }

        public static void UpdatePGM(byte[] data, ref dynamic response)
        {
            response.cmd = "update_pgm";

            if (data[7] != 0)
            {
                response.error = Const.PGM_CALLBACK[data[7]];
                if (response.error == "wrong password")
                {
                    response.cmd = "password";
                }

                return;
            }
            else if (data[9] == 0xff)
            {
                response.error = Const.PGM_CALLBACK[1];
            }
            else
            {
                // Byte 8 is zero-based, so output numbers start at 1.
                response.pgm = data[8] + 1;
                response.ativada = (data[9] & 0b1) == 1;
            }
        }

        public static JObject Process(Central central, byte[] data)
        {
            dynamic response = new JObject();

            // Any value other than 0x02 goes to the update decoder.
            if (data[1] == 0x02)
            {
                GetPGM(central, data, ref response);
            }
            else
            {
                UpdatePGM(data, ref response);
            }

            return response;
        }
    }
}
