/*
 * Turns binary replies to date and time configuration commands into JSON objects. Process reads
 * the subcommand code at index 1 and hands the whole buffer to the matching handler. Each handler
 * sets a "cmd" name and decodes its own fields from offset 7 onward. The set handlers ignore the
 * payload and report "ok".
 */
using Lorrevio.CommonLib;
using Newtonsoft.Json.Linq;
using System.Text;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class DateTimeConfig
    {
        public static JObject Get(byte[] data)
        {
            dynamic res = new JObject();
            res.cmd = "config_privilege_get";
            // An unknown privilege code at byte 7 does not throw; it falls back to the entry
            // stored under key 0.
            res.privilege = Const.USER_PRIVILEGE.TryGetValue(data[7], out string value) ? value : Const.USER_PRIVILEGE[0];

            return res;
        }

        public static JObject GetTime(byte[] data)
        {
            dynamic res = new JObject();
            res.cmd = "config_time_get_time";
            // Two integers are read back to back, at offsets 7 and 11, so the reply must carry at
            // least 15 bytes.
            res.time = Utils.ArrayToInt(data, 7);
            res.lastUpdate = Utils.ArrayToInt(data, 11);
            return res;
        }

        public static JObject SetTime(byte[] data)
        {
            dynamic res = new JObject();
            res.cmd = "config_time_set_time";
            res.result = "ok";
            return res;
        }

        public static JObject GetNTP(byte[] data)
        {
            dynamic res = new JObject();
            res.cmd = "config_time_get_ntp";
            // Everything from offset 7 to the end of the buffer is treated as the server text, and
            // NUL padding at either end is trimmed off.
            int size = data.Length - 7;
            res.url = Encoding.ASCII.GetString(data, 7, size).Trim('\0');

            return res;
        }

        public static JObject SetNTP(byte[] data)
        {
            dynamic res = new JObject();
            res.cmd = "config_time_set_ntp";
            res.result = "ok";
            return res;
        }

        public static JObject GetTimezone(byte[] data)
        {
            dynamic res = new JObject();
            res.cmd = "config_time_get_timezone";
            // The byte is stored offset by 11, so a byte of 19 gives a timezone of 8 and a byte of
            // 0 gives -11.
            res.timezone = data[7] - 11;
            // Any nonzero byte means daylight saving is on.
            res.daylightSaving = (data[8] > 0 ? true : false);
            return res;
        }

        public static JObject SetTimezone(byte[] data)
        {
            dynamic res = new JObject();
            res.cmd = "config_time_set_timezone";
            res.result = "ok";
            return res;
        }

        public static JObject Reset(byte[] data)
        {
            dynamic res = new JObject();
            res.cmd = "config_time_reset";
            return res;
        }

        public static JObject Process(byte[] data)
        {
            switch (data[1])
            {
                case 0x00: return DateTimeConfig.GetTime(data);
                case 0x01: return DateTimeConfig.SetTime(data);
                case 0x02: return DateTimeConfig.GetNTP(data);
                case 0x03: return DateTimeConfig.SetNTP(data);
                case 0x04: return DateTimeConfig.GetTimezone(data);
                case 0x05: return DateTimeConfig.SetTimezone(data);
                case 0x06: return DateTimeConfig.Reset(data);
            }

            // A subcommand code outside 0x00 to 0x06 gives null rather than an error.
            return null;
        }
    }
}
