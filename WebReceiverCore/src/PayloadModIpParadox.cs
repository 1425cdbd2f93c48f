/*
 * Drives a session with a module whose name contains "PARADOX MG" and turns its replies into JSON.
 * Each received packet goes through fixed steps in order. First, login state is updated from
 * data[7]. Then, once logged in, at most one pending command held in central.ParadoxCmd is sent.
 * Finally, a 0x50 or 0x40 reply is decoded into retorno by the ModIpParadoxMgSp handlers. Flags
 * kept on the central link each request to the reply that arrives in a later packet.
 * cmdLoginParadox2 answers a login prompt by rewriting the received packet.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using System.Threading;
using WebReceiverCore.Errors;
using WebReceiverCore.ServerToCentral;

namespace WebReceiverCore
{
    // Payload GET >> GET + MODEL
    internal class PayloadModIpParadox
    {
        #region CMD: Login Paradox
        public static void cmdLoginParadox2(Central central, byte[] data)
        {
            // Any failure surfaces as InvalidCommandException, which Process catches and turns
            // into wrong_cmd.
            try
            {
                CoreUtils.VerifyChecksumParadox(data);

                // Coloca o número de pacote enviado
                var packetSent = central.GetPacketSent();
                // The counter goes little-endian into bytes 3–6 and the password bytes into 17–18
                // of the caller's array, so Process sees these bytes changed afterwards. data[7]
                // is not among them. The checksum is recomputed last.
                data[3] = (byte)((packetSent)&0xff);
                data[4] = (byte)((packetSent >> 8) & 0xff);
                data[5] = (byte)((packetSent >> 16) & 0xff);
                data[6] = (byte)((packetSent >> 24) & 0xff);

                data[17] = CoreUtils.RetornaByteSenha(1, central.Password, "PARADOX");
                data[18] = CoreUtils.RetornaByteSenha(2, central.Password, "PARADOX");

                data = CoreUtils.CalcChecksumParadoxResposta(data);

                // The counter advances only after the packet is built, just before sending.
                central.IncrPacketSent();

                central.Send(data);
            }
            catch
            {
                throw new InvalidCommandException("Error Cmd Paradox cmdLoginParadox2() UUid: " + central.Uuid);
            }
        }
        #endregion

        //Payload GET + Model
        public static JObject Process(Central central, byte[] data)
        {
            Console.WriteLine("Recebido Payload Mod IP 0x05: ========> " + BitConverter.ToString(data).Replace("-", " "));
            try
            {
                dynamic retorno = new JObject();

                // Other module names skip every step below and get an empty object.
                if (central.CentralModIP.ToUpper().Contains("PARADOX MG"))
                {
                    // A high nibble of 0x70 while no login is in progress marks the session as not
                    // logged in, which holds back pending commands.
                    if ((data[7] & 0xF0) == 0x70 && !central.CmdLoginInProcess)
                    {
                        central.CmdLoginActive = false;
                    }

                    //LANÇA COMANDO DE LOGIN DE NOVO
                    if ((data[7] & 0xF0) == 0x00 && central.CmdLoginInProcess)
                        cmdLoginParadox2(central, data);

                    //LOGIN COM SUCESSO
                    if ((data[7]) == 0x10 && central.CmdLoginInProcess)
                    {
                        // An exact 0x10 during a login ends it. The session becomes active, the
                        // UTC login time is recorded, and the thread sleeps 500 ms. The
                        // pending-command step below can then run on this same packet.
                        central.CmdLoginInProcess = false;
                        central.CmdLoginActive = true;
                        central.UltimoLogin = DateTime.UtcNow;
                        System.Threading.Thread.Sleep(500);
                    }

                    #region CentralParadoxMg SP >> Cmd -> Parede/Particao/PGM - On/Off/PulsoPGM/PulsoAll
                    // ParadoxCmd 255 (0xFF) means nothing is pending. Each case clears it before
                    // Send, so a command goes out once. A value with no case stays pending,
                    // untouched.
                    if (central.ParadoxCmd != 255 && central.CmdLoginActive)
                    {
                        byte[] packetSend = null;
                        switch (central.ParadoxCmd)
                        {
                            case 0x01: //Get Partitions
                                packetSend = ServerToCentral.ModIpParadoxMgSp.sendParadoxCommand_Get(central, 0x01);
                                central.ParadoxCmd = 0xFF;
                                central.Send(packetSend);
                                break;
                            case 0x00: //Get Zones
                                packetSend = ServerToCentral.ModIpParadoxMgSp.sendParadoxCommand_Get(central, 0x00);
                                central.ParadoxCmd = 0xFF;
                                central.Send(packetSend);
                                break;
                            // Set commands pass the command byte unchanged, plus
                            // central.ParadoxCmdParam0, to sendParadoxCommand_Set.
                            case 0x02://Particao Armada
                            case 0x03://Particao Desarmada
                            case 0x04://Ativar/Desativar PGM
                            case 0x05://Bypass Zona
                                packetSend = ServerToCentral.ModIpParadoxMgSp.sendParadoxCommand_Set(central, central.ParadoxCmd, central.ParadoxCmdParam0);
                                central.ParadoxCmd = 0xFF;
                                central.Send(packetSend);
                                break;
                            // Built, cleared and sent the same way as the set commands above.
                            case 0x10://Pusar PGM
                                packetSend = ServerToCentral.ModIpParadoxMgSp.sendParadoxCommand_Set(central, central.ParadoxCmd, central.ParadoxCmdParam0);
                                central.ParadoxCmd = 0xFF;
                                central.Send(packetSend);
                                break;
                            case 0x32:
                            case 0x33: //Sirene
                                packetSend = ServerToCentral.ModIpParadoxMgSp.sendParadoxCommand_Set(central, central.ParadoxCmd, central.ParadoxCmdParam0);
                                central.ParadoxCmd = 0xFF;
                                central.Send(packetSend);
                                break;
                        }
                    }
                    #endregion

                    #region pLogged >> Payload 0x50
                    // Replies with high nibble 0x50 are read by the sub-command in data[10], while
                    // 0x40 replies below use data[9]. A packet has one high nibble, so at most one
                    // of the two blocks runs.
                    if ((data[7] & 0xF0) == 0x50)
                    {
                        switch (data[10])
                        {
                            //pLogged >> Payload 0x50,0x01 >> Get Partitions
                            case 0x01:
                                // A value of -1 means no single-partition request is pending, so
                                // the reply is read as all partitions. Otherwise only the pending
                                // partition is answered.
                                if (central.ParadoxGetPartitionInProcess == -1)
                                    ModIpParadoxMgSp.RespPartitions(central, data, ref retorno);
                                else
                                    ModIpParadoxMgSp.RespPartition(central, data, ref retorno);
                                break;
                            //pLogged >> Payload 0x50,0x00 >> Get Zone Open
                            case 0x00:
                                // ParadoxCmdInProcess is false while open zones are read and set
                                // true afterwards. This arms the 0x02 case for the bypass reply
                                // requested next.
                                central.ParadoxCmdInProcess = false;//Cmd Zona Bypass
                                ModIpParadoxMgSp.RespZonasAbertas(central, data, ref retorno);
                                central.ParadoxCmdInProcess = true;
                                //pLogged >> Payload 0x50,0x02 >> Get Zone Bypass
                                var packetSend = ServerToCentral.ModIpParadoxMgSp.sendParadoxCommand_Get(central, 0x02);
                                central.Send(packetSend);
                                break;
                            //pLogged Resp >> Get Zone Bypass: 
                            case 0x02:
                                // A 0x02 reply is used only while the flag is set. The flag is
                                // cleared only when the handlers set no error, so after an error a
                                // later 0x02 reply is still accepted.
                                if (central.ParadoxCmdInProcess)
                                {
                                    ModIpParadoxMgSp.RespZonasBypassDisp(central, data, ref retorno);
                                    if (retorno.error == null)
                                    {
                                        ModIpParadoxMgSp.RespZonasOpenBypDisp(central, ref retorno);

                                        central.ParadoxCmdInProcess = false;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    #endregion

                    #region pLogged >> Payload 0x40
                    if ((data[7] & 0xF0) == 0x40)
                    {
                        switch (data[9])
                        {
                            case 0x02:
                            case 0x03:
                            case 0x04:
                            case 0x05:
                                ModIpParadoxMgSp.UpdatePartition(central, data, ref retorno);
                                break;
                            case 0x10:
                                // Stores data[10] for the bypass and requests zones. That reply
                                // starts the 0x00 then 0x02 chain above.
                                central.ParadoxCmdBypassInProcess = data[10];
                                var packetSend = ServerToCentral.ModIpParadoxMgSp.sendParadoxCommand_Get(central, 0x00); // Get Zones
                                central.Send(packetSend);
                                break;
                            case 0x32:
                            case 0x33:
                                // RespSetPGM takes no retorno, so this case adds nothing to the
                                // returned object.
                                ModIpParadoxMgSp.RespSetPGM(central, data);
                                break;
                        }
                    }
                    #endregion

                    return retorno;
                }

                return retorno;
            }
            catch
            {
                // Any exception yields {"cmd":"wrong_cmd"}, including the InvalidCommandException
                // from a login resend or an index past a short packet.
                dynamic erroCmd = new JObject();
                erroCmd.cmd = "wrong_cmd";
                return erroCmd;
            }
        }
    }
}
