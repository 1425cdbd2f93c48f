using WebReceiverCore;
using Newtonsoft.Json.Linq;
using WebReceiverCore.Core;
using Lorrevio.CommonLib;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class PgmConfig
    {

        /// <summary>
        /// Analisa os dados recebidos da central referente a configuração de um programa de controles actuadores.
        /// </summary>
        /// <param name="central"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static JObject Get(Central central, byte[] data)
        {
            dynamic j = new JObject();
            j.cmd = "config_pgm_get";
            // The panel sends the output number zero-based; it is reported one-based, so byte 0
            // becomes 1.
            j.pgm = data[7] + 1;
            // Only 0x00 means "NA"; any other value reads as "NF".
            j.contact = (data[8] == 0x00) ? "NA" : "NF";
            j.pulseDuration = Utils.ArrayToShort(data, 9);
            // Only the low two bits of byte 17 select the mode (index 0 to 3); bit 2 of the same
            // byte carries the event-generation flag read below.
            j.opMode = Const.PGM_OPTIONS[data[17] & 3];

            // genEvent is written only for these models and firmware levels; for any other panel
            // the key is left out of the JSON entirely, not set to false.
            if ((central.ProductID == 2 && Utils.ConvertFwVersionToInt(central.VersaoFW) > 1024) ||
                (central.ProductID == 0 && Utils.ConvertFwVersionToInt(central.VersaoFW) > 768) ||
                central.ProductID == 4 || central.ProductID == 5 || central.ProductID == 7)
            {
                // Example: byte 17 = 0x05 gives opMode index 1 and genEvent true.
                j.genEvent = ((data[17] >> 2) & 1) != 0;
            }

            j.assignTo = Const.PGM_ASSIGN[data[24]];

            j.event1 = new JObject();
            j.event1.eventCode = Utils.ArrayToShort(data, 11);
            j.event1.zone = Utils.ArrayToShort(data, 13);
            j.event1.part = data[15];
            j.event1.actMode = Const.PGM_ACTIVATION_MODE[data[16]];

            j.event2 = new JObject();
            j.event2.eventCode = Utils.ArrayToShort(data, 18);
            j.event2.zone = Utils.ArrayToShort(data, 20);
            j.event2.part = data[22];
            j.event2.actMode = Const.PGM_ACTIVATION_MODE[data[23]];

            return j;
        }

        /// <summary>
        /// Analisa os dados recebidos da central referente ao reset de um programa de controles actuadores.
        /// </summary>
        /// <returns></returns>
        public static JObject Reset()
        {
            dynamic j = new JObject();
            j.cmd = "config_pgm_reset";
            j.result = "ok";

            return j;
        }

        public static JObject ResetAll()
        {
            dynamic j = new JObject();
            j.cmd = "config_pgm_reset_all";
            j.result = "ok";

            return j;
        }

        /// <summary>
        /// Analisa os dados recebidos da central referente ao set de um programa de controles actuadores.
        /// </summary>
        /// <returns></returns>
        public static JObject Set()
        {
            dynamic j = new JObject();
            j.cmd = "config_pgm_set";
            j.result = "ok";

            return j;
        }

        /// <summary>
        /// Analisa os dados recebidos da central referente à configuração de um programa de controles atuadores.
        /// </summary>
        /// <param name="central"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static JObject Process(Central central, byte[] data)
        {
            // Byte 1 selects the reply type; 0x02 and unknown values return null.
            switch (data[1])
            {
                case 0x00:
                    return (Get(central, data));
                case 0x01:
                    return Set();
                case 0x03:
                    return Reset();
                case 0x04:
                    return ResetAll();
                default:
                    return null;
            }
        }
    }
}
