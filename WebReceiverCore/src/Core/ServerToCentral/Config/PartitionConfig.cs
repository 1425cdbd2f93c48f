/*
 * Turns JSON partition-configuration requests into binary command frames and sends them to a
 * central. Process picks a handler from the request's cmd string. Get, ResetDefault and ResetAll
 * send a fixed 4-byte payload holding the partition index and password. Set builds a
 * variable-length payload in which a field mask tells which optional fields were appended. Every
 * handler uses command 129 with its own sub-code (0, 1, 4 or 5), copies the payload into the frame
 * from offset 7, and rethrows any failure as InvalidCommandException prefixed with its own name.
 */
using System;
using System.Linq;

using Newtonsoft.Json.Linq;

using Lorrevio.CommonLib;

using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    class PartitionConfig
    {
        /// <summary>
        /// Fixed payload offsets: partition index at 0, password from 1 to 3, field mask from 4 to
        /// 7.
        /// </summary>
        private const int POS_PART_ID = 0;
        private const int POS_USER_PASS = 1;
        private const int POS_MASK = 4;

        /// <summary>
        /// Set's optional fields start here, right after the 4-byte mask that begins at POS_MASK.
        /// </summary>
        private const int INIT_POS_CONFIG = 8;

        private const int SIZE_ZONE_ID = 1;
        private const int SIZE_USER_PASS = 3;
        private const int SIZE_MASK = 4;
        private const int SIZE_ENABLE = 1;
        private const int SIZE_ACCOUNT = 4;
        private const int SIZE_ENTRY_DELAY_1 = 2;
        private const int SIZE_ENTRY_DELAY_2 = 2;
        private const int SIZE_EXIT_DELAY = 2;
        private const int SIZE_INTELLIZONE_DELAY = 2;
        private const int SIZE_AUTO_ARM_START = 2;
        private const int SIZE_AUTO_ARM_TIME = 2;
        private const int SIZE_AUTO_ARM_STOP = 2;
        private const int SIZE_AUTO_ARM_PERIOD = 1;
        private const int SIZE_AUTO_ARM_TIME_MODE = 1;
        private const int SIZE_AUTO_ARM_IDLE_MODE = 1;
        private const int SIZE_AUTO_ARM_BIND_MODE = 1;
        private const int SIZE_AUTO_ARM_BIND_MASK = 1;
        private const int SIZE_NAME = 16;
        private const int SIZE_AUTO_BYPASS_ALARMS = 1;
        private const int SIZE_AUTO_ARM_TIME_WEEK_DAYS = 1;
        private const int SIZE_AUTO_ARM_IDLE_WEEK_DAYS = 1;
        private const int SIZE_AUTO_DISARM_TIME = 2;
        private const int SIZE_AUTO_DISARM_WEEK_DAYS = 1;

        private const byte BYPASSABLE = 0x01;
        private const byte INTELLIZONE = 0x02;
        private const byte FORCIBLE = 0x04;
        private const byte WIRE_ZONE = 0x08;
        private const byte ALARM_MODE = 0x10;
        private const byte TAMPER_BYPASS = 0x40;
        private const byte AUTO_BYPASS = 0x080;

        private const byte BYPASS_EXTERNAL = 0x01;
        private const byte BYPASS_INTERNAL = 0x02;
        private const byte CONTACT_TYPE = 0x04;

        /// <summary>
        /// One bit per optional field of Set. The bits run in the same order Set appends the
        /// fields, and all twenty fit in the 4-byte mask slot.
        /// </summary>
        private enum MASK
        {
            ENABLE = 0x0001,
            ACCOUNT = 0x0002,
            ENTRY_DELAY_1 = 0x0004,
            ENTRY_DELAY_2 = 0x0008,
            EXIT_DELAY = 0x0010,
            INTELLIZONE_DELAY = 0x0020,
            AUTO_ARM_TIME = 0x0040,
            AUTO_ARM_START = 0x0080,
            AUTO_ARM_STOP = 0x0100,
            AUTO_ARM_PERIOD = 0x0200,
            AUTO_ARM_TIME_MODE = 0x0400,
            AUTO_ARM_IDLE_MODE = 0x0800,
            AUTO_ARM_BIND_MODE = 0x1000,
            AUTO_ARM_BIND_MASK = 0x2000,
            NAME = 0x4000,
            AUTO_BYPASS_ALARMS = 0x8000,
            AUTO_ARM_TIME_WEEK_DAYS = 0x010000,
            AUTO_ARM_IDLE_WEEK_DAYS = 0x020000,
            AUTO_DISARM_TIME = 0x040000,
            AUTO_DISARM_WEEK_DAYS = 0x080000
        }

        public static void Get(Central central, dynamic json)
        {
            try
            {
                // The payload is the partition index followed by up to 3 password bytes. A decoded
                // password longer than 3 bytes makes Array.Copy throw, which surfaces as
                // InvalidCommandException.
                byte[] section = new byte[4];

                byte[] aux = Utils.HexToByteArray((string)json.password);
                Array.Copy(aux, 0, section, POS_USER_PASS, aux.Length);

                // Requests number partitions from 1, but the frame uses a zero-based index, so
                // partition 1 is sent as 0.
                section[POS_PART_ID] = (byte)(json.particao - 1);

                // The header builder gets the payload length, and the payload is then copied in
                // starting at offset 7 of the returned buffer.
                byte[] message = CoreUtils.CmdCabecalhoLorrevio(129, 0, section.Length, central);
                Array.Copy(section, 0, message, 7, section.Length);

                central.Send(message);
            }
            catch (Exception error)
            {
                throw new InvalidCommandException("PartitionConfig.Get(): " + error.Message);
            }
        }

        public static void Set(Central central, dynamic json)
        {
            try
            {
                // size is both the next write offset and, at the end, the payload length passed to
                // the header. It grows only when a field is written, so each field's position
                // depends on which earlier fields were present.
                int size = INIT_POS_CONFIG;

                // ConfigUtils is given POS_MASK, and HasField is called with each field's MASK bit
                // before the field is written.
                ConfigUtils section = new ConfigUtils(json, POS_MASK);

                byte[] passwordArray = Utils.HexToByteArray((string)json.password);
                section.SetArray(passwordArray, 0, POS_USER_PASS, passwordArray.Length);

                section.SetByte(POS_PART_ID, (byte)(int)(json.particao - 1));

                if (section.HasField("habilitada", (int)MASK.ENABLE))
                {
                    // Example: if habilitada is the only field, it lands at offset 8 and size ends
                    // at 9.
                    section.SetByte(size++, (byte)((json.habilitada == true) ? 1 : 0));
                }
                if (section.HasField("conta", (int)MASK.ACCOUNT))
                {
                    // Exactly four characters are taken from conta, one byte per character. Extra
                    // characters are ignored, and a shorter string throws an index error that is
                    // wrapped as InvalidCommandException.
                    for (int i = 0; i < SIZE_ACCOUNT; i++)
                    {
                        section.SetByte(size + i, (byte)((string)json.conta)[i]);
                    }
                    size += SIZE_ACCOUNT;
                }
                section.SetShort("delayEntrada1", (int)MASK.ENTRY_DELAY_1, ref size);
                section.SetShort("delayEntrada2", (int)MASK.ENTRY_DELAY_2, ref size);
                section.SetShort("delaySaida", (int)MASK.EXIT_DELAY, ref size);
                section.SetShort("delayIntellizona", (int)MASK.INTELLIZONE_DELAY, ref size);

                // Only the auto-arm fields that come before the name are written here. Its
                // week-day fields come after autoBypassAlarms in the layout, so autoArme is
                // checked again further down.
                if (json.ContainsKey("autoArme"))
                {
                    section.SetTime(json.autoArme, "horario", (int)MASK.AUTO_ARM_TIME, ref size);
                    section.SetTime(json.autoArme, "start", (int)MASK.AUTO_ARM_START, ref size);
                    section.SetTime(json.autoArme, "stop", (int)MASK.AUTO_ARM_STOP, ref size);
                    section.SetByte(json.autoArme, "periodo", (int)MASK.AUTO_ARM_PERIOD, ref size);
                    section.SetByte(json.autoArme, "timeArmMode", (int)MASK.AUTO_ARM_TIME_MODE, ref size, Const.AUTO_ARME);
                    section.SetByte(json.autoArme, "idleArmMode", (int)MASK.AUTO_ARM_IDLE_MODE, ref size, Const.AUTO_ARME);
                }

                if (json.ContainsKey("bind"))
                {
                    section.SetByte(json.bind, "mode", (int)MASK.AUTO_ARM_BIND_MODE, ref size, Const.BIND_MODE);
                    // All listed bind entries are ORed into one byte, with entry n setting bit
                    // n-1. For example, [1, 3] gives 0x01 | 0x04 = 0x05, and size then advances by
                    // one byte.
                    if (section.HasField(json.bind, "mask", (int)MASK.AUTO_ARM_BIND_MASK))
                    {
                        for (int i = 0; i < json.bind.mask.Count; i++)
                        {
                            section.SetByteOr(size, (byte)(1 << (int)(json.bind.mask[i] - 1)));
                        }
                        size++;
                    }
                }

                if (section.HasField("nome", (int)MASK.NAME))
                {
                    // The name takes a fixed 16-byte slot. Longer names are cut to 16 bytes, and
                    // shorter ones fill only part of the slot while size still advances by 16. For
                    // example, a 5-character name at offset 9 moves size to 25.
                    byte[] name = System.Text.Encoding.ASCII.GetBytes((string)json.nome);
                    section.SetArray(name, 0, size, ((name.Length > SIZE_NAME) ? SIZE_NAME : name.Length));
                    size += SIZE_NAME;
                }

                section.SetByte("autoBypassAlarms", (int)MASK.AUTO_BYPASS_ALARMS, ref size);

                if (json.ContainsKey("autoArme"))
                {
                    if (section.HasField(json.autoArme, "timeWeekDays", (int)MASK.AUTO_ARM_TIME_WEEK_DAYS))
                    {
                        for (int i = 0; i < json.autoArme.timeWeekDays.Count; i++)
                        {
                            // Each day name is looked up by value in Const.DAYS_OF_WEEK, and its
                            // key is ORed into a single byte. An unknown name makes First throw,
                            // which is reported as InvalidCommandException.
                            section.SetByteOr(size, Const.DAYS_OF_WEEK.First(v => (string)json.autoArme.timeWeekDays[i] == v.Value).Key);
                        }
                        size++;
                    }
                    if (section.HasField(json.autoArme, "idleWeekDays", (int)MASK.AUTO_ARM_IDLE_WEEK_DAYS))
                    {
                        for (int i = 0; i < json.autoArme.idleWeekDays.Count; i++)
                        {
                            section.SetByteOr(size, Const.DAYS_OF_WEEK.First(v => (string)json.autoArme.idleWeekDays[i] == v.Value).Key);
                        }
                        size++;
                    }
                }

                // The auto-disarm time and its week-day byte are the last fields in the layout,
                // matching the two highest MASK bits.
                if (json.ContainsKey("autoDesarme"))
                {
                    section.SetTime(json.autoDesarme, "horario", (int)MASK.AUTO_DISARM_TIME, ref size);

                    if (section.HasField(json.autoDesarme, "weekDays", (int)MASK.AUTO_DISARM_WEEK_DAYS))
                    {
                        for (int i = 0; i < json.autoDesarme.weekDays.Count; i++)
                        {
                            section.SetByteOr(size, Const.DAYS_OF_WEEK.First(v => (string)json.autoDesarme.weekDays[i] == v.Value).Key);
                        }
                        size++;
                    }
                }

                // Only the first size bytes of the section buffer are sent, so the payload length
                // follows the fields that were actually written.
                byte[] message = CoreUtils.CmdCabecalhoLorrevio(129, 1, size, central);
                Array.Copy(section.GetArray(), 0, message, 7, size);

                central.Send(message);
            }
            catch (Exception error)
            {
                throw new InvalidCommandException("PartitionConfig.Set(): " + error.Message);
            }
        }

        public static void ResetDefault(Central central, dynamic json)
        {
            try
            {
                // Same payload as Get; only the sub-code 4 in the header differs.
                byte[] section = new byte[4];

                byte[] aux = Utils.HexToByteArray((string)json.password);
                Array.Copy(aux, 0, section, POS_USER_PASS, aux.Length);

                section[POS_PART_ID] = (byte)(json.particao - 1);

                byte[] message = CoreUtils.CmdCabecalhoLorrevio(129, 4, section.Length, central);
                Array.Copy(section, 0, message, 7, section.Length);

                central.Send(message);
            }
            catch (Exception error)
            {
                throw new InvalidCommandException("PartitionConfig.ResetDefault(): " + error.Message);
            }
        }

        public static void ResetAll(Central central, dynamic json)
        {
            try
            {
                // No partition index is written, so byte 0 stays zero and the payload carries only
                // the password.
                byte[] section = new byte[4];

                byte[] aux = Utils.HexToByteArray((string)json.password);
                Array.Copy(aux, 0, section, POS_USER_PASS, aux.Length);

                byte[] message = CoreUtils.CmdCabecalhoLorrevio(129, 5, section.Length, central);
                Array.Copy(section, 0, message, 7, section.Length);

                central.Send(message);
            }
            catch (Exception error)
            {
                throw new InvalidCommandException("PartitionConfig.ResetAll(): " + error.Message);
            }
        }

        public static void Process(Central central, dynamic json)
        {
            // Exceptions thrown by the handlers already carry their method prefix. Any cmd other
            // than the four listed throws InvalidCommandException with no message, and nothing is
            // sent.
            switch ((string)json.cmd)
            {
                case "config_part_get":
                    Get(central, json);
                    break;

                case "config_part_set":
                    Set(central, json);
                    break;

                case "config_part_reset":
                    ResetDefault(central, json);
                    break;

                case "config_part_reset_all":
                    ResetAll(central, json);
                    break;

                default:
                    throw new InvalidCommandException();
            }
        }
    }
}
