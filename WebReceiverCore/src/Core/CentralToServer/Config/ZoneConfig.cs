/*
 * Turns zone-configuration reply frames from a central into JSON objects for the web side. Process
 * picks a builder from the byte at index 1: Get decodes a full zone record, Bind reports a binding
 * outcome, and Set, Reset and ResetAll return fixed "ok" acknowledgements. Null, too-short or
 * unrecognised frames yield null. The central is only used to look up the product's wire-zone
 * count.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.Database;
using System;
using System.Text;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class ZoneConfig
    {
        public static JObject Get(Central central, byte[] data)
        {
            // Needs at least 31 bytes, because the name spans indexes 15 to 30, and type bytes
            // that fall inside their lookup tables; anything else returns null.
            if (data.Length < 31 || data[8] >= Const.TIPO_ARRAY.Count || data[11] >= Const.DISP_TIPO_ARRAY.Length)
            {
                return null;
            }
            dynamic cfg = new JObject();
            cfg.cmd = "config_zona_get";
            // Zone and partition are zero-based on the wire and reported one-based, so byte 0
            // becomes zone 1.
            cfg.zona = data[7] + 1;
            cfg.tipo = Const.TIPO_ARRAY[data[8]];
            cfg.anulavel = (data[9] & 0x01) == 0x01;
            cfg.intelizona = (data[9] & 0x02) == 0x02;
            cfg.forcavel = (data[9] & 0x04) == 0x04;
            cfg.wired = (data[9] & 0x08) == 0x08;
            cfg.autoAnulavel = (data[9] & 0x80) == 0x80;
            // Bits 4 and 5 of the flags byte pick the alarm mode, so 0x20 gives index 2.
            cfg.alarmMode = Const.ZONE_ALARM_MODE[(data[9] >> 4) & 0x03];
            // Wire mode is index 0 when the product has no wire zones or the wired bit is clear.
            // It is index 2 when wired and bit 0 of byte 33 is set, otherwise index 1.
            if (Model.ProductParams[(int)central.ProductID].WireZonesNumber > 0)
            {
                if ((data[9] & 0x08) == 0x00) cfg.zonaPorFio = Const.ZONE_WIRE_MODE[0];
                else if (data.Length > 33 && (data[33] & 0x01) != 0) cfg.zonaPorFio = Const.ZONE_WIRE_MODE[2];
                else cfg.zonaPorFio = Const.ZONE_WIRE_MODE[1];
            }
            else cfg.zonaPorFio = Const.ZONE_WIRE_MODE[0];
            // Compares the one-based zone number with the count, so with 8 wire zones, zone 7 is
            // enabled and zone 8 is not.
            cfg.zonasPorFioEnable = Model.ProductParams[(int)central.ProductID].WireZonesNumber > (int)cfg.zona;
            // Sensor types 0x01 and 0x08 cannot toggle tamper and always report it cancelled;
            // other types read bit 6.
            if (data[11] != 0x01 && data[11] != 0x08)
            {
                cfg.habilitarTamperEnable = true;
                cfg.anularTamper = (data[9] & 0x40) != 0;
            }
            else
            {
                cfg.habilitarTamperEnable = false;
                cfg.anularTamper = true;
            }
            cfg.particao = data[10] + 1;
            cfg.tipoSensor = Const.DISP_TIPO_ARRAY[data[11]];
            // Bytes 12 to 14 form a little-endian 24-bit ID, so 01 02 03 gives 0x030201.
            cfg.sensorId = data[12] | data[13] << 8 | data[14] << 16;
            // A linked zone is reported only when byte 32 exists and the zone uses a wire mode
            // other than "nao" or has a pir sensor.
            if ((data.Length > 32) && ((cfg.zonaPorFio != "nao") || ((string)cfg.tipoSensor).Contains("pir")))
            {
                cfg.zonaVinculada = data[32];
            }
            // 16-byte ASCII name with padding NULs removed from both ends.
            cfg.nome = Encoding.ASCII.GetString(data, 15, 16).Trim('\0');
            if (data.Length > 31 && ((string)cfg.tipoSensor == "mag915" || ((string)cfg.tipoSensor).Contains("pir915")))
            {
                // Byte 31 is read as signed, so 0xF6 gives -10.
                cfg.snr = Convert.ToInt32((sbyte)data[31]);
            }
            if (data.Length > 31 && ((string)cfg.tipoSensor == "mag915" || (string)cfg.tipoSensor == "mag433"))
            {
                cfg.magnetico = new JObject();
                // Bits 0 and 1 are inverted, so a clear bit means cancelled. Bit 2 set means the
                // contact is "NA".
                cfg.magnetico.anularExterno = (data[31] & 0x01) != 0x01;
                cfg.magnetico.anularReedSwitch = (data[31] & 0x02) != 0x02;
                cfg.magnetico.contato = (data[31] & 0x04) == 0x04 ? "NA" : "NF";

                if ((string)cfg.tipoSensor == "mag915" && data.Length > 34)
                {
                    // 0xFF in byte 34 leaves out the extended fields entirely.
                    if (data[34] != 0xFF)
                    {
                        cfg.magnetico.magSempreArmado = (data[33] & 0x04) != 0;
                        cfg.magnetico.magDisparos = (data[34] >> 4) & 0x03;
                        cfg.magnetico.magJanela = (data[34] >> 2) & 0x03;

                        // Low two bits of 0 mean never sleep with inactivity 0. Values 1 to 3 give
                        // inactivity 0 to 2.
                        cfg.magnetico.magNeverSleep = (data[34] & 0x03) == 0x00;
                        if (!(bool)cfg.magnetico.magNeverSleep)
                        {
                            cfg.magnetico.magInatividade = (data[34] & 0x03) - 1;
                        }
                        else
                        {
                            cfg.magnetico.magInatividade = 0;
                        }
                    }
                }
            }
            // The PIR block needs byte 33. Its byte-34 layout matches the magnetic one, with
            // sensitivity added in bits 6 and 7.
            if (data.Length > 33 && ((string)cfg.tipoSensor).Contains("pir"))
            {
                cfg.pir = new JObject();
                cfg.pir.pirSmartMode = (data[33] & 0x02) != 0;
                cfg.pir.pirSempreArmado = (data[33] & 0x04) != 0;

                if (data.Length > 34 && data[34] != 0xFF)
                {
                    cfg.pir.pirSensibilidade = (data[34] >> 6) & 0x03;
                    cfg.pir.pirDisparos = (data[34] >> 4) & 0x03;
                    cfg.pir.pirJanela = (data[34] >> 2) & 0x03;
                    cfg.pir.pirNeverSleep = (data[34] & 0x03) == 0x00;
                    if (!(bool)cfg.pir.pirNeverSleep)
                    {
                        cfg.pir.pirInatividade = (data[34] & 0x03) - 1;
                    }
                    else
                    {
                        cfg.pir.pirInatividade = 0;
                    }
                }
            }
            return cfg;
        }

        public static JObject Set()
        {
            dynamic cfg = new JObject();
            cfg.cmd = "config_zona_set";
            cfg.result = "ok";
            return cfg;
        }
        public static JObject Bind(byte[] data)
        {
            // The status byte is required, and a nonzero status also needs byte 9 for the zone
            // already bound.
            if (data.Length < 9 || (data[8] > 0 && data.Length < 10))
            {
                return null;
            }
            dynamic cfg = new JObject();
            cfg.cmd = "config_zona_bind";
            cfg.zona = data[7] + 1;
            cfg.result = data[8] == 0 ? "ok" : "erro";
            if (data[8] > 0)
            {
                cfg.alreadyBindedAt = data[9] + 1;
            }
            return cfg;
        }
        public static JObject Reset()
        {
            dynamic cfg = new JObject();
            cfg.cmd = "config_zona_reset";
            cfg.result = "ok";
            return cfg;
        }
        public static JObject ResetAll()
        {
            dynamic cfg = new JObject();
            cfg.cmd = "config_zona_reset_all";
            cfg.result = "ok";
            return cfg;
        }

        public static JObject Process(Central central, byte[] data)
        {
            if (data == null || data.Length < 2)
            {
                return null;
            }
            // Subcommand 0x03 and any unlisted value fall through and return null.
            switch (data[1])
            {
                case 0x00:
                    return Get(central, data);
                case 0x01:
                    return Set();
                case 0x02:
                    return Bind(data);
                case 0x04:
                    return Reset();
                case 0x05:
                    return ResetAll();
            }

            return null;
        }
    }
}
