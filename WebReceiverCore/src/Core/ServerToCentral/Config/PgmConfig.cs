/*
 * Turns a dynamic JSON request into a programmable output (PGM) configuration frame and sends it
 * to a central. Process picks Get, Set, ResetDefault or ResetAll from json.cmd. Each builder makes
 * a payload that holds the zero-based PGM index at offset 0 and the password bytes from offset 1.
 * It then takes a frame from CoreUtils.CmdCabecalhoLorrevio with command 131 and an operation
 * code, copies the payload in at POS_MSG_DATA and sends the frame. Any exception inside a builder
 * is rethrown as InvalidCommandException, with the method name put before the message.
 */
using System;
using Lorrevio.CommonLib;
using WebReceiverCore.Errors;
using System.Linq;


namespace WebReceiverCore.Core.ServerToCentral.Config
{
    internal class PgmConfig
    {
        /// <summary>
        /// Bit values that go to ConfigUtils with each field Set may write. The bit order matches
        /// the order in which Set appends fields after the mask.
        /// </summary>
        private enum MASK
        {
            CONTACT =               1 << 0,
            PULSE_DURATION =        1 << 1,
            EVENT_CODE =            1 << 2,
            ZONE_USER =             1 << 3,
            PARTITION =             1 << 4,
            ACTIVATION_MODE =       1 << 5,
            OPTIONS =               1 << 6,
            GEN_EVENT =             1 << 7,
            EVENT_CODE_2 =          1 << 8,
            ZONE_USER_2 =           1 << 9,
            PARTITION_2 =           1 << 10,
            ACTIVATION_MODE_2 =     1 << 11,
            ASSIGNED_BELL =         1 << 12
        }
        /// <summary>
        /// The derived offsets give the Set layout: PGM index at 0, password at 1 to 3, the 4-byte
        /// mask at POS_MASK = 1 + 3 = 4, and optional fields from INIT_POS_CONFIG = 4 + 4 = 8.
        /// </summary>
        private const int POS_PGM_ID = 0;
        private const int POS_USER_PASS = 1;
        private const int POS_MASK = POS_USER_PASS + SIZE_USER_PASS;
        private const int INIT_POS_CONFIG = POS_MASK + SIZE_MASK;
        private const int SIZE_PGM_ID = 1;
        private const int SIZE_USER_PASS = 3;
        private const int SIZE_MASK = 4;
        private const int SIZE_CONTACT = 1;
        private const int SIZE_PULSE_DURATION = 2;
        private const int SIZE_EVENT_CODE = 2;
        private const int SIZE_ZONE_USER = 2;
        private const int SIZE_PARTITION = 1;
        private const int SIZE_ACTIVATION_MODE = 1;
        private const int SIZE_OPTIONS = 1;        // mode e genEvent
        private const int SIZE_GEN_EVENT = 1;
        private const int SIZE_ASSIGNED_BELL = 1;

        private const byte FOLLOW_BELL = 0x01;

        private const int CMD_CONFIG_PGM = 131;
        private const int OP_GET = 0;
        private const int OP_SET = 1;
        private const int OP_RESET = 3;
        private const int OP_RESET_ALL = 4;
        /// <summary>
        /// The payload is copied into the header frame starting at this offset.
        /// </summary>
        private const int POS_MSG_DATA = 7;
        /// <summary>
        /// Bit ORed into the shared options byte when genEvent is true.
        /// </summary>
        private const byte OPTION_GEN_EVENT = 0x04;

        public static void Get(Central central, dynamic json)
        {
            try
            {
                // A fixed 4-byte payload. If the hex password decodes to more than three bytes,
                // Array.Copy throws, and that surfaces as InvalidCommandException.
                byte[] bytes = new byte[4];
                byte[] aux = Utils.HexToByteArray((string)json.password);
                Array.Copy(aux, 0, bytes, POS_USER_PASS, aux.Length);
                // The request numbers PGMs from 1 and the payload from 0, so pgm 1 is sent as 0.
                bytes[POS_PGM_ID] = (byte)(json.pgm - 1);

                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(CMD_CONFIG_PGM, OP_GET, bytes.Length, central);
                Array.Copy(bytes, 0, msg, POS_MSG_DATA, bytes.Length);

                central.Send(msg);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("PgmConfig.Get(): " + e.Message);
            }
        }

        /// <summary>
        /// Packs opMode and genEvent into one byte. opMode is found by searching Const.PGM_OPTIONS
        /// for an entry whose value equals the string, and that entry's key is used. An unknown
        /// string makes First throw. The byte is written, and pos advanced by one, only when at
        /// least one of the two fields is present.
        /// </summary>
        private static void SetModeOptions(Central central, dynamic json, ConfigUtils config, ref int pos)
        {
            bool hasFields = false;
            byte options = 0;

            if (config.HasField(json, "opMode", (int)MASK.OPTIONS))
            {
                options = (byte)Const.PGM_OPTIONS.First((v) => v.Value == (string)json["opMode"]).Key;
                hasFields = true;
            }

            if (config.HasField(json, "genEvent", (int)MASK.GEN_EVENT))
            {
                // If genEvent is present but false, the byte is still written, just without the
                // bit.
                if ((bool)json["genEvent"])
                {
                    options |= OPTION_GEN_EVENT;
                }
                hasFields = true;
            }

            if(hasFields)
            {
                config.SetByte(pos, options);
                ++pos;
            }
        }

        /// <summary>
        /// Fills a ConfigUtils buffer whose mask sits at POS_MASK. Writing starts at pos = 8, and
        /// each helper moves pos past what it wrote, so the final pos is the payload length. For
        /// example, with only contact given, pos goes from 8 to 9, and a 9-byte payload is sent.
        /// </summary>
        public static void Set(Central central, dynamic json)
        {
            try
            {
                ConfigUtils config = new ConfigUtils(json, POS_MASK);

                int pos = INIT_POS_CONFIG;
                byte[] aux = Utils.HexToByteArray((string)json.password);

                config.SetArray(aux, 0, POS_USER_PASS, aux.Length);
                config.SetByte(POS_PGM_ID, (byte)(json.pgm - 1));

                if(config.HasField("contact", (int)MASK.CONTACT))
                {
                    // "NF" is encoded as 1, and any other contact string as 0.
                    config.SetByte(pos, (byte)((string)json.contact == "NF" ? 1 : 0));
                    ++pos;
                }

                config.SetInt("pulseDuration", (int)MASK.PULSE_DURATION, ref pos);

                // The event1 fields are looked at only when an event1 object is present.
                if (json.ContainsKey("event1"))
                {
                    config.SetShort(json.event1, "eventCode", (int)MASK.EVENT_CODE, ref pos);

                    config.SetShort(json.event1, "zone", (int)MASK.ZONE_USER, ref pos);
                    config.SetByte(json.event1, "part", (int)MASK.PARTITION, ref pos);

                    config.SetByte(json.event1, "actMode", (int)MASK.ACTIVATION_MODE, ref pos, Const.PGM_ACTIVATION_MODE);
                }

                // The call order fixes the byte layout. The options byte falls after the event1
                // fields and before the event2 fields, so reordering these calls moves every later
                // field.
                SetModeOptions(central, json, config, ref pos);

                if (json.ContainsKey("event2"))
                {
                    config.SetShort(json.event2, "eventCode", (int)MASK.EVENT_CODE_2, ref pos);

                    config.SetShort(json.event2, "zone", (int)MASK.ZONE_USER_2, ref pos);
                    config.SetByte(json.event2, "part", (int)MASK.PARTITION_2, ref pos);

                    config.SetByte(json.event2, "actMode", (int)MASK.ACTIVATION_MODE_2, ref pos, (Const.PGM_ACTIVATION_MODE));
                }

                // The assignTo value is mapped through Const.PGM_ASSIGN before it is written.
                config.SetByte<int>("assignTo", (int)MASK.ASSIGNED_BELL, ref pos, (Const.PGM_ASSIGN));

                // pos now equals the number of payload bytes written, and it becomes the length
                // given to the header builder.
                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(CMD_CONFIG_PGM, OP_SET, pos, central);

                Array.Copy(config.GetArray(), 0, msg, POS_MSG_DATA, pos);
                
                central.Send(msg);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("PgmConfig.Set(): " + e.Message);
            }
        }

        /// <summary>
        /// Builds the same payload as Get, but sends it with the reset operation for a single PGM.
        /// </summary>
        public static void ResetDefault(Central central, dynamic json)
        {
            try
            {
                byte[] bytes = new byte[4];
                byte[] aux = Utils.HexToByteArray((string)json.password);
                Array.Copy(aux, 0, bytes, POS_USER_PASS, aux.Length);
                bytes[POS_PGM_ID] = (byte)(json.pgm - 1);

                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(CMD_CONFIG_PGM, OP_RESET, bytes.Length, central);
                Array.Copy(bytes, 0, msg, POS_MSG_DATA, bytes.Length);

                central.Send(msg);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("PgmConfig.Reset(): " + e.Message);
            }
        }

        /// <summary>
        /// Sets no PGM index, so byte 0 stays zero. Only the password and the reset-all operation
        /// are sent.
        /// </summary>
        public static void ResetAll(Central central, dynamic json)
        {
            try
            {
                byte[] bytes = new byte[4];
                byte[] aux = Utils.HexToByteArray((string)json.password);
                Array.Copy(aux, 0, bytes, POS_USER_PASS, aux.Length);

                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(CMD_CONFIG_PGM, OP_RESET_ALL, bytes.Length, central);
                Array.Copy(bytes, 0, msg, POS_MSG_DATA, bytes.Length);

                central.Send(msg);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("PgmConfig.ResetAll(): " + e.Message);
            }
        }

        /// <summary>
        /// Any other cmd value throws InvalidCommandException. Exceptions from the builders pass
        /// through unchanged.
        /// </summary>
        public static void Process(Central central, dynamic json)
        {
            switch ((string)json.cmd)
            {
                case "config_pgm_get":
                    Get(central, json);
                    break;
                case "config_pgm_set":
                    Set(central, json);
                    break;
                case "config_pgm_reset":
                    ResetDefault(central, json);
                    break;
                case "config_pgm_reset_all":
                    ResetAll(central, json);
                    break;
                default: throw new InvalidCommandException();
            }
        }
    }
}
