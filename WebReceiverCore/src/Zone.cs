/*
 * Decodes zone reply frames from an alarm panel into JSON responses. Process picks a handler by
 * the command byte at offset 1. Each handler first checks the result byte at offset 7, and if it
 * is nonzero, maps it to an error text and returns. GetZones unpacks two zones per byte into a
 * zone list and, for certain product and firmware combinations, also reads per-zone bitmask
 * tables. GetZone decodes one zone's settings, flags and signal strength, and SetBypass reports
 * the outcome of a bypass request.
 */
using System;
using Lorrevio.Database;
using Newtonsoft.Json.Linq;

namespace WebReceiverCore
{
    class Zone
    {
        public static void GetZones(Central central, byte[] data, ref dynamic response)
        {
            response.cmd = "get_status_zonas";

            JArray supervisionZones = new JArray();
            JArray batteryZones = new JArray();
            JArray tamperZones = new JArray();
            JArray okZones = new JArray();


            /*Quantidade de Zonas*/
            int quantZones = (int)Model.ProductParams[(int)central.ProductID.Value].zones;

            // A nonzero result byte means the request failed; a "wrong password" error is also
            // relabelled with cmd "password".
            if (data[7] != 0)
            {
                response.error = Const.ZONE_CALLBACK[data[7]];

                if (response.error == "wrong password")
                    response.cmd = "password";
                return;
            }

            var byteIndex = 0;

            JArray allZones = new JArray();
            uint address = 1;

            // Each status byte from offset 8 holds two zones, one per nibble, so zones/2 bytes are
            // read.
            while (byteIndex < (Model.ProductParams[(int)central.ProductID.Value].zones / 2))
            {
                var zoneByte = data[8 + byteIndex];

                // The body runs for the low nibble (odd address), shifts, then runs for the high
                // nibble; the address then becomes odd and the loop ends. For example, byte 0x9C
                // gives zone 1 from 0xC (open, not triggered) and zone 2 from 0x9 (triggered,
                // closed).
                do
                {
                    // Nibbles without bit 3 set are left out of the list, but their address is
                    // still counted.
                    if ((zoneByte & 8) == 8)
                    {
                        dynamic zone = new JObject();

                        zone.zona = address;
                        zone.disparada = (zoneByte & 1) == 1;
                        zone.bypass = (zoneByte & 2) == 2;
                        zone.status = (zoneByte & 4) == 4 ? "aberta" : "fechada";
                        allZones.Add(zone);
                    }

                    address++;
                    zoneByte >>= 4;

                } while (address % 2 == 0);

                byteIndex++;
            }

            response.result = allZones;

            if ((central.ProductID == 0 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) > 1034) ||
                (central.ProductID == 2 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) >= 1034) ||
                (central.ProductID == 4 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) > 65794) ||
                (central.ProductID == 7 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) > 65536)
                )
            {

                // The four tables (ok, tamper, supervision, battery) start at offset 24, or at 72
                // for 128-zone products. Each table has 4 bytes per 32 zones, and the tables
                // follow one another.
                int bitByte = 24;

                if (quantZones == 128)
                {
                    bitByte = 72;
                }

                for (int j = 0; j < quantZones; j += 8)
                {
                    // (j/8)%4 picks the byte within a 32-zone block and (j/32)*4 picks the block;
                    // the other tables sit 4, 8 and 12 times quantZones/32 bytes further on. With
                    // 64 zones and j=40, the ok byte is 24+1+4=29 and the tamper byte is
                    // 24+8+1+4=37.
                    var btByte32Ok = bitByte + (j / 8) % 4 + (j / 32) * 4;
                    var btByte32Tamper = bitByte + 4 * (quantZones / 32) + (j / 8) % 4 + (j / 32) * 4;
                    var btByte32Supervision = bitByte + 8 * (quantZones / 32) + (j / 8) % 4 + (j / 32) * 4;
                    var btByte32Battery = bitByte + 12 * (quantZones / 32) + (j / 8) % 4 + (j / 32) * 4;

                    // Bit k, counted from the least significant bit, stands for zone j+k+1.
                    for (int k = 0; k < 8; k++)
                    {
                        if (((data[btByte32Ok] >> k) & 1) == 1)
                            okZones.Add(k + 1 + j);

                        if (((data[btByte32Tamper] >> k) & 1) == 1)
                            tamperZones.Add(k + 1 + j);

                        if (((data[btByte32Supervision] >> k) & 1) == 1)
                            supervisionZones.Add(k + 1 + j);

                        if (((data[btByte32Battery] >> k) & 1) == 1)
                            batteryZones.Add(k + 1 + j);
                    }
                }

                response.zoneSupervision = supervisionZones;
                response.zoneBattery = batteryZones;
                response.zoneTamper = tamperZones;
            }
        }

        public static void GetZone(byte[] data, ref dynamic response)
        {
            response.cmd = "get_zona";

            if (data[7] != 0)
            {
                response.error = Const.ZONE_CALLBACK[data[7]];
                if (response.error == "wrong password")
                    response.cmd = "password";
                return;
            }

            // The name is 16 ASCII bytes at offset 16, with NUL padding trimmed from both ends.
            var name = System.Text.Encoding.ASCII.GetString(data, 16, 16);
            name = name.Trim(new char[] { '\0' });

            // The larger of the two raw readings is turned into a percentage. Values above 120
            // give 0; otherwise the result is (120−v)·10/6, rounded up and capped at 100. For
            // example, 90 gives 50, and 100 gives 33.33, which rounds up to 34.
            decimal signal = (data[14] < data[15] ? data[15] : data[14]);
            if (signal > 120)
                signal = 0;
            else
            {
                signal = (120 - signal) * 10 / 6;
                signal = signal > 100 ? 100 : Math.Ceiling(signal);
            }

            // Zone and partition numbers are zero-based in the frame and one-based in the
            // response.
            response.zona = data[8] + 1;
            response.tipo = Const.TIPO_ARRAY[data[9]];
            response.particao = data[10] + 1;
            // Bit 0 of byte 11 selects the status text, and bits 1 to 7 are separate flags.
            response.status = (Const.STATUS_ARRAY[data[11] & 1]);
            response.tamper = (data[11] & 2) == 2;
            response.lowBat = (data[11] & 4) == 4;
            response.supervisao = (data[11] & 8) == 8;
            response.disparado = (data[11] & 16) == 16;
            response.bypassed = (data[11] & 32) == 32;
            response.forced = (data[11] & 64) == 64;
            response.enabled = (data[11] & 128) == 128;
            response.dispositivo = Const.DISP_TIPO_ARRAY[data[12]];
            response.bat = data[13];
            response.rssi = ((uint)signal);
            response.rssiTx = -data[14];
            response.rssiRx = -data[15];
            response.name = name;
        }

        public static void SetBypass(byte[] data, ref dynamic response)
        {
            response.cmd = "bypass";

            if (data[7] != 0)
            {
                response.error = Const.ZONE_CALLBACK[data[7]];
                if (response.error == "wrong password")
                    response.cmd = "password";
                return;
            }

            // The zone number is reported one-based, and any nonzero byte counts as bypassed.
            response.zona = data[8] + 1;
            response.bypassed = data[9] != 0;
        }

        public static JObject Process(Central central, byte[] data)
        {
            dynamic response = new JObject();

            // A command byte not listed here yields an empty JObject.
            switch (data[1])
            {
                case 0x00:
                    GetZones(central, data, ref response);
                    break;
                case 0x01:
                    GetZone(data, ref response);
                    break;
                case 0x04:
                    SetBypass(data, ref response);
                    break;
            }

            return response;
        }
    }
}
