/*
 * Turns keypad configuration replies from a central into JSON objects tagged with a cmd name.
 * Process reads the subcommand at byte 1 and dispatches to one builder. Only the get reply is
 * decoded field by field, and it also gains two display lines from the central's stored message
 * buffer. Set, reset and reset-all always report "ok".
 */
using Newtonsoft.Json.Linq;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    internal class KeypadConfig
    {
        public static JObject Get(byte[] data)
        {
            dynamic obj = new JObject();
            obj.cmd = "config_keypad_get";

            obj.keypad = data[7];
            obj.enable = (data[8] & 0x01) != 0;
            obj.buzzerEnable = (data[8] & 0x02) != 0;
            obj.buzzerEntry = (data[8] & 0x04) != 0;

            // Bits 3 to 5 of byte 8 are shifted down into a value from 0 to 7. For example, byte
            // 0x28 sets bits 3 and 5, giving 1 | 4 = 5.
            int buzzerKey = 0;
            for (int i = 3; i < 6; i++)
                if ((data[8] & (0x01 << i)) != 0)
                    buzzerKey = buzzerKey | (0x01 << (i - 3));

            obj.idleBacklight = buzzerKey;
            obj.partitions = new JArray();

            // Partitions are listed only for a nonzero keypad. Each set bit i of byte 10 adds
            // partition i + 1.
            if (obj.keypad > 0)
            {
                for (int i = 0; i < 8; i++)
                {
                    if (((data[10] >> i) & 1) == 1)
                        obj.partitions.Add(i + 1);
                }
            }

            // Bytes 11 to 13 hold a big-endian 24-bit ID: 0x01, 0x02, 0x03 gives 66051. Frames
            // shorter than 14 bytes report 0.
            if (data.Length >= 14)
                obj.deviceID = data[13] + (data[12] << 8) + (data[11] << 16);
            else
                obj.deviceID = 0;

            return obj;
        }

        public static JObject Set()
        {
            dynamic obj = new JObject();
            obj.cmd = "config_keypad_set";
            obj.result = "ok";

            return obj;
        }

        public static JObject Bind(byte[] data)
        {
            dynamic obj = new JObject();
            obj.cmd = "config_keypad_bind";
            obj.keypad = data[7];
            // Any nonzero byte 8 marks failure, and byte 9 is then added as alreadyBindedAt.
            obj.result = ((data[8] == 0x00) ? "ok" : "erro");

            if (data[8] > 0)
                obj.alreadyBindedAt = data[9];

            return obj;
        }

        public static JObject Reset()
        {
            dynamic obj = new JObject();
            obj.cmd = "config_keypad_reset";
            obj.result = "ok";

            return obj;
        }

        public static JObject ResetAll()
        {
            dynamic obj = new JObject();
            obj.cmd = "config_keypad_reset_all";
            obj.result = "ok";

            return obj;
        }

        public static JObject Process(Central central, byte[] data)
        {
            switch (data[1])
            {
                case (byte)ConfigCmd.GET:
                    dynamic getObj = Get(data);
                    // Each line takes 16 ASCII bytes, from offsets 7 and 23, with NUL padding
                    // stripped.
                    getObj.displayMsgLine1 = System.Text.Encoding.ASCII.GetString(central.RadSystemDisplayMsg, 7, 16).Replace("\0", "");
                    getObj.displayMsgLine2 = System.Text.Encoding.ASCII.GetString(central.RadSystemDisplayMsg, 23, 16).Replace("\0", "");

                    return getObj;

                case (byte)ConfigCmd.SET:
                    return Set();

                case (byte)ConfigCmd.BIND:
                    return Bind(data);

                case (byte)ConfigCmd.RESET:
                    return Reset();

                case (byte)ConfigCmd.RESET_ALL:
                    return ResetAll();
            }

            // Unrecognized subcommands produce null.
            return null;
        }
    }
}
