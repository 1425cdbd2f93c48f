/*
 * Turns binary partition replies from a central into JSON responses. Process is the entry point:
 * it reads the subcommand in data[1] and hands the same dynamic JObject, by ref, to one handler,
 * which fills in cmd and either error or the result fields. Every handler treats data[7] as a
 * result code, where nonzero is looked up in Const.PARTITION_CALLBACK, and reads the payload from
 * data[8] on. GetPartitions and GetPartition clear bit 0x40 in the caller's buffer.
 * UpdatePartition may also send a follow-up packet through the central.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace WebReceiverCore
{
    class Partition
    {
        public static string GetPartStatusString(byte status)
        {
            // Bit 0x40 is dropped first, so it never affects the text. Example: 0x4B becomes 0x0B,
            // its low three bits 0x03 give "sleep", and bit 0x08 makes it "sleep forçada".
            status = (byte)(status & ~0x40);
            if (status == 0x00) return "desarmada";
            string ret = (status & 0x07) switch
            {
                0x01 => "stay",
                0x03 => "sleep",
                0x07 => "armada",
                _ => "unknown",
            };
            if ((status & 0x08) == 0x08) ret += " forçada";
            // Bit 0x80 replaces whatever was built above, so 0x81 gives only "tempo de saída".
            if ((status & 0x80) == 0x80) ret = "tempo de saída";

            return ret;
        }

        public static void GetPartitions(byte[] data, ref dynamic response)
        {
            response.cmd = "get_status_particoes";
            if (data[7] != 0x00)
            {
                response.error = Const.PARTITION_CALLBACK[data[7]];
                if (response.error == "wrong password") response.cmd = "password";
                return;
            }
            JArray result = new JArray();
            // Each partition takes a byte pair, status at data[8+i] and the triggered flag in bit
            // 0 of data[9+i]. num_part counts bytes, so data[2] = 5 gives i = 0 and 2, which is
            // two partitions.
            int num_part = data[2] - 1;
            int j = 1;
            // The length check keeps data[9+i] in range when data[2] claims more bytes than were
            // received.
            for (int i = 0; i < num_part && 7 + i + 2 < data.Length; i += 2)
            {
                // Only pairs with bit 0x40 set are output. j still advances for skipped pairs, so
                // ids keep the partition's position.
                if ((data[7 + i + 1] & 0x40) != 0)
                {
                    data[7 + i + 1] &= unchecked((byte)~0x40);
                    dynamic temp = new JObject();
                    temp.id = j;
                    temp.status = GetPartStatusString(data[7 + i + 1]);
                    temp.disparada = (data[7 + i + 2] & 1) == 1;
                    result.Add(temp);
                }
                j++;
            }
            response.result = result;
        }

        public static void GetPartition(byte[] data, ref dynamic response)
        {
            response.cmd = "get_particao";
            if (data[7] != 0x00)
            {
                response.error = Const.PARTITION_CALLBACK[data[7]];
                if (response.error == "wrong password") response.cmd = "password";
                return;
            }

            // data[8] is zero-based, and the reply numbers partitions from 1.
            response.particao = data[8] + 1;
            response.ativada = data[9] != 0;
            // An inactive partition, or a reply shorter than 22 bytes, gets only particao and
            // ativada.
            if (!(bool)response.ativada || data.Length < 22) return;
            data[10] &= unchecked((byte)~0x40);
            response.status = GetPartStatusString(data[10]);
            response.disparada = data[11] == 1;
            // Four ASCII bytes, with trailing NUL padding removed.
            response.conta = ASCIIEncoding.ASCII.GetString(data, 12, 4).Trim('\0');
            // The times are little-endian 16-bit values: 0x2C, 0x01 gives 44 + 256 = 300.
            response.t_entrada_1 = data[16] + 256 * data[17];
            response.t_entrada_2 = data[18] + 256 * data[19];
            response.t_saida = data[20] + 256 * data[21];
        }

        public static void ArmDisarmPartition(ref dynamic response)
        {
            response.cmd = "update_partition";
        }

        public static void UpdatePartition(Central central, byte[] data, ref dynamic response)
        {
            response.cmd = "update_partition";
            JArray zoneReportingSV = new JArray();
            JArray zoneTamper = new JArray();
            JArray zoneBattery = new JArray();
            JArray zoneOpen = new JArray();

            // The zone count depends on the product and sets the size of each bitmap block read
            // below.
            int num_zonas = (int)Lorrevio.Database.Model.ProductParams[(int)central.ProductID].zones;

            if (data[1] == 0x07)
            {
                JArray temp_partitions = new JArray();
                // Subcommand 7 gets one result byte per partition from data[8] on. A nonzero byte
                // is an error text. Zero means the last command succeeded, and it is described
                // through central.LastCmdMask.
                for (int i = 0; i < data[2] - 1 && 8 + i < data.Length; i++)
                {
                    dynamic tempResponse = new JObject();
                    tempResponse.id = i + 1;
                    if (data[7 + i + 1] != 0x00)
                        tempResponse.status = Const.PARTITION_CALLBACK[data[8 + i]];
                    else
                        tempResponse.status = Const.STATUS_PARTITION_SCMD[central.LastCmdMask];

                    temp_partitions.Add(tempResponse);
                }
                response.result = temp_partitions;
                return;
            }

            if (data[7] != 0x00)
            {
                response.error = Const.PARTITION_CALLBACK[data[7]];
                if (response.error == "wrong password") response.cmd = "password";
                else response.particao = data[8] + 1;
                
                // For these products, at or below each firmware threshold, an open-zone error gets
                // no zone detail. Instead, command 0x0C is sent with the stored password as
                // payload after the 7-byte header, and the error response is returned as is.
                if (response.error == "open zone" &&
                    (central.ProductID == 0 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) <= 1034 ||
                     central.ProductID == 2 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) < 1034 ||
                     central.ProductID == 4 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) <= 65794 ||
                     central.ProductID == 7 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) <= 65536))
                {
                    byte[] _pass = Lorrevio.CommonLib.Utils.HexToByteArray(central.Password);
                    byte[] _package = CoreUtils.CmdCabecalhoLorrevio(0x0C, 0x00, _pass.Length, central);
                    Array.Copy(_pass, 0, _package, 7, _pass.Length);
                    central.Send(_package);
                    return;
                }
                else if (central.ProductID == 0 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) > 1034 ||
                         central.ProductID == 2 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) >= 1034 ||
                         central.ProductID == 4 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) > 65794 ||
                         central.ProductID == 7 && Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) > 65536)
                {
                    for (int i = 0; i < num_zonas; i += 8)
                    {
                        // From index 9 there are four blocks in a row: open, tamper, supervision
                        // and battery. Each block is 4 * (num_zonas / 32) bytes, and the byte for
                        // zones i+1..i+8 sits at offset i/8 within its block. With 64 zones and i
                        // = 16, the indices are 11, 19, 27 and 35.
                        int abertoIndex = 9 + (i / 8) % 4 + (i / 32) * 4;
                        int tamperIndex = 9 + 4 * (num_zonas / 32) + (i / 8) % 4 + (i / 32) * 4;
                        int reportingSVIndex = 9 + 8 * (num_zonas / 32) + (i / 8) % 4 + (i / 32) * 4;
                        int batteryIndex = 9 + 12 * (num_zonas / 32) + (i / 8) % 4 + (i / 32) * 4;
                        // A short reply stops the scan and keeps the zones found so far.
                        if (abertoIndex >= data.Length || tamperIndex >= data.Length ||
                            reportingSVIndex >= data.Length || batteryIndex >= data.Length)
                            break;
                        for (int j = 0; j < 8; j++)
                        {
                            // Bit j stands for zone i + j + 1, so bit 0 of the first byte is zone
                            // 1.
                            if (((data[abertoIndex] >> j) & 0x1) == 0x01)
                                zoneOpen.Add(j + 1 + i);
                            if (((data[reportingSVIndex] >> j) & 0x1) == 0x01)
                                zoneReportingSV.Add(j + 1 + i);
                            if (((data[tamperIndex] >> j) & 0x1) == 0x01)
                                zoneTamper.Add(j + 1 + i);
                            if (((data[batteryIndex] >> j) & 0x1) == 0x01)
                                zoneBattery.Add(j + 1 + i);
                        }
                    }
                    response.zoneOpen = zoneOpen;
                    response.zoneSupervision = zoneReportingSV;
                    response.zoneBattery = zoneBattery;
                    response.zoneTamper = zoneTamper;
                }
                return;
            }

            // On success, subcommands 2 to 5 report the partition and a status text keyed by the
            // subcommand itself.
            response.part = data[8] + 1;
            response.status = Const.STATUS_PARTITION_SCMD[data[1]];
        }

        /// <summary>
        /// Processa os dados de partição
        /// </summary>
        public static JObject Process(Central central, byte[] data)
        {
            // Subcommands other than 0 to 7 leave this object empty.
            dynamic response = new JObject();

            switch (data[1])
            {
                case 0: // Get Estado de Todas as partições
                    GetPartitions(data, ref response);
                    break;
                case 1: // Get Estado de 1 partição
                    GetPartition(data, ref response);
                    break;
                case 6: // Armar/Desarmar partições
                    ArmDisarmPartition(ref response);
                    break;
                default:
                    if ((data[1] >= 2) && (data[1] <= 5) || data[1] == 7)
                        UpdatePartition(central, data, ref response);

                    break;
            }

            return response;
        }

    }
}
