/*
 * Turns JSON commands into 0x87 frames for a central and sends them. Process picks a method by the
 * cmd string. Get, ResetDefault, BellCalibration and ReadRssiChannel send only the hex password,
 * using subcommands 0x00, 0x04, 0x05 and 0x06. Set builds a variable-length payload in a
 * ConfigUtils buffer: the password, a field mask, then each present field in a fixed order, with a
 * layout that depends on hardware model and firmware version. Each payload is copied from index 7
 * of the buffer that CmdCabecalhoLorrevio returns, and any failure is rethrown as
 * InvalidCommandException naming the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using WebReceiverCore.Errors;
using Lorrevio.CommonLib;
using Lorrevio.Database;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    internal class SystemConfig
    {
        /// <summary>
        /// Bits of the field mask that Set passes to ConfigUtils. Some values repeat because the
        /// Pro and non-Pro layouts assign bits differently: on Pro, 0x800 marks bellCallValue and
        /// 0x1000 marks connFailDelay, while in the other branch 0x800 marks connFailDelay and
        /// 0x1000 marks bindedZonesInterval.
        /// </summary>
        private enum MASK
        {
            BELL_INTERVAL       = 0x01,
            BELL_TEST_INTERVAL  = 0x02,
            KEEP_ALIVE_ARMED    = 0x04,
            KEEP_ALIVEK_DISARMED= 0x08,


            TAMPER_ALARMED      = 0x10,
            SUPERVISION_ALARM   = 0x20,

            PASSWORD_LENGTH     = 0x40,
            CHANNEL             = 0x80,

            PERIODIC_TEST_INTERVAL  = 0x100,
            AC_FAILURE_DELAY        = 0x200,
            ARM_DISARM_BEEP         = 0x400,

            BELL_CALL_VALUE         = 0x800,
            CONN_FAILURE_DELAY_128  = 0x800,
            CONN_FAILURE_DELAY_32   = 0x1000,
            BINDED_ZONES_INTERVAL_128 = 0x1000,
            BINDED_ZONES_INTERVAL_32  = 0x2000,

            RESET_LOCK                = 0x4000,
            FSK_MODE                  = 0x8000,
        }

        /// <summary>
        /// Payload offsets: the password goes at 0, the mask at 3, and field values start at 7,
        /// which leaves four bytes for the mask.
        /// </summary>
        private const int POS_USER_PASS = 0;
        private const int POS_MASK = 3;
        private const int INIT_POS_CONFIG = POS_MASK + 4;
        /// <summary>
        /// Field widths in bytes; bellCallValue is the only two-byte field, and it is written with
        /// SetShort.
        /// </summary>
        private const int SIZE_BELL_INTERVAL = 1;
        private const int SIZE_BELL_TEST_INTERVAL = 1;
        private const int SIZE_KEEP_ALIVE_ARMED = 1;
        private const int SIZE_KEEP_ALIVEK_DISARMED = 1;
        private const int SIZE_TAMPER_ALARMED = 1;
        private const int SIZE_SUPERVISION_ALARM = 1;
        private const int SIZE_PASSWORD_LENGTH = 1;
        private const int SIZE_CHANNEL = 1;
        private const int SIZE_PERIODIC_TEST_INTERVAL = 1;
        private const int SIZE_AC_FAILURE_DELAY = 1;
        private const int SIZE_ARM_DISARM_BEEP = 1;
        private const int SIZE_BELL_CALL_VALUE = 2;
        private const int SIZE_CONN_FAILURE_DELAY = 1;
        private const int SIZE_BINDED_ZONES_INTERVAL = 1;
        private const int SIZE_OPT_BYTE = 1;
        

        public static void Get(Central central, dynamic json)
        {
            try
            {
                // The hex password is the whole payload; CmdCabecalhoLorrevio is given its length,
                // and the bytes are copied from index 7 of the returned buffer.
                byte[] frame = Utils.HexToByteArray((string)json.password);
                byte[] toSend = CoreUtils.CmdCabecalhoLorrevio(0x87, 0x00, frame.Length, central);
                Array.Copy(frame, 0, toSend, 7, frame.Length);

                central.Send(toSend);
            }
            catch (Exception ex)
            {
                // A missing or malformed password ends up here, with the original message kept.
                throw new InvalidCommandException($"SystemConfig.Get(): {ex.Message}");
            }
        }

        public static void Set(Central central, dynamic json)
        {
            // newJson refers to the same object as json, so the value rewrites below are visible
            // to the caller.
            dynamic newJson = json;
            try
            {
                // A null ProductID becomes 0xFF, and GetValueOrDefault yields a default
                // ProductParams_t instead of throwing when no product matches.
                ProductParams_t hw = Model.GetByProductId((int)(central.ProductID ?? 0xFF)).GetValueOrDefault();

                // Each SetByte call takes a JSON key and a mask bit and advances frameSize by
                // reference. The order of the calls therefore fixes the order of fields in the
                // payload, and reordering them would shift every later field.
                ConfigUtils config = new ConfigUtils(newJson, POS_MASK);

                int frameSize = INIT_POS_CONFIG;

                // The password is written at offset 0 of the config buffer, before any field.
                byte[] passwordArray = Utils.HexToByteArray((string)newJson.password);
                config.SetArray(passwordArray, 0, POS_USER_PASS, passwordArray.Length);

                config.SetByte("bellInterval", (int)MASK.BELL_INTERVAL, ref frameSize);
                config.SetByte("bellTestInterval", (int)MASK.BELL_TEST_INTERVAL, ref frameSize);

                config.SetByte("keepAliveArmed", (int)MASK.KEEP_ALIVE_ARMED, ref frameSize);
                config.SetByte("keepAliveDisarmed", (int)MASK.KEEP_ALIVEK_DISARMED, ref frameSize);

                // Booleans are turned into 1 or 0 in the JSON before SetByte reads them. The key
                // check comes first so that the conversion runs only on fields that were sent.
                if (newJson.ContainsKey("tamperAlarm"))
                {
                    newJson.tamperAlarm = (newJson.tamperAlarm == true) ? 1 : 0;
                    config.SetByte("tamperAlarm", (int)MASK.TAMPER_ALARMED, ref frameSize);
                }

                if (newJson.ContainsKey("supervisionAlarm"))
                {
                    newJson.supervisionAlarm = (newJson.supervisionAlarm == true) ? 1 : 0;
                    config.SetByte("supervisionAlarm", (int)MASK.SUPERVISION_ALARM, ref frameSize);
                }

                if (newJson.ContainsKey("passLength"))
                {
                    // A length of 6 is encoded as 1 and any other value as 0; for example, 4
                    // becomes 0.
                    newJson.passLength = (newJson.passLength == 6) ? 1 : 0;
                    config.SetByte("passLength", (int)MASK.PASSWORD_LENGTH, ref frameSize);
                }

                config.SetByte("channel", (int)MASK.CHANNEL, ref frameSize);

                if (newJson.ContainsKey("periodicTestInterval"))
                {
                    // The value is divided by 15; with an integer in the JSON this truncates, so
                    // 45 and 50 both become 3.
                    newJson.periodicTestInterval = (int)(newJson.periodicTestInterval / 15);
                    config.SetByte("periodicTestInterval", (int)MASK.PERIODIC_TEST_INTERVAL, ref frameSize);
                }

                config.SetByte("acFailDelay", (int)MASK.AC_FAILURE_DELAY, ref frameSize);
                if (newJson.ContainsKey("armDisarmBeep"))
                {
                    // Each beep name is looked up by value in Const.SYSTEM_BEEP, and its key
                    // becomes a bit index. Names with keys 0 and 2 give 0x05. An unknown name
                    // makes First throw, which surfaces as InvalidCommandException.
                    byte mask = 0x00;
                    for (int i = 0; i < newJson.armDisarmBeep.Count; i++)
                    {
                        mask |= (byte)(0x01 << Const.SYSTEM_BEEP.First(v => v.Value == (string)newJson.armDisarmBeep[i]).Key);
                    }
                    // The mask is stored under a new JSON key so that SetByte can read it like any
                    // other field.
                    newJson.armDisarmBeepMask = mask;

                    config.SetByte("armDisarmBeepMask", (int)MASK.ARM_DISARM_BEEP, ref frameSize);
                }

                // On Pro, bellCallValue takes two bytes. connFailDelay is added only when the
                // firmware number is above 778, bindedZonesInterval from 784, and the option byte
                // from 792.
                if (hw.modelo == Modelo.Pro)
                {
                    config.SetShort("bellCallValue", (int)MASK.BELL_CALL_VALUE, ref frameSize);

                    if (Utils.ConvertFwVersionToInt(central.VersaoFW) > 778)
                    {
                        config.SetByte("connFailDelay", (int)MASK.CONN_FAILURE_DELAY_32, ref frameSize);
                    }

                    if (Utils.ConvertFwVersionToInt(central.VersaoFW) >= 784)
                    {
                        config.SetByte("bindedZonesInterval", (int)MASK.BINDED_ZONES_INTERVAL_32, ref frameSize);
                    }

                    if (Utils.ConvertFwVersionToInt(central.VersaoFW) >= 792)
                    {
                        // The option byte packs resetLock into bit 0 and lorrevioMode433 into bit
                        // 1; for example, resetLock true with lorrevioMode433 false gives 0x01.
                        // The byte is appended only when HasField finds at least one of the two.
                        byte field = 0x00;
                        bool hasFields = false;
                        if (config.HasField("resetLock", (int)MASK.RESET_LOCK) == true)
                        {
                            field |= (byte)((config.GetJson().resetLock == true) ? 0x01 : 0x00);
                            hasFields = true;
                        }

                        if (config.HasField("lorrevioMode433", (int)MASK.FSK_MODE) == true)
                        {
                            field |= (byte)((config.GetJson().lorrevioMode433 == true) ? 0x02 : 0x00);
                            hasFields = true;
                        }

                        if (hasFields == true)
                        {
                            // This SetByte overload writes at an explicit position and does not
                            // advance frameSize, so it is incremented by hand.
                            config.SetByte(frameSize, field);
                            frameSize++;
                        }
                    }
                }
                else
                {
                    // Without the Pro model, both delay fields and the option byte are sent
                    // regardless of firmware version, using the _128 mask bits.
                    config.SetByte("connFailDelay", (int)MASK.CONN_FAILURE_DELAY_128, ref frameSize);
                    config.SetByte("bindedZonesInterval", (int)MASK.BINDED_ZONES_INTERVAL_128, ref frameSize);
                    
                    byte field = 0x00;
                    bool hasFields = false;

                    if (config.HasField("resetLock", (int)MASK.RESET_LOCK) == true)
                    {
                        field |= (byte)((config.GetJson().resetLock == true) ? 0x01 : 0x00);
                        hasFields = true;
                    }

                    if (config.HasField("lorrevioMode433", (int)MASK.FSK_MODE) == true)
                    {
                        field |= (byte)((config.GetJson().lorrevioMode433 == true) ? 0x02 : 0x00);
                        hasFields = true;
                    }

                    if (hasFields == true)
                    {
                        config.SetByte(frameSize, field);
                        frameSize++;
                    }
                }

                // Subcommand 0x01 carries frameSize bytes, which cover the password, the mask and
                // every appended field, copied from the start of the config buffer.
                byte[] toSend = CoreUtils.CmdCabecalhoLorrevio(0x87, 0x01, frameSize, central);
                Array.Copy(config.GetArray(), 0, toSend, 7, frameSize);
                central.Send(toSend);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException($"SystemConfig.Set(): {ex.Message}");
            }
        }

        public static void ReadRssiChannel(Central central, dynamic json)
        {
            try
            {
                byte[] frame = Utils.HexToByteArray((string)json.password);
                byte[] toSend = CoreUtils.CmdCabecalhoLorrevio(0x87, 0x06, frame.Length, central);
                Array.Copy(frame, 0, toSend, 7, frame.Length);

                central.Send(toSend);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException($"SystemConfig.ReadRssiChannel(): {ex.Message}");
            }
        }

        public static void ResetDefault(Central central, dynamic json)
        {
            try
            {
                byte[] frame = Utils.HexToByteArray((string)json.password);
                byte[] toSend = CoreUtils.CmdCabecalhoLorrevio(0x87, 0x04, frame.Length, central);
                Array.Copy(frame, 0, toSend, 7, frame.Length);

                central.Send(toSend);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException($"SystemConfig.Reset(): {ex.Message}");
            }
        }

        public static void BellCalibration(Central central, dynamic json)
        {
            try
            {
                byte[] frame = Utils.HexToByteArray((string)json.password);
                byte[] toSend = CoreUtils.CmdCabecalhoLorrevio(0x87, 0x05, frame.Length, central);
                Array.Copy(frame, 0, toSend, 7, frame.Length);

                central.Send(toSend);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException($"SystemConfig.BellCalibration(): {ex.Message}");
            }
        }

        /// <summary>
        /// Dispatches on cmd; any unlisted value throws InvalidCommandException with no message.
        /// </summary>
        public static void Process(Central central, dynamic json)
        {
            switch ((string)json.cmd)
            {
                case "config_system_get":
                    SystemConfig.Get(central, json);
                    break;

                case "config_system_set":
                    SystemConfig.Set(central, json);
                    break;

                case "config_system_reset":
                    SystemConfig.ResetDefault(central, json);
                    break;

                case "config_system_bell":
                    SystemConfig.BellCalibration(central, json);
                    break;

                case "config_system_readRssiChannel":
                    SystemConfig.ReadRssiChannel(central, json);
                    break;

                default:
                    throw new InvalidCommandException();
            }
        }
    }
}
