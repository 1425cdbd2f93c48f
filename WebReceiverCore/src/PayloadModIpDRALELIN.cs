/*
 * Handles replies from a module whose name contains "DRALELIN". Process logs the raw bytes, picks
 * a handler by the command byte data[8], and returns the JSON that the ModIpDRALELIN handlers fill
 * in through a ref parameter. Some replies chain: an open-zones reply triggers a request for
 * triggered zones, and the later reply merges both lists. cmdLoginParadox2 rewrites a received
 * login packet with the packet counter and password bytes and sends it back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using System.Linq;
using WebReceiverCore.Errors;
using WebReceiverCore.ServerToCentral;

namespace WebReceiverCore
{
    // Payload GET >> GET + MODEL
    internal class PayloadModIpDRALELIN
    {
        #region CMD: Login Paradox
        public static void cmdLoginParadox2(Central central, byte[] data)
        {
            // Any failure, including checksum verification if it throws, becomes an
            // InvalidCommandException carrying the central's UUID.
            try
            {
                CoreUtils.VerifyChecksumParadox(data);

                // Coloca o número de pacote enviado
                var packetSent = central.GetPacketSent();
                // The counter is written little-endian into bytes 3–6 of the received array
                // itself. The checksum is recomputed only after all edits, and the counter
                // advances only once the packet is built.
                data[3] = (byte)((packetSent)&0xff);
                data[4] = (byte)((packetSent >> 8) & 0xff);
                data[5] = (byte)((packetSent >> 16) & 0xff);
                data[6] = (byte)((packetSent >> 24) & 0xff);

                data[17] = CoreUtils.RetornaByteSenha(1, central.Password, "PARADOX");
                data[18] = CoreUtils.RetornaByteSenha(2, central.Password, "PARADOX");

                data = CoreUtils.CalcChecksumParadoxResposta(data);

                central.IncrPacketSent();

                central.Send(data);
            }
            catch
            {
                throw new InvalidCommandException("Error Cmd Paradox cmdLoginParadox2() UUid: " + central.Uuid);
            }
        }
        #endregion

        // Payload GET + Model
        public static JObject Process(Central central, byte[] data)
        {
            Console.WriteLine("Recebido Payload Mod IP 0x05: ========> " + BitConverter.ToString(data).Replace("-", " "));
            try
            {
                dynamic retorno = new JObject();

                // Only modules whose name contains "DRALELIN", in any case, are decoded. Any other
                // module gets an empty object.
                if (central.CentralModIP.ToUpper().Contains("DRALELIN"))
                {
                    // A command byte with no case leaves retorno as an empty object.
                    switch (data[8])
                    {
                        case 0xC0: // CMD IP
                            ModIpDRALELIN.RespCmdSet(central, data, ref retorno);
                            break;
                        case 0xCA: // GET IP
                            // Counts from bytes 11–14 are stored on the central first. The model
                            // response is then built from central.DRALELINRespGetInfo, not from
                            // this packet.
                            central.DRALELINNumParticoes = data[11];
                            central.DRALELINNumPGM = data[12];
                            central.DRALELINNumZonas = data[13];
                            central.DRALELINNumElitrificador = data[14];

                            ModIpDRALELIN.RespGetModel(central, central.DRALELINRespGetInfo, ref retorno);
                            break;
                        case 0xC2: // GET STATUS ALL PARTITION
                            // A value of -1 means no single-partition request is pending, so the
                            // reply is read as all partitions. Otherwise the thread blocks for one
                            // second and answers for the pending partition.
                            if (central.DRALELINGetPartitionInProcess == -1)
                                ModIpDRALELIN.RespPartitions(central, data, ref retorno);
                            else
                            {
                                System.Threading.Thread.Sleep(1000);
                                ModIpDRALELIN.RespPartition(central, data, ref retorno);
                            }
                            break;
                        case 0xC4: // GET ZONES ABERTAS
                            ModIpDRALELIN.RespZonasAbertas(central, data, ref retorno);
                            System.Threading.Thread.Sleep(1000);
                            // The 0xC5 request goes out one second after the open-zones reply. Its
                            // answer arrives as a separate packet, handled by the next case.
                            ServerToCentral.ModIpDRALELIN.sendDRALELINCommand_Get(central, 0xC5);
                            break;
                        case 0xC5: // GET ZONES DISPARADAS
                            ModIpDRALELIN.RespZonasDisparadas(central, data, ref retorno);
                            // retorno.error stays null when the handler set no error, and only
                            // then are open and triggered zones combined.
                            if (retorno.error == null)
                                ModIpDRALELIN.RespZonasOpenDisp(central, ref retorno);
                            break;
                        case 0xC6: // GET PGM
                            ModIpDRALELIN.RespGetPGM(central, data, ref retorno);
                            break;
                    }

                    return retorno;
                }

                return retorno;
            }
            catch
            {
                // Any exception, from indexing a short packet to a handler failure, is answered
                // with {"cmd":"wrong_cmd"}.
                dynamic erroCmd = new JObject();
                erroCmd.cmd = "wrong_cmd";
                return erroCmd;
            }
        }
    }
}
