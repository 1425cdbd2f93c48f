/*
 * Decodes Paradox panel reply frames into JSON responses and into mask arrays kept on the Central
 * object. Each frame handler except UpdatePartition and the two set handlers first validates the
 * frame with CoreUtils.VerifyChecksumParadox, and each then reads fixed byte offsets. Status
 * handlers fill the caller's dynamic response, while the two set handlers build their own object
 * and push it through JsonProcess.CommandCallback. RespZonasAbertas and RespZonasBypassDisp store
 * open, bypass and triggered masks on the central, and RespZonasOpenBypDisp later reads all three
 * to build the zone list, so both must have run first. Any exception inside a handler becomes a
 * wrong_cmd error.
 */
using System;
using WebReceiverCore;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;


namespace WebReceiverCore
{
    internal class ModIpParadoxMgSp
    {
        /// <summary>
        /// Reads both partitions into response.result, one entry each. Bytes 24-25 belong to
        /// partition 1 and bytes 28-29 to partition 2; the first byte of each pair holds the arm
        /// and alarm bits, the second the exit-delay bit. The response is updated through ref and
        /// also returned.
        /// </summary>
        public static JObject RespPartitions(Central central, byte[] data, ref dynamic response)
        {
            try
            {

                response.cmd = "get_status_particoes";

                // On a bad checksum only cmd and error are set and no result is added.
                if (!CoreUtils.VerifyChecksumParadox(data))
                {
                    response.error = "wrong message crc";
                    return response;
                }

                byte[] byte_status_1 = new[] { data[24], data[25] };
                byte[] byte_status_2 = new[] { data[28], data[29] };

                JArray result = new JArray { };

                for (int i = 0; i < 2; i++)
                {
                    dynamic status = new JObject();
                    byte stt;
                    byte stt2;
                    status.id = i + 1;

                    if (i == 0) { stt = byte_status_1[0]; stt2 = byte_status_1[1]; }
                    else        { stt = byte_status_2[0]; stt2 = byte_status_2[1]; }

                    // Checks run in order, so later bits win: stt 0x05 sets armada, then stay, and
                    // ends as stay. With none of bits 0x01, 0x02 or 0x04 set, it stays desarmada.
                    status.status = "desarmada";
                    if ((stt & 0x01) != 0)                            
                        status.status = "armada";
                    if ((stt & 0x02) != 0)
                        status.status = "sleep";
                    if ((stt & 0x04) != 0)
                        status.status = "stay";

                    // An active exit delay in bit 0 of the second byte overrides every arm state
                    // above.
                    if ((stt2 & 0x01) == 0x01)
                        status.status = "tempo de saída";

                    // Alarm bit 0x10 is reported independently of the arm state.
                    status.disparada = (stt & 0x10) != 0;

                    result.Add(status);
                }
                response.result = result;
                return response;
                
            }
            catch (Exception)
            {
                // Any exception, such as a frame shorter than 30 bytes, lands here; fields set
                // before the failure stay on the response alongside error.
                response.cmd = "get_status_particoes";
                response.error = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// Reports the single partition chosen by central.ParadoxGetPartitionInProcess, which must
        /// be set before this reply is handled.
        /// </summary>
        public static JObject RespPartition(Central central, byte[] data, ref dynamic response)
        {
            try
            {
            
                response.cmd = "get_particao";
                if (!CoreUtils.VerifyChecksumParadox(data))
                {
                    response.error = "wrong message crc";
                    return response;
                }

                response.particao = central.ParadoxGetPartitionInProcess;
                response.ativada = true;

                byte[] byte_status_1 = new[] { data[24], data[25] };
                byte[] byte_status_2 = new[] { data[28], data[29] };

                byte stt;
                byte stt2;

                // Only the value 1 selects bytes 24-25; any other value, not just 2, reads bytes
                // 28-29.
                if (central.ParadoxGetPartitionInProcess == 1) { stt = byte_status_1[0]; stt2 = byte_status_1[1]; }
                else { stt = byte_status_2[0]; stt2 = byte_status_2[1]; }


                response.status = "desarmada";
                response.disparada = false;

                // Timers default to zero and are raised only by the delay bits below.
                response.t_entrada_1 = 0;
                response.t_entrada_2 = 0;
                response.t_saida = 0;

                if ((stt & 0x01) != 0)
                    response.status = "armada";
                if ((stt & 0x02) != 0)
                    response.status = "sleep";
                if ((stt & 0x04) != 0)
                    response.status = "stay";

                response.disparada = (stt & 0x10) != 0;
                // Unlike RespPartitions, the exit bit does not change status here; it only sets
                // t_saida to 300.
                if ((stt2 & 0x1) != 0)
                {
                    response.t_saida = 300;
                }

                // Entry timers are set when bit 0x02 is clear, so a second byte of 0x00 reports
                // 300 and 600.
                if ((stt2 & 0x2) == 0)
                {
                    response.t_entrada_1 = 300;
                    response.t_entrada_2 = 600;
                }

                // The account comes from the database, keyed by the central's id and the partition
                // number.
                var cen_id = Lorrevio.Database.CentralController.GetIdCentral(central.Uuid);
                response.conta = Lorrevio.Database.CentralController.GetContaPartCentral(cen_id, central.ParadoxGetPartitionInProcess);

                return response;

            }
            catch (Exception)
            {
                response.cmd = "get_particao";
                response.error = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// Builds the 32-zone open mask from bytes 26-29 and leaves the response untouched on
        /// success.
        /// </summary>
        public static JObject RespZonasAbertas(Central central, byte[] data, ref dynamic response)
        {
            try
            {

                if (!CoreUtils.VerifyChecksumParadox(data))
                {
                    response.cmd = "get_status_zonas";
                    response.error = "wrong_crc";
                    return response;
                }

                // A new array replaces the old one on each call; a bad checksum returns before
                // this and keeps the previous mask.
                central.ParadoxMascZonesOpen = new bool[32];

                for (int b = 0; b < 4; b++)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        // Bit i of byte b maps to zone index b*8+i. For example, data[27] = 0x04
                        // gives b = 1 and i = 2, so index 10, reported later as zone 11.
                        if ((data[26 + b] & (0x1 << i)) != 0)
                        {
                            central.ParadoxMascZonesOpen[b * 8 + i] = true;
                        }
                        else
                            central.ParadoxMascZonesOpen[b * 8 + i] = false;
                    }
                }
                return response;
                
            }
            catch (Exception)
            {
                response.cmd = "get_status_zonas";
                response.error = "wrong_cmd";
                return response;
            }
        }

        public static JObject RespZonasBypassDisp(Central central, byte[] data, ref dynamic response)
        {
            try
            {
                // Both masks are reallocated before the checksum check, so a frame that fails it
                // leaves them all false.
                central.ParadoxMascZonesBypass = new bool[32];
                central.ParadoxMascZonesDisp = new bool[32];

                if(!CoreUtils.VerifyChecksumParadox(data))
                {
                    response.cmd = "get_status_zonas";
                    response.error = "wrong_crc";
                    return response;
                }
                // Each zone has its own byte starting at offset 11, so the frame needs at least 43
                // bytes.
                for (int i=0; i<32; i++)
                {
                    // Either of the two high bits marks the zone triggered, and bit 0x08 or 0x01
                    // marks it bypassed; a byte of 0x41 sets both.
                    if ((data[11 + i] & 0x40) != 0 || (data[11 + i] & 0x80) != 0)
                        central.ParadoxMascZonesDisp[i] = true;
                    else
                        central.ParadoxMascZonesDisp[i] = false;

                    if ((data[11 + i] & 0x08) != 0 || (data[11 + i] & 0x01) != 0)
                        central.ParadoxMascZonesBypass[i] = true;
                    else
                        central.ParadoxMascZonesBypass[i] = false;
                }
                return response;
            }
            catch (Exception)
            {
                response.cmd =  "get_status_zonas";
                response.error = "wrong_cmd";
                return response;

            }
        }

        /// <summary>
        /// Takes no frame and combines the three masks already stored on the central; if any mask
        /// is null, an exception is raised and the response gets wrong_cmd.
        /// </summary>
        public static JObject RespZonasOpenBypDisp(Central central, ref dynamic response)
        {
            try
            {

                // A pending bypass command is held as a zero-based zone index, with -1 meaning
                // none. It is confirmed first with the freshly stored bypass state, then cleared
                // so it is reported only once.
                if (central.ParadoxCmdBypassInProcess > -1)
                {
                    dynamic cmd = new JObject();
                    cmd.cmd = "bypass";
                    cmd.zona = central.ParadoxCmdBypassInProcess + 1;
                    cmd.bypassed = central.ParadoxMascZonesBypass[central.ParadoxCmdBypassInProcess];
                    cmd.disp_id = Lorrevio.Database.CentralController.GetIdCentral(central.Uuid);
                    // The callback is skipped when no handler is attached.
                    JsonProcess.CommandCallback?.Invoke(cmd);

                    central.ParadoxCmdBypassInProcess = -1;
                }

                response.cmd = "get_status_zonas";

                JArray result = new JArray { };

                for (int i = 0; i < 32; i++)
                {
                    dynamic status = new JObject();

                    status.zona = i + 1;
                    status.disparada = central.ParadoxMascZonesDisp[i];
                    status.bypass = central.ParadoxMascZonesBypass[i];
                    status.status = (central.ParadoxMascZonesOpen[i]) ? "aberta" : "fechada";

                    result.Add(status);
                }

                response.result = result;

                return response;
                
            }
            catch (Exception)
            {
                response.cmd = "get_status_zonas";
                response.error = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// Handles a partition event: data[9] indexes the status text table and data[10] names the
        /// partition, with 2 meaning both.
        /// </summary>
        public static void UpdatePartition(Central central, byte[] data, ref dynamic response)
        {
            try
            {

                response.cmd = "update_partition";
                if (data[10] == 2)
                {
                    JArray result = new JArray();

                    // Both entries get the same status because the event carries a single status
                    // byte.
                    for (int i = 0; i < 2; i++)
                    {
                        dynamic status = new JObject();
                        status.id = i + 1;
                        status.status = Const.PARADOX_STATUS_PARTITION_SCMD[data[9]];

                        result.Add(status);
                    }
                    response.result = result;
                    return;
                }

                // Otherwise data[10] is zero-based, so 0 is reported as part 1.
                response.part = (data[10] + 1);
                response.status = Const.PARADOX_STATUS_PARTITION_SCMD[data[9]];

                return;
                
            }
            catch (Exception)
            {
                response.cmd = "update_partition";
                response.error = "wrong_cmd";
                return;
            }
        }

        /// <summary>
        /// Records a PGM state change and sends it straight through the command callback instead of
        /// filling a caller's response.
        /// </summary>
        public static void RespSetPGM(Central central, byte[] data)
        {
            dynamic response = new JObject();
            try
            {
                // The 16-slot mask is created on first use; a data[10] of 16 or more throws, and
                // the error object is sent instead.
                if (central.ParadoxMascPGMs==null)
                {
                    central.ParadoxMascPGMs = new bool[16];
                }
                int pgm = data[10];
                response.cmd = "update_pgm";
                response.pgm = pgm + 1;
                // Only event code 50 counts as on; every other value clears the PGM.
                if (data[9] == 50)
                {
                    central.ParadoxMascPGMs[pgm] = true;
                    response.ativada = true;
                }
                else
                {
                    central.ParadoxMascPGMs[pgm] = false;
                    response.ativada = false;
                }
                response.disp_id = Lorrevio.Database.CentralController.GetIdCentral(central.Uuid);
                JsonProcess.CommandCallback?.Invoke(response);
            }

            catch (Exception)
            {
                // A fresh object is used, so fields partly filled by the failed attempt are not
                // sent.
                dynamic response2 = new JObject();
                response2.cmd = "update_pgm";
                response2.error = "wrong_cmd";
                JsonProcess.CommandCallback?.Invoke(response2);
                
            }
        }

        /// <summary>
        /// Performs the same steps as RespSetPGM: it reports under update_pgm and writes the PGM
        /// mask from data[9] and data[10].
        /// </summary>
        public static void RespSetBypass(Central central, byte[] data)
        {
            dynamic response = new JObject();
            try
            {
                if (central.ParadoxMascPGMs==null)
                {
                    central.ParadoxMascPGMs = new bool[16];
                }
                int pgm = data[10];
                response.cmd = "update_pgm";
                response.pgm = pgm + 1;
                if (data[9] == 50)
                {
                    central.ParadoxMascPGMs[pgm] = true;
                    response.ativada = true;
                }
                else
                {
                    central.ParadoxMascPGMs[pgm] = false;
                    response.ativada = false;
                }
                response.disp_id = Lorrevio.Database.CentralController.GetIdCentral(central.Uuid);
                JsonProcess.CommandCallback?.Invoke(response);
            }

            catch (Exception)
            {
                dynamic response2 = new JObject();
                response2.cmd = "update_pgm";
                response2.error = "wrong_cmd";
                JsonProcess.CommandCallback?.Invoke(response2);
                
            }
        }
    }
}
