/*
 * Turns binary partition-configuration replies into JSON objects tagged with a "cmd" name. Process
 * picks the subcommand from byte 1. Code 0 decodes a full partition record through Get, while
 * codes 1, 4 and 5 return fixed "ok" acknowledgements. Get reads fixed byte offsets, turning
 * bitmasks into lists and hour/minute byte pairs into "HH:MM" strings.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using System.Text;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class PartitionConfig
    {
        public static JObject Get(byte[] data)
        {
            // Get reads up to offset 50, so 51 bytes is the minimum; the auto-disarm block is
            // decoded only when a longer record is received.
            if (data == null || data.Length < 51)
                return null;

            dynamic ret = new JObject();
            ret.cmd = "config_part_get";

            // The partition number is zero-based in the data and one-based in the output, so 0
            // becomes 1.
            ret.particao = data[7] + 1;
            ret.ativada = data[8] > 0;

            ret.conta = Encoding.UTF8.GetString(data, 9, 4);

            ret.delayEntrada1 = Utils.ArrayToShort(data, 13);
            ret.delayEntrada2 = Utils.ArrayToShort(data, 15);
            ret.delaySaida = Utils.ArrayToShort(data, 17);
            ret.delayIntellizona = Utils.ArrayToShort(data, 19);

            ret.autoArme = new JObject();
            // Each pair of bytes is hour then minute, zero-padded, so 7 and 5 give "07:05".
            ret.autoArme.horario = string.Format("{0:D2}:{1:D2}", data[21], data[22]);
            ret.autoArme.start = string.Format("{0:D2}:{1:D2}", data[23], data[24]);
            ret.autoArme.stop = string.Format("{0:D2}:{1:D2}", data[25], data[26]);
            ret.autoArme.periodo = data[27];
            ret.autoArme.timeArmMode = Const.AUTO_ARME[data[28]];
            ret.autoArme.idleArmMode = Const.AUTO_ARME[data[29]];

            ret.autoArme.timeWeekDays = new JArray();
            ret.autoArme.idleWeekDays = new JArray();

            // The autoDesarme object appears only for 54 or more bytes, because the weekday loop
            // further down reads data[53].
            if (data.Length > 53)
            {
                ret.autoDesarme = new JObject();
                ret.autoDesarme.horario = string.Format("{0:D2}:{1:D2}", data[51], data[52]);
                ret.autoDesarme.weekDays = new JArray();
            }

            // Bits 0–6 of bytes 49 and 50 mark weekdays, and the single-bit value (1 << i) is the
            // key looked up in DAYS_OF_WEEK; for example, 0x05 selects keys 1 and 4.
            for (int i = 0; i < 7; i++)
            {
                if (((data[49] >> i) & 1) == 1)
                    ret.autoArme.timeWeekDays.Add(Const.DAYS_OF_WEEK[(byte)(1 << i)]);

                if (((data[50] >> i) & 1) == 1)
                    ret.autoArme.idleWeekDays.Add(Const.DAYS_OF_WEEK[(byte)(1 << i)]);
            }

            ret.autoBypassAlarms = data[48];

            // The name is 16 ASCII bytes at offsets 32–47, with NUL padding trimmed from both
            // ends.
            ret.nome = Encoding.ASCII.GetString(data, 32, 16).Trim('\0');

            ret.bind = new JObject();
            ret.bind.mode = Const.BIND_MODE[data[30]];
            ret.bind.mask = new JArray();
            // Each set bit of byte 31 adds its one-based position, so 0x81 yields [1, 8].
            for (int i = 0; i < 8; i++)
            {
                if (((data[31] >> i) & 1) == 1)
                {
                    ret.bind.mask.Add(i + 1);
                }
            }

            if (data.Length > 53)
            {
                for (int i = 0; i < 7; i++)
                {
                    if (((data[53] >> i) & 1) == 1)
                    {
                        ret.autoDesarme.weekDays.Add(Const.DAYS_OF_WEEK[(byte)(1 << i)]);
                    }
                }
            }

            return ret;
        }

        public static JObject Set()
        {
            dynamic ret = new JObject();
            ret.cmd = "config_part_set";
            ret.result = "ok";

            return ret;
        }

        public static JObject Reset()
        {
            dynamic ret = new JObject();
            ret.cmd = "config_part_reset";
            ret.result = "ok";

            return ret;
        }

        public static JObject ResetAll()
        {
            dynamic ret = new JObject();
            ret.cmd = "config_part_reset_all";
            ret.result = "ok";

            return ret;
        }


        public static JObject Process(byte[] data)
        {
            if (data == null || data.Length < 2)
                return null;

            // Codes 2 and 3, like any other unlisted value, fall through to null.
            switch(data[1])
            {
                case 0: return Get(data);
                case 1: return Set();
                case 4: return Reset();
                case 5: return ResetAll();
            }

            return null;
        }
    }
}
