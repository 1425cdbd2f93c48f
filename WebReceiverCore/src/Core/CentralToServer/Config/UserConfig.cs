/*
 * Turns a raw user-configuration reply into a JSON object. Process picks a handler from the
 * subcommand byte at index 1. Get decodes the payload field by field from fixed byte offsets, Bind
 * reports a binding outcome, and Set, Reset and ResetAll return a fixed "ok" result. Each handler
 * builds a new JObject through dynamic member assignment, so calls share no state. Tables in Const
 * turn codes into names.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Text;
using Lorrevio.CommonLib;
namespace WebReceiverCore.Core.CentralToServer.Config
{
    internal class UserConfig
    {
        public static JObject Get(Byte[] data)
        {
            byte bTipo;
            dynamic json = new JObject();

            json.cmd = "config_user_get";
            // The user index is stored zero-based at offset 7 and reported one-based, so 0 becomes
            // user 1.
            json.user = data[7] + 1;

            // Particoes
            json.partitions = new JArray();

            for (byte bitPos = 0; bitPos < 8; bitPos++)
            {
                // Bit n of byte 8 marks partition n+1, so 0x05 gives [1, 3].
                if (((data[8] >> bitPos) & 1) == 1)
                {
                    json.partitions.Add(bitPos + 1);
                }
            }

            // The low nibble of byte 10 selects the privilege, and the high nibble is read below
            // as the remote type.
            json.privilege = Const.USER_PRIVILEGE[data[10] & 0xf];

            json.permissions = new JArray();
            for (byte mask = 0; mask < Const.PERMISSION_MASK.Count; mask++)
            {
                // Each set bit of byte 9 is looked up by its single-bit value, so bit 2 uses key
                // 0x04. Only as many bits are checked as PERMISSION_MASK has entries.
                if ((data[9] & (1 << mask)) == (1 << mask))
                {
                    json.permissions.Add(Const.PERMISSION_MASK[(byte)(1 << mask)]);
                }
            }

            json.permissions2 = new JArray();
            // The second permission byte at offset 44 is read only when the payload is longer than
            // 44 bytes. Shorter replies give an empty permissions2.
            if (data.Length > 44)
            {
                for (byte mask = 0; mask < Const.PERMISSION2_MASK.Count; mask++)
                {
                    if ((data[44] & (1 << mask)) == (1 << mask))
                    {
                        json.permissions2.Add(Const.PERMISSION2_MASK[(byte)(1 << mask)]);
                    }
                }
            }

            bTipo = (byte)((data[10] >> 4) & 0xf);
            // A type of 0 means no remote is set, and the remote key is left out.
            if (bTipo != 0)
            {
                // Remote
                json.remote = new JObject();

                json.remote.type = Const.DISP_TIPO_ARRAY[bTipo];

                // Masking to 24 bits keeps only the low three bytes of the value read from offset
                // 11.
                json.remote.id = Utils.ArrayToInt(data, 11) & 0xffffff;

                json.remote.button = new JArray();
                // Each of the two keys gives a main entry with an even id and a second-function
                // entry with an odd id, so the ids run from 0 to 3.
                for (byte bK = 0; bK < 2; bK++)
                {
                    dynamic jsonButton = new JObject();
                    dynamic jsonFunction = new JObject();

                    jsonButton.id = 2 * bK;
                    jsonFunction.id = 2 * bK + 1;

                    // Type 2 takes names from CR_BUTTON_TYPE. Other types number the entries 1 to
                    // 4.
                    if (bTipo == 2)
                    {
                        jsonButton.name = Const.CR_BUTTON_TYPE[2 * bK];
                        jsonFunction.name = Const.CR_BUTTON_TYPE[2 * bK + 1];
                    }
                    else
                    {
                        jsonButton.name = String.Format("{0}", 2 * bK + 1);
                        jsonFunction.name = String.Format("{0}", 2 * bK + 2);
                    }

                    // Byte 17+bK packs both functions: the low nibble for the main entry and the
                    // high nibble for the second. For example, 0x31 selects indexes 1 and 3.
                    jsonButton.function = Const.FUNC_CR_BUTTON[data[17 + bK] & 0x0f];
                    jsonFunction.function = Const.FUNC_CR_BUTTON[(data[17 + bK] >> 4) & 0x0f];

                    jsonButton.partitions = new JArray();
                    for (byte bitPos = 0; bitPos < 8; bitPos++)
                    {
                        // The partition masks are interleaved from offset 19: key 0 uses bytes 19
                        // and 20, and key 1 uses bytes 21 and 22.
                        if (((data[19 + 2 * bK] >> bitPos) & 1) == 1)
                        {
                            jsonButton.partitions.Add(bitPos + 1);
                        }
                    }

                    jsonFunction.partitions = new JArray();
                    for (byte bitPos = 0; bitPos < 8; bitPos++)
                    {
                        if (((data[20 + 2 * bK] >> bitPos) & 1) == 1)
                        {
                            jsonFunction.partitions.Add(bitPos + 1);
                        }
                    }

                    json.remote.button.Add(jsonButton);
                    json.remote.button.Add(jsonFunction);
                }
            }

            // Restrição de Horário a acesso
            json.restriction = new JObject();
            // Hour and minute are separate bytes, padded to two digits, so 8 and 5 become "08:05".
            json.restriction.startTime = string.Format("{0:D2}:{1:D2}", data[39], data[40]);
            json.restriction.endTime = string.Format("{0:D2}:{1:D2}", data[41], data[42]);
            json.restriction.weekDays = new JArray();
            for (byte day = 0; day < 7; day++)
            {
                // Only the low seven bits of byte 43 are read. Bit n maps through DAYS_OF_WEEK key
                // 1<<n.
                if (((data[43] >> day) & 1) == 1)
                {
                    json.restriction.weekDays.Add(Const.DAYS_OF_WEEK[(byte)(1 << day)]);
                }
            }

            // The name is a 16-byte ASCII field at offset 23, with NUL padding trimmed from both
            // ends.
            json.nome = Encoding.ASCII.GetString(data, 23, 16).Trim('\0');

            return json;
        }

        public static JObject Set()
        {
            dynamic json = new JObject();
            json.cmd = "config_user_set";
            json.result = "ok";

            return json;
        }

        public static JObject Bind(Byte[] data)
        {
            dynamic json = new JObject();

            json.cmd = "config_user_bind";
            json.user = data[7] + 1;

            // A status of 0 means success. Any other value gives "erro" plus the one-based user
            // from byte 9 that already holds the binding.
            json.result = data[8] == 0 ? "ok" : "erro";

            if (data[8] > 0)
            {
                json.alreadyBindedAt = data[9] + 1;
            }

            return json;
        }

        public static JObject Reset()
        {
            dynamic json = new JObject();

            json.cmd = "config_user_reset";
            json.result = "ok";

            return json;
        }

        public static JObject ResetAll()
        {
            dynamic json = new JObject();

            json.cmd = "config_user_reset_all";
            json.result = "ok";

            return json;
        }

        public static JObject Process(Byte[] data)
        {
            // Subcommands not listed here, such as 0x03, fall through and return null.
            switch (data[1])
            {
                case 0x00:  //get
                    return Get(data);

                case 0x01:  // set
                    return Set();

                case 0x02:  // bind
                    return Bind(data);

                case 0x04:  // reset
                    return Reset();

                case 0x05:  // reset all
                    return ResetAll();
            }

            return null;
        }
    }
}
