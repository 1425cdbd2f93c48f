/*
 * Turns system-configuration reply frames from a central into JSON command objects. Process picks
 * a handler from the subcommand in byte 1. Subcommand 0 decodes the settings bytes, 1, 4 and 5
 * give fixed "ok" replies, and 6 reports a signal reading. Subcommand 2 stores the whole frame on
 * the central and, like 3 and any unknown value, returns null. Get reads one of two byte layouts,
 * chosen by the model looked up from the central's product ID.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using System.Collections.Generic;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class SystemConfig
    {
        public static JObject Get(Central central, byte[] data)
        {
            dynamic jO = new JObject();
            {
                jO.cmd = "config_system_get";
                jO.bellInterval = data[7];
                jO.bellTestInterval = data[8];
                jO.keepAliveArmed = data[9];
                jO.keepAliveDisarmed = data[10];
                jO.tamperAlarm = data[11] == 1;
                jO.supervisionAlarm = data[12] == 1;
                // Any nonzero byte means six digits; zero means four.
                jO.passLength = data[13] > 0 ? 6 : 4;
                jO.channel = data[14];
                // The byte counts steps of 15, so a value of 4 becomes 60.
                jO.periodicTestInterval = 15 * data[15];
                jO.acFailDelay = data[16];
                JArray jA = new JArray();
                // Each set bit i of byte 17 adds the i-th beep entry, so 0b101 adds entries 0 and
                // 2. Bits past the table size are ignored.
                for (int i = 0; i < Const.SYSTEM_BEEP.Count; i++)
                {
                    if ((data[17] >> i & 1) == 1)
                    {
                        jA.Add(Const.SYSTEM_BEEP[(byte)i]);
                    }
                }
                jO.armDisarmBeep = jA;

                // A null product ID is looked up as 0xff, and a failed lookup compares the default
                // model struct. This model puts a two-byte calibration value at bytes 18 and 19,
                // which moves the later fields two bytes on.
                if (Lorrevio.Database.Model.GetByProductId((int)(central.ProductID ?? 0xff)).GetValueOrDefault().modelo == Modelo.BellCalibration)
                {
                    jO.bellCalValue = Utils.ArrayToShort(data, 18);
                    jO.connFailDelay = data[20];
                    // The frame may end at byte 20, in which case the interval falls back to 5.
                    if (data.Length > 21)
                    {
                        jO.bindedZonesInterval = data[21];
                    }
                    else
                    {
                        jO.bindedZonesInterval = 5;
                    }
                    // Byte 22 is optional on this path. When it is missing, resetLock and
                    // lorrevioMode433 are left out of the JSON.
                    if (data.Length > 22)
                    {
                        jO.resetLock = (data[22] & 0x01) != 0;
                        jO.lorrevioMode433 = (data[22] & 0x02) != 0;
                    }
                }
                else
                {
                    // Without the calibration field, the same settings sit at bytes 18 to 20, and
                    // byte 20 must be present here.
                    jO.connFailDelay = data[18];
                    jO.bindedZonesInterval = data[19];
                    jO.resetLock = (data[20] & 0x01) != 0;
                    jO.lorrevioMode433 = (data[20] & 0x02) != 0;
                }

            }
            return jO;
        }

        public static JObject Set()
        {
            dynamic jO = new JObject();
            {
                jO.cmd = "config_system_set";
                jO.result = "ok";
            }
            return jO;
        }

        public static JObject Reset()
        {
            dynamic jO = new JObject();
            {
                jO.cmd = "config_system_reset";
                jO.result = "ok";
            }
            return jO;
        }

        public static JObject BellCalibration()
        {
            dynamic jO = new JObject();
            {
                jO.cmd = "config_system_bell";
                jO.result = "ok";
            }
            return jO;
        }

        public static JObject Read_Rssi(Central central, byte[] data)
        {
            dynamic jO = new JObject();
            {
                jO.cmd = "config_system_read_rssi";
                // When byte 4 is 0xFF only a dash is reported. Otherwise byte 7 is shown as a
                // negative level, so 70 gives "-70 dBm".
                if (data[4] != 0xFF)
                {
                    jO.rssiChannel = "-" + data[7] + " dBm";
                }
                else
                {
                    jO.rssiChannel = "-";
                }
            }
            return jO;
        }

        public static JObject Process(Central central, byte[] data)
        {
            switch (data[1])
            {
                case 0:
                    return SystemConfig.Get(central, data);
                case 1:
                    return SystemConfig.Set();
                case 4:
                    return SystemConfig.Reset();
                case 5:
                    return SystemConfig.BellCalibration();
                case 2:
                    // The raw frame is kept on the central and no JSON is built, so the caller
                    // gets null.
                    central.RadSystemDisplayMsg = data;
                    break;
                case 3:
                    break;
                case 6:
                    return SystemConfig.Read_Rssi(central, data);
                default:
                    return null;
            }
            return null;
        }
    }
}
