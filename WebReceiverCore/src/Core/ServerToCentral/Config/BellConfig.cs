/*
 * Turns JSON bell commands into byte payloads and sends them to the central. Process picks a
 * builder from json.cmd. Each builder puts the zero-based bell index at byte 0 and the hex
 * password at bytes 1 to 3, frames the payload with CmdCabecalhoLorrevio and sends it with
 * central.Send. Get, Bind and both resets send a fixed 4-byte payload. Set, Unbind and SetBind
 * build a variable-length payload through ConfigUtils, starting optional fields at byte 8. Any
 * failure is rethrown as InvalidCommandException prefixed with the method name.
 */
using Newtonsoft.Json;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    /// <summary>
    /// Builds the payloads of command 0x8B, where the second byte passed to CmdCabecalhoLorrevio
    /// picks the operation: 0x00 reads, 0x01 writes fields, 0x02 binds, 0x04 resets one bell and
    /// 0x05 resets all. Each payload is copied at index 7 of the array that call returns, after its
    /// 7 header bytes.
    /// </summary>
    internal class BellConfig
    {
        /// <summary>
        /// Flag values passed to ConfigUtils as each field's mask bit. The first five option flags
        /// also serve as the bits of the options byte that SetBellOptions writes.
        /// </summary>
        private enum MASK
        {
            ENABLE           = 1,
            ARMDISARMBEEP    = 2,
            SUPERVISIONALARM = 4,
            EMBEDDEDENABLE   = 8,
            PRIORITY         = 16,
            DEVICE_ID        = 32,
            PARTITION        = 64,
            GROUPPRIORITY    = 128
        }
        /// <summary>
        /// Payload layout: byte 0 holds the bell index, bytes 1 to 3 the password and bytes 4 to 7
        /// the mask. Variable fields start at INIT_POS_CONFIG, which is POS_MASK plus SIZE_MASK.
        /// </summary>
        private const int POS_BELL_ID   = 0;
        private const int POS_USER_PASS = 1;
        private const int POS_MASK      = 4;

        private const int INIT_POS_CONFIG   = 8;

        private const int SIZE_BELL_ID   = 1;
        private const int SIZE_USER_PASS = 3;
        private const int SIZE_MASK      = 4;
        private const int SIZE_OPTIONS   = 1;
        private const int SIZE_DEVICE_ID = 3;
        private const int SIZE_PARTITION = 1;

        private const int SIZE_GROUPPRIORITY = 2;

        /// <summary>
        /// Packs the boolean options that appear in the JSON into one byte at pos and advances pos
        /// by one. If none of the five fields is present, nothing is written and pos stays put, so
        /// later fields move up a byte.
        /// </summary>
        private static void SetBellOptions(ConfigUtils config, ref int pos)
        {
            bool setOptions = false;
            byte options = 0;
            if (config.HasField("enable", (int)MASK.ENABLE))
            {
                // A present field that is false still counts as set, but it leaves its bit at 0.
                // For example, enable true and beep false give options 0x01 and still write the
                // byte.
                options |= config.GetJson().enable == true ? (byte)MASK.ENABLE : (byte)0;
                setOptions = true;
            }
            if (config.HasField("beep", (int)MASK.ARMDISARMBEEP))
            {
                options |= config.GetJson().beep == true ? (byte)MASK.ARMDISARMBEEP : (byte)0;
                setOptions = true;
            }
            if (config.HasField("supervision", (int)MASK.SUPERVISIONALARM))
            {
                options |= config.GetJson().supervision == true ? (byte)MASK.SUPERVISIONALARM : (byte)0;
                setOptions = true;
            }
            if (config.HasField("onboardPrio", (int)MASK.PRIORITY))
            {
                options |= config.GetJson().onboardPrio == true ? (byte)MASK.PRIORITY : (byte)0;
                setOptions = true;
            }

            if (config.HasField("embeddedEnabled", (int)MASK.EMBEDDEDENABLE))
            {
                options |= config.GetJson().embeddedEnabled == true ? (byte)MASK.EMBEDDEDENABLE : (byte)0;
                setOptions = true;
            }

            // setOptions, not options != 0, decides the write, so an all-false set still sends a
            // zero byte that clears those options.
            if (setOptions)
            {
                config.SetByte(pos, options);
                pos++;
            }  
        }

        /// <summary>
        /// Read request. The 4-byte payload carries only the bell index and the password.
        /// </summary>
        public static void Get(Central central, dynamic json)
        {
            try
            {
                byte[] cmdGetConfig = new byte[4];

                // The password is copied into a 3-byte slot. If it decodes to more than 3 bytes,
                // Array.Copy throws and the catch below reports the error. If it is shorter, the
                // remaining bytes stay zero.
                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray(json.password);
                System.Array.Copy(password, 0, cmdGetConfig, POS_USER_PASS, password.Length);

                // JSON bells are numbered from 1 and the wire uses 0. Bell 1 becomes byte 0, and
                // bell 0 wraps to 255 in the unchecked cast.
                cmdGetConfig[POS_BELL_ID] = ((byte)(json.bell - 1));

                byte[] send = CoreUtils.CmdCabecalhoLorrevio(0x8B, 0x00, cmdGetConfig.Length, central);
                // The header takes the first 7 bytes of the array, so the payload goes at index 7.
                System.Array.Copy(cmdGetConfig, 0, send, 7, cmdGetConfig.Length);

                central.Send(send);
            }
            catch (System.Exception error)
            {
                // Only the inner message is kept, not the original exception or its stack.
                throw new InvalidCommandException($"BellConfig.Get(): { error.Message }");
            }
        }

        /// <summary>
        /// Write request carrying only the fields present in the JSON, after the fixed 8-byte
        /// prefix.
        /// </summary>
        public static void Set(Central central, dynamic json)
        {
            try
            {
                ConfigUtils cmdSetConfig = new ConfigUtils(json, SIZE_BELL_ID + SIZE_USER_PASS);

                int pos = INIT_POS_CONFIG;

                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray(json.password);
                cmdSetConfig.SetArray(password, 0, POS_USER_PASS, password.Length);

                cmdSetConfig.SetByte(POS_BELL_ID, (byte)((int)json.bell - 1));

                // Options must come before partition, because the order of the bytes after byte 8
                // follows the order of these calls.
                SetBellOptions(cmdSetConfig, ref pos);

                if (cmdSetConfig.HasField("partition", (int)MASK.PARTITION))
                {
                    cmdSetConfig.SetByte(pos, (byte)json.partition);
                    pos += SIZE_PARTITION;
                }

                // pos counts every byte from index 0, so it is the full payload length. With
                // options and partition present it is 8 + 1 + 1 = 10, and with neither it stays 8.
                byte[] send = CoreUtils.CmdCabecalhoLorrevio(0x8B, 0x01, pos, central);
                System.Array.Copy(cmdSetConfig.GetArray(), 0, send, 7, pos);

                central.Send(send);
            }
            catch (System.Exception error)
            {
                throw new InvalidCommandException($"BellConfig.Set(): { error.Message }");
            }
        }

        /// <summary>
        /// Sent as a write (0x01) with the device-ID flag set and its 3 bytes left zero-filled,
        /// giving an 11-byte payload.
        /// </summary>
        public static void Unbind(Central central, dynamic json)
        {
            try
            {
                ConfigUtils bindConfig = new ConfigUtils(json, SIZE_BELL_ID + SIZE_USER_PASS);

                int pos = INIT_POS_CONFIG;

                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray(json.password);
                bindConfig.SetArray(password, 0, POS_USER_PASS, password.Length);

                bindConfig.SetByte(POS_BELL_ID, (byte)((int)json.bell - 1));

                byte[] deviceID = new byte[SIZE_DEVICE_ID];
                bindConfig.SetMask((byte)MASK.DEVICE_ID);

                bindConfig.SetArray(deviceID, 0, pos, deviceID.Length);
                pos += deviceID.Length;

                byte[] send = CoreUtils.CmdCabecalhoLorrevio(0x8B, 0x01, pos, central);
                System.Array.Copy(bindConfig.GetArray(), 0, send, 7, pos);

                central.Send(send);
            }
            catch (System.Exception error)
            {
                throw new InvalidCommandException($"BellConfig.Unbind(): { error.Message }");
            }
        }

        /// <summary>
        /// Bind operation 0x02, with the same 4-byte layout as Get.
        /// </summary>
        public static void Bind(Central central, dynamic json)
        {
            try
            {
                byte[] cmdBind = new byte[4];

                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray(json.password);
                System.Array.Copy(password, 0, cmdBind, POS_USER_PASS, password.Length);

                cmdBind[POS_BELL_ID] = ((byte)(json.bell - 1));

                byte[] send = CoreUtils.CmdCabecalhoLorrevio(0x8B, 0x02, cmdBind.Length, central);
                System.Array.Copy(cmdBind, 0, send, 7, cmdBind.Length);

                central.Send(send);
            }
            catch (System.Exception error)
            {
                throw new InvalidCommandException($"BellConfig.Bind(): { error.Message }");
            }
        }

        /// <summary>
        /// Like Unbind, but it writes json.deviceID. The payload is always 11 bytes.
        /// </summary>
        public static void SetBind(Central central, dynamic json)
        {
            try
            {
                ConfigUtils bindConfig = new ConfigUtils(json, SIZE_BELL_ID + SIZE_USER_PASS);

                int pos = INIT_POS_CONFIG;

                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray(json.password);
                bindConfig.SetArray(password, 0, POS_USER_PASS, password.Length);

                bindConfig.SetByte(POS_BELL_ID, (byte)((int)json.bell - 1));

                // The ID is stored low byte first in 3 bytes. For example, 0x123456 is sent as 56
                // 34 12, and bits above the 24th are dropped.
                int id = System.Convert.ToInt32(json.deviceID);
                byte[] deviceID = new byte[SIZE_DEVICE_ID];
                deviceID[0] = (byte)((id >> 0) & 0xFF);
                deviceID[1] = (byte)((id >> 8) & 0xFF);
                deviceID[2] = (byte)((id >> 16) & 0xFF);
                bindConfig.SetMask((byte)MASK.DEVICE_ID);

                bindConfig.SetArray(deviceID, 0, pos, deviceID.Length);
                pos += deviceID.Length;

                byte[] send = CoreUtils.CmdCabecalhoLorrevio(0x8B, 0x01, pos, central);
                System.Array.Copy(bindConfig.GetArray(), 0, send, 7, pos);

                central.Send(send);
            }
            catch (System.Exception error)
            {
                throw new InvalidCommandException($"BellConfig.SetBind(): { error.Message }");
            }
        }

        /// <summary>
        /// Resets one bell using operation 0x04, with the same 4-byte layout as Get.
        /// </summary>
        public static void ResetDefault(Central central, dynamic json)
        {
            try
            {
                byte[] cmdResetDefault = new byte[4];

                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray(json.password);
                System.Array.Copy(password, 0, cmdResetDefault, POS_USER_PASS, password.Length);

                cmdResetDefault[POS_BELL_ID] = (byte)(json.bell - 1);

                byte[] send = CoreUtils.CmdCabecalhoLorrevio(0x8B, 0x04, cmdResetDefault.Length, central);
                System.Array.Copy(cmdResetDefault, 0, send, 7, cmdResetDefault.Length);

                central.Send(send);
            }
            catch (System.Exception error)
            {
                throw new InvalidCommandException($"BellConfig.ResetDefault(): { error.Message }");
            }
        }

        /// <summary>
        /// Reset of all bells (0x05) that sets no bell index, so byte 0 stays zero while the
        /// payload keeps its 4-byte size.
        /// </summary>
        public static void ResetAll(Central central, dynamic json)
        {
            try
            {
                byte[] cmdResetDefault = new byte[4];

                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray(json.password);
                System.Array.Copy(password, 0, cmdResetDefault, POS_USER_PASS, password.Length);

                byte[] send = CoreUtils.CmdCabecalhoLorrevio(0x8B, 0x05, cmdResetDefault.Length, central);
                System.Array.Copy(cmdResetDefault, 0, send, 7, cmdResetDefault.Length);

                central.Send(send);
            }
            catch (System.Exception error)
            {
                throw new InvalidCommandException($"BellConfig.ResetAll(): { error.Message }");
            }
        }

        /// <summary>
        /// Dispatches on json.cmd. A missing or null cmd also reaches the default branch.
        /// </summary>
        public static void Process(Central central, dynamic json)
        {
            switch ((string)json.cmd)
            {
                case "config_bell_get":
                    Get(central, json);
                    break;
                case "config_bell_set":
                    Set(central, json);
                    break;
                case "config_bell_bind":
                    Bind(central, json);
                    break;
                case "config_bell_unbind":
                    Unbind(central, json);
                    break;
                case "config_bell_setbind":
                    SetBind(central, json);
                    break;
                case "config_bell_reset":
                    ResetDefault(central, json);
                    break;
                case "config_bell_reset_all":
                    ResetAll(central, json);
                    break;
                // Unknown commands throw without a message, and no method is called.
                default:
                    throw new InvalidCommandException();
            }
        }
    }
}
