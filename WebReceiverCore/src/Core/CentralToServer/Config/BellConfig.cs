/*
 * Turns bell configuration frames from a central into JSON replies. Process picks a handler from
 * the subcommand byte data[1], and each handler builds a JObject whose cmd names the operation.
 * Get decodes the bell number, flag bits from data[8], a 24-bit device ID and the partition. Bind
 * reports a status and any existing binding, while Set, Reset and ResetAll only acknowledge with
 * "ok". The central is read only for its ProductID.
 */
using Newtonsoft.Json.Linq;
using WebReceiverCore.Core;
using WebReceiverCore.Core.CentralToServer;


namespace WebReceiverCore.Core.CentralToServer.Config
{
    class BellConfig
    {
        public static JObject Get(Central central, byte[] data) {
            dynamic result = new JObject();

            result.cmd = "config_bell_get";

            // data[7] is zero-based and is reported one-based, so byte 0 becomes bell 1.
            result.bell = data[7] + 1;
            result.enable = (data[8] & 0x01) != 0;
            result.beep = (data[8] & 0x02) != 0;
            result.supervision = (data[8] & 0x04) != 0;

            // Only the first bell gets type sirene_com_fio; every other bell gets sirene_sem_fio
            // and a device ID.
            if(result.bell - 1 == 0) {

                result.type = "sirene_com_fio";
                result.onboardPrio_Enable = true;
                // Any set bit in the high nibble makes this true.
                result.onboardPrio = (data[8] & 0xF0) != 0;
                result.supervisionEnable = false;
                result.deviceID = 0;

         
                if (central.ProductID == 5 || central.ProductID == 7)
                {
                    result.embeddedEnabled = (data[8] & 0x08) != 0;
                }

            }
            else
            {
                result.type = "sirene_sem_fio";
                result.onboardPrio_Enable = false;
                result.cadEnable = true;
                result.supervisionEnable = true;
                // Three bytes, least significant first: data[9]=0x01, data[10]=0x02, data[11]=0x03
                // gives 0x030201 = 197121.
                result.deviceID = (data[9]) + (data[10] << 8) + (data[11] << 16);
            }

           

            result.partition = data[12];
            return result;
        }
        public static JObject Set() {
            dynamic result = new JObject();

            result.cmd = "config_bell_set";
            result.result = "ok";

            return result;
        }
        public static JObject Bind(byte[] data) {
            dynamic result = new JObject();

            result.cmd = "config_bell_bind";
            result.bell = data[7] + 1;
            result.result = data[8]==0?"ok":"erro";
            // A nonzero status means "erro", and data[9] then holds the zero-based bell already
            // bound, reported one-based.
            if(data[8] > 0)
                result.alreadyBindedAt = data[9] + 1;

            return result;
        }
        public static JObject Reset() {
            dynamic result = new JObject();

            result.cmd = "config_bell_reset";
            result.result = "ok";

            return result;
        }
        public static JObject ResetAll() {
            dynamic result = new JObject();

            result.cmd = "config_bell_reset_all";
            result.result = "ok";

            return result;
        }

        public static JObject Process(Central central, byte[] data)
        {
            // Subcommand 0x03 and any other unlisted value fall through to null.
            switch (data[1])
            {
                case 0x00:
                    return Get(central, data);
                case 0x01:
                    return Set();
                case 0x02:
                    return Bind(data);
                case 0x04:
                    return Reset();
                case 0x05:
                    return ResetAll();
            }

            return null;
        }
    }
}
