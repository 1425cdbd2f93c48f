/*
 * Turns a JSON user command into a binary user-configuration frame and sends it to the `Central`.
 * `Process` picks the handler from `json.cmd`. `Get`, `Bind` and `ResetDefault` send only the user
 * id and password. `Set`, `Unbind` and `SetBind` build a larger payload through a `ConfigUtils`
 * buffer: the user id and password, then a 4-byte field mask, then the present fields packed back
 * to back from offset 8. Every handler copies its payload to offset 7 of a frame from `CoreUtils`,
 * and each error is rethrown as `InvalidCommandException`.
 */
using Lorrevio.CommonLib;
using System;
using System.Linq;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    class UserConfig
    {
        /// <summary>
        /// Fixed payload header: byte 0 holds the user id, bytes 1 to 3 the 3-byte password, bytes
        /// 4 to 7 the field mask.
        /// </summary>
        private const int POS_USER_ID = 0;
        private const int POS_USER_PASS = 1;
        private const int POS_MASK = 4;
        /// <summary>
        /// Variable fields start at offset 8, right after the 4-byte mask; `pos` begins here and
        /// ends as the payload length.
        /// </summary>
        private const int INIT_POS_CONFIG = POS_MASK + 4;

        private const int SIZE_USER_ID = 1;
        private const int SIZE_USER_PASS = 3;
        private const int SIZE_MASK = 4;
        private const int SIZE_PARTITIONS = 2;
        private const int SIZE_PERMISSION = 1;
        private const int SIZE_PRIVILEGE_NIBBLE = 1;
        private const int SIZE_REMOTE_TYPE_NIBBLE = 1;
        private const int SIZE_REMOTE_ID = 4;
        private const int SIZE_PASSWORD = 3;
        private const int SIZE_BUTTON_FUNC = 1;
        private const int SIZE_BUTTON_MASK = 1;
        private const int SIZE_BUTTON_PARTITION = 1;
        private const int SIZE_NAME = 16;
        private const int SIZE_START_TIME = 2;
        private const int SIZE_END_TIME = 2;
        private const int SIZE_WEEKDAYS = 1;
        private const int SIZE_PERMISSION2 = 1;

        /// <summary>
        /// `Set` writes the fields it finds in the same order as these bits rise, except the remote
        /// type and id, which only `Unbind` and `SetBind` write.
        /// </summary>
        private enum MASK
        {
            PARTITIONS = 1 << 0,
            PERMISSION = 1 << 1,
            PRIVILEGE = 1 << 2,
            REMOTE_TYPE = 1 << 3,
            REMOTE_ID = 1 << 4,
            PASSWORD = 1 << 5,
            /// <summary>
            /// The four button bits of each kind are consecutive, so `B0_FUNC &lt;&lt; id` selects
            /// a button's bit; for id 2 this gives `1 &lt;&lt; 8`, which is `B2_FUNC`.
            /// </summary>
            B0_FUNC = 1 << 6,
            B1_FUNC = 1 << 7,
            B2_FUNC = 1 << 8,
            B3_FUNC = 1 << 9,
            B0_PART = 1 << 10,
            B1_PART = 1 << 11,
            B2_PART = 1 << 12,
            B3_PART = 1 << 13,
            NAME = 1 << 14,
            START_TIME = 1 << 15,
            END_TIME = 1 << 16,
            WEEKDAYS = 1 << 17,
            PERMISSION2 = 1 << 18,
        }
        
        /// <summary>
        /// Writes only the optional blocks whose `HasField` call returns true, each at the running
        /// `pos`, so a block's offset depends on which blocks came before it. `pos` then doubles as
        /// the payload length given to the header builder.
        /// </summary>
        public static void Set(Central central, dynamic json)
        {
            try {
                // The buffer is given the JSON and the mask offset, and each `HasField` call is
                // given one `MASK` bit.
                var util = new ConfigUtils(json, POS_MASK);
                var pos = INIT_POS_CONFIG;

                // The JSON user number is 1-based and the device byte is 0-based, so user 1 is
                // sent as 0.
                util.SetByte(POS_USER_ID, (byte)(int)(json.user - 1));
                var pass = Utils.HexToByteArray(json.password);
                util.SetArray(pass, 0, POS_USER_PASS, pass.Length);

                if (util.HasField("partitions", (int)MASK.PARTITIONS))
                {
                    // The block is `0xff` followed by a bitmask in which partition n sets bit n-1;
                    // for example, partitions `[1,3]` give `0xff 0x05`.
                    var partitionsByte = new byte[SIZE_PARTITIONS];
                    for(int i = 0; i < (int)json.partitions.Count; i++)
                    {
                        partitionsByte[1] |= (byte)(1 << (int)(json.partitions[i] - 1));
                    }
                    partitionsByte[0] = 0xff;
                    util.SetArray(partitionsByte, 0, pos, partitionsByte.Length);
                    pos += SIZE_PARTITIONS;
                }

                if (util.HasField("permissions", (int)MASK.PERMISSION))
                {
                    byte permissions = 0x00;
                    for (int i = 0; i < (int)json.permissions.Count; i++)
                    {
                        // Each name is looked up by value in `Const.PERMISSION_MASK` and its key
                        // is ORed in. An unknown name makes `First` throw, which the outer catch
                        // turns into `InvalidCommandException`.
                        permissions |= Const.PERMISSION_MASK.First(v => (string)v.Value == (string)json.permissions[i]).Key;
                    }
                    util.SetByte(pos, permissions);
                    pos += SIZE_PERMISSION;
                }

                if (util.HasField("privilege", (int)MASK.PRIVILEGE))
                {
                    // Only the low nibble of the looked-up privilege key is kept, but it still
                    // takes up a whole byte.
                    byte privilege = (byte)(Const.USER_PRIVILEGE.First(v => (string)v.Value == (string)json.privilege).Key & 0x0f);
                    util.SetByte(pos, privilege);
                    pos += SIZE_PRIVILEGE_NIBBLE;
                }

                if (util.HasField("userPassword", (int)MASK.PASSWORD))
                {
                    string userPassword = json.userPassword;
                    if(userPassword.Length == 4)
                    {
                        userPassword += "FF";
                    }
                    // Any other length sends nothing and is refused like a bad command.
                    if (userPassword.Length != 6) throw new InvalidCommandException("userPassword: " + userPassword.Length + " digits");
                    var nPassword = Utils.HexToByteArray(userPassword);
                    util.SetArray(nPassword, 0, pos, nPassword.Length);
                    pos += SIZE_PASSWORD;
                }

                // Button data is collected first and written afterwards: function bytes come
                // first, then partition blocks. Both follow button id order, whatever the order of
                // the JSON array.
                if (json.ContainsKey("remote"))
                {
                    // One flag for each function byte, marking whether that byte holds at least
                    // one button's function and so must be written.
                    var buttonPermissions = new bool[SIZE_PARTITIONS];
                    var buttonFunction = new byte[2];

                    // One entry per button id 0 to 3. An id outside that range throws an index
                    // error, which the catch turns into `InvalidCommandException`.
                    var remoteButtonMask = new bool[SIZE_REMOTE_ID];
                    var remoteButtonPartitionsBytes = new byte[SIZE_REMOTE_ID];
                    for (int i = 0; i < (int)json.remote.Count; i++)
                    {
                        var idCount = (int)json.remote[i].id;

                        if (util.HasField(json.remote[i], "function", (int)MASK.B0_FUNC << idCount))
                        {

                            // Two buttons share a function byte: the even id takes the low nibble
                            // and the odd id takes the high nibble. For example, id 3 with
                            // function key 2 puts `0x20` into byte 1.
                            buttonPermissions[idCount / 2] = true;
                            var buttonOperation = (byte)Const.FUNC_CR_BUTTON.First(v => (string)v.Value == (string)json.remote[i].function).Key;
                            buttonOperation <<= 4 * (idCount % 2);
                            buttonFunction[idCount / 2] |= buttonOperation;
                        }

                        if (util.HasField(json.remote[i], "partitions", (int)MASK.B0_PART << idCount))
                        {
                            remoteButtonMask[idCount] = true;
                            for (int j = 0; j < json.remote[i].partitions.Count; j++)
                            {
                                // As with user partitions, partition n sets bit n-1 of this
                                // button's mask.
                                remoteButtonPartitionsBytes[idCount] |= (byte)(1 << (int)(json.remote[i].partitions[j] - 1));
                            }
                        }
                    }

                    // Only function bytes that have a flagged button are emitted. With buttons 2
                    // and 3 only, a single byte is written.
                    for(int i = 0; i < buttonFunction.Length; i++)
                    {
                        if (buttonPermissions[i])
                        {
                            util.SetByte(pos, buttonFunction[i]);
                            pos++;
                        }
                    }

                    var nPartitions = new byte[2];
                    nPartitions[0] = 0xff;
                    // Each button with "partitions" (its B(n)_PART mask bit set) gets a two-byte
                    // partition block: 0xff, then its bitmask.
                    for (int i = 0; i < remoteButtonPartitionsBytes.Length; i++)
                    {
                        if (remoteButtonMask[i])
                        {
                            nPartitions[1] = remoteButtonPartitionsBytes[i];
                            util.SetArray(nPartitions,0 ,pos, nPartitions.Length);
                            pos += SIZE_PARTITIONS;
                        }
                    }
                }

                // The name is ASCII-encoded and cut to 16 bytes. `pos` always moves the full 16
                // bytes, so shorter names keep later fields in place.
                if (util.HasField("nome", (int)MASK.NAME))
                {
                    var name = System.Text.Encoding.ASCII.GetBytes((string)json.nome);
                    util.SetArray(name, 0, pos, name.Length > SIZE_NAME ? SIZE_NAME : name.Length);
                    pos += SIZE_NAME;
                }

                if (json.ContainsKey("restriction"))
                {
                    // `SetTime` takes `pos` by reference, so it can move the offset forward for
                    // each time it writes.
                    util.SetTime(json.restriction, "startTime", (int)MASK.START_TIME, ref pos);
                    util.SetTime(json.restriction, "endTime", (int)MASK.END_TIME, ref pos);
                    if (util.HasField(json.restriction, "weekDays", (int)MASK.WEEKDAYS))
                    {
                        for(int i = 0; i < json.restriction.weekDays.Count; i++)
                        {
                            // All selected weekdays are ORed into the single byte at `pos`, and
                            // `pos` then moves forward only once, after the loop.
                            util.SetByteOr(pos,Const.DAYS_OF_WEEK.First(v => (string)v.Value == (string)json.restriction.weekDays[i]).Key);
                        }
                        pos++;
                    }
                }

                if (util.HasField("permissions2", (int)MASK.PERMISSION2))
                {
                    byte permissions2 = 0x00;
                    for (int i = 0; i < (int)json.permissions2.Count; i++)
                    {
                        permissions2 |= Const.PERMISSION2_MASK.First(v => (string)v.Value == (string)json.permissions2[i]).Key;
                    }
                    util.SetByte(pos, permissions2);
                    pos += SIZE_PERMISSION2;
                }

                // The header is built for `pos` payload bytes, and the payload goes in at offset 7
                // of the frame; this offset is shared by every handler here.
                var cmd = CoreUtils.CmdCabecalhoLorrevio(0x82, 0x01, pos, central);
                Array.Copy(util.GetArray(), 0, cmd, 7, pos);
                central.Send(cmd);

            }catch(Exception e)
            {
                // Any failure, including a lookup miss or a bad JSON member, is reported as
                // `InvalidCommandException` with the method name prefixed.
                throw new InvalidCommandException("UserConfig.Set(): " + e.Message);
            }
        }

        /// <summary>
        /// Reads a user's configuration with subcommand `0x00`. The payload is only 4 bytes: the
        /// user id and the password.
        /// </summary>
        public static void Get(Central central, dynamic json)
        {
            try
            {
                var cmdByte = new byte[4];

                var pass = Utils.HexToByteArray(json.password);
                Array.Copy(pass, 0, cmdByte, POS_USER_PASS, pass.Length);

                cmdByte[POS_USER_ID] = (byte)(json.user - 1);

                var cmd = CoreUtils.CmdCabecalhoLorrevio(0x82, 0x00, cmdByte.Length, central);
                Array.Copy(cmdByte, 0, cmd, 7, cmdByte.Length);
                central.Send(cmd);
            }
            catch(Exception e)
            {
                throw new InvalidCommandException("UserConfig.Get(): " + e.Message);
            }
           
        }

        /// <summary>
        /// Clears the remote tied to a user. It sets the `REMOTE_TYPE` and `REMOTE_ID` mask bits,
        /// then writes a zero type byte and three zero id bytes, so the payload ends at offset 12.
        /// </summary>
        public static void Unbind(Central central, dynamic json)
        {
            try
            {
                var util = new ConfigUtils(json, POS_MASK);
                var pos = INIT_POS_CONFIG;

                var pass = Utils.HexToByteArray(json.password);
                util.SetArray(pass, 0, POS_USER_PASS, pass.Length);

                util.SetByte(POS_USER_ID, (byte)((int)json.user - 1));

                util.SetMask((int)MASK.REMOTE_TYPE);

                util.SetByte(pos,0x00); // 1 byte - vazio
                pos++; 

                // Three zero bytes stand in the remote id slot.
                byte[] remoteConfigs = new byte[3];
                util.SetMask((int)MASK.REMOTE_ID);
                util.SetArray(remoteConfigs, 0, pos, remoteConfigs.Length);
                pos += remoteConfigs.Length;

                var cmd = CoreUtils.CmdCabecalhoLorrevio(0x82, 0x01, pos, central);
                Array.Copy(util.GetArray(), 0, cmd, 7, pos);
                central.Send(cmd);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("UserConfig.Unbind(): " + e.Message);
            }
        }

        /// <summary>
        /// Ties a remote to a user. The layout matches `Unbind`, but it carries a real type byte
        /// and a 3-byte id.
        /// </summary>
        public static void SetBind(Central central, dynamic json)
        {
            try
            {
                var util = new ConfigUtils(json, POS_MASK);
                var pos = INIT_POS_CONFIG;

                var pass = Utils.HexToByteArray(json.password);
                util.SetArray(pass, 0, POS_USER_PASS, pass.Length);

                util.SetByte(POS_USER_ID, (byte)((int)json.user - 1));

                util.SetMask((int)MASK.REMOTE_TYPE);

                byte remoteConfigs = 0x00;
                // The sensor type string picks the type byte. Any other string throws, and the
                // catch below rewraps that exception.
                switch ((string)json.tipoSensor)
                {
                    case "remote915":
                        remoteConfigs = 0x20;
                        break;
                    case "remote433":
                        remoteConfigs = 0x40;
                        break;
                    case "remote433rad":
                        remoteConfigs = 0x70;
                        break;
                    default:
                        throw new InvalidCommandException("UserConfig.SetBind(): ");
                }

                util.SetByte(pos, remoteConfigs);
                pos++;

                int remoteId = Convert.ToInt32(json.sensorId);
                // The id is sent in little-endian order, lowest byte first; for example,
                // `0x123456` is sent as `0x56 0x34 0x12`. Bits above 24 are dropped.
                byte[] remoteIdBytes = { (byte)(remoteId & 0x00ff), (byte)(remoteId >> 8), (byte)(remoteId >> 16) };
                util.SetMask((int)MASK.REMOTE_ID);
                util.SetArray(remoteIdBytes, 0, pos, remoteIdBytes.Length);
                pos += remoteIdBytes.Length;


                var cmd = CoreUtils.CmdCabecalhoLorrevio(0x82, 0x01, pos, central);
                Array.Copy(util.GetArray(), 0, cmd, 7, pos);
                central.Send(cmd);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("UserConfig.Unbind(): " + e.Message);
            }
        }
        /// <summary>
        /// Same 4-byte payload as `Get`, sent with subcommand `0x02`.
        /// </summary>
        public static void Bind(Central central, dynamic json)
        {
            try
            {
                var cmdByte = new byte[4];

                var pass = Utils.HexToByteArray(json.password);
                Array.Copy(pass, 0, cmdByte, POS_USER_PASS, pass.Length);

                cmdByte[POS_USER_ID] = (byte)(json.user - 1);

                var cmd = CoreUtils.CmdCabecalhoLorrevio(0x82, 0x02, cmdByte.Length, central);
                Array.Copy(cmdByte, 0, cmd, 7, cmdByte.Length);
                central.Send(cmd);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("UserConfig.Bind(): " + e.Message);
            }

        }

        /// <summary>
        /// Same 4-byte payload as `Get`, sent with subcommand `0x04`.
        /// </summary>
        public static void ResetDefault(Central central, dynamic json)
        {
            try
            {
                var cmdByte = new byte[4];

                var pass = Utils.HexToByteArray(json.password);
                Array.Copy(pass, 0, cmdByte, POS_USER_PASS, pass.Length);

                cmdByte[POS_USER_ID] = (byte)(json.user - 1);

                var cmd = CoreUtils.CmdCabecalhoLorrevio(0x82, 0x04, cmdByte.Length, central);
                Array.Copy(cmdByte, 0, cmd, 7, cmdByte.Length);
                central.Send(cmd);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("User.ResetDefault(): " + e.Message);
            }

        }

        /// <summary>
        /// Sends each supported command string to its handler. Exceptions from the handlers pass
        /// through unchanged.
        /// </summary>
        public static void Process(Central central, dynamic json)
        {
            switch ((string)json.cmd)
            {
                case "config_user_get":
                    UserConfig.Get(central, json);
                    break;
                case "config_user_set":
                    UserConfig.Set(central, json);
                    break;

                case "config_user_bind":
                    UserConfig.Bind(central, json);
                    break;

                case "config_user_unbind":
                    UserConfig.Unbind(central, json);
                    break;

                case "config_user_setbind":
                    UserConfig.SetBind(central, json);
                    break;

                case "config_user_reset":
                    UserConfig.ResetDefault(central, json);
                    break;
                default:
                    // An unknown or missing `cmd` value throws `InvalidCommandException` without a
                    // message, and nothing is sent.
                    throw new InvalidCommandException();
            }

        }
    }
}
