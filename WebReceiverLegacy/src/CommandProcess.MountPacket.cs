/*
 * Builds a binary status reply for a panel from a chain of JSON replies and then sends it.
 * MountPacket switches on each reply's cmd and writes that part into the shared buffer
 * dralelinResponse at PKT offsets. It then asks for the next item through RequestPartition or
 * SendJSON. State kept between calls is controlePart1, which lets the later stages run; cmdPart,
 * the partition being asked for; and bypassZonas, the bypass flag of each zone. When the PGM reply
 * arrives, the buffer gets the clock, an account fallback and an XOR checksum, goes out through
 * SendComando, and controlePart1 is cleared.
 */
using System;

using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using System.Runtime.CompilerServices;

namespace WebReceiverLegacy
{
    partial class CommandProcess
    {
        /// <summary>
        /// Handles one panel reply and fills its part of dralelinResponse. Most branches then
        /// request the next item, so the replies form a chain: partitions, get_status, zones,
        /// get_pgm. The packet is sent only from the get_pgm branch.
        /// </summary>
        public void MountPacket(dynamic json)
        {
            // Any exception not handled inside a branch ends here, for example a non-numeric
            // particao or a zone number of 0. The stack trace is printed and no next request is
            // sent, so the chain stops for this round.
            try
            {
                // A fresh object for each call; whichever branch runs fills in its cmd and sends
                // it as the next request.
                dynamic e = new Newtonsoft.Json.Linq.JObject();
                switch ((string)json.cmd)
                {
                    case "get_particao":
                        {
                            // Starts as two zero bytes, so a reply without a valid four-character
                            // conta writes 0x00 0x00 into that partition's account bytes.
                            var cmdResponse = new byte[2];
                            // A reply with no partition number is replaced by a default for the
                            // partition held in cmdPart. It is marked "desarmada", and its account
                            // is read from the database by the panel's Uuid, so the chain can
                            // still move on.
                            if (json.particao == null)
                            {
                                dynamic defaultJson = new Newtonsoft.Json.Linq.JObject();
                                defaultJson.cmd = "get_particao";
                                defaultJson.ativada = false;
                                defaultJson.particao = this.cmdPart;
                                defaultJson.status = "desarmada";
                                int id_central = Lorrevio.Database.CentralController.GetIdCentral(this.dralelinConnection.Central.Uuid);
                                defaultJson.conta = Lorrevio.Database.CentralController.GetContaPartCentral(id_central, this.cmdPart);
                                json = defaultJson;
                            }

                            // The first partition turns the gate on: controlePart1 becomes 1, or 2
                            // when a status is present. The get_status, zone and PGM branches
                            // return at once while it is 0, so a packet is only built after
                            // partition 1 has been handled.
                            if ((int)json.particao == 1)
                            {
                                try
                                {
                                    dralelinResponse[(int)PKT.PART_1] = 1;
                                    this.controlePart1 = 1;
                                    if (json.ContainsKey("status"))
                                    {
                                        // Any status text other than "desarmada" gives 2, and
                                        // "desarmada" gives 1. With no status key, the 1 set just
                                        // above stays.
                                        dralelinResponse[(int)PKT.PART_1] = (byte)(((string)json.status != "desarmada") ? 2 : 1);
                                        this.controlePart1 = 2;
                                    }

                                    // The account is taken only when it is exactly four
                                    // characters, such as "1A2B". Any other length leaves the zero
                                    // bytes.
                                    if (json.ContainsKey("conta") == true && ((string)json.conta).Length == 4)
                                    {
                                        cmdResponse = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.conta);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Lorrevio.CommonLib.Utils.PrintError(ex.Message);
                                }
                                // These writes sit outside the try, so the account bytes are
                                // written even when parsing threw.
                                this.dralelinResponse[(int)PKT.H_CONTA_A] = cmdResponse[0];
                                this.dralelinResponse[(int)PKT.L_CONTA_A] = cmdResponse[1];
                                // Requests partition 2 and records it in cmdPart, which the
                                // default reply uses if that answer has no particao.
                                RequestPartition(2);
                                cmdPart = 2;

                            }
                            else if ((int)json.particao == 2)
                            {
                                try
                                {
                                    dralelinResponse[(int)PKT.PART_2] = 1;
                                    if (json.ContainsKey("status"))
                                        dralelinResponse[(int)PKT.PART_2] = (byte)(((string)json.status != "desarmada") ? 2 : 1);

                                    if (json.ContainsKey("conta") == true && ((string)json.conta).Length == 4)
                                    {
                                        cmdResponse = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.conta);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Lorrevio.CommonLib.Utils.PrintError(ex.Message);
                                    cmdResponse = new byte[2];
                                }
                                this.dralelinResponse[(int)PKT.H_CONTA_B] = cmdResponse[0];
                                this.dralelinResponse[(int)PKT.L_CONTA_B] = cmdResponse[1];
                                // Product IDs 0 and 4 go on to partitions 3 and 4. Every other
                                // product skips straight to get_status after partition 2.
                                switch (this.dralelinConnection.Central.ProductID)
                                {
                                    case 0:
                                    case 4:
                                        RequestPartition(3);
                                        cmdPart = 3;
                                        break;
                                    default:
                                        e.cmd = "get_status";
                                        SendJSON(e);
                                        break;
                                }
                            }
                            else if ((int)json.particao == 3)
                            {
                                try
                                {
                                    // Same rules as partition 1, but it does not touch
                                    // controlePart1.
                                    dralelinResponse[(int)PKT.PART_3] = 1;
                                    if (json.ContainsKey("status"))
                                        dralelinResponse[(int)PKT.PART_3] = (byte)((json.status != "desarmada") ? 2 : 1);

                                    if (json.ContainsKey("conta") == true && ((string)json.conta).Length == 4)
                                    {
                                        cmdResponse = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.conta);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Lorrevio.CommonLib.Utils.PrintError(ex.Message);
                                    cmdResponse = new byte[2];
                                }
                                this.dralelinResponse[(int)PKT.H_CONTA_C] = cmdResponse[0];
                                this.dralelinResponse[(int)PKT.L_CONTA_C] = cmdResponse[1];
                                RequestPartition(4);
                                cmdPart = 4;
                            }
                            else
                            {
                                // Covers partition 4 and any number outside 1 to 3. After it, the
                                // chain always goes on to get_status.
                                try
                                {
                                    dralelinResponse[(int)PKT.PART_4] = 1;
                                    if (json.ContainsKey("status"))
                                        dralelinResponse[(int)PKT.PART_4] = (byte)((json.status != "desarmada") ? 2 : 1);

                                    if (json.ContainsKey("conta") == true && ((string)json.conta).Length == 4)
                                    {
                                        cmdResponse = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.conta);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Lorrevio.CommonLib.Utils.PrintError(ex.Message);
                                    cmdResponse = new byte[2];
                                }
                                this.dralelinResponse[(int)PKT.H_CONTA_D] = cmdResponse[0];
                                this.dralelinResponse[(int)PKT.L_CONTA_D] = cmdResponse[1];
                                e.cmd = "get_status";
                                SendJSON(e);
                            }

                            break;
                        }
                    case "get_status":
                        {
                            try
                            {
                                // The return sits inside the try, so nothing is sent and the chain
                                // stops when partition 1 was never handled.
                                if (controlePart1 == 0)
                                    return;

                                // When the first battery entry is "ok", only that entry is
                                // checked. Otherwise the byte starts at 0 and becomes 0x2a if any
                                // entry is "low".
                                if (json.systemBattery[0] == "ok")
                                    this.dralelinResponse[(int)PKT.BAT] = 0x34;
                                else
                                {
                                    this.dralelinResponse[(int)PKT.BAT] = 0;
                                    for (int i = 0; i < json.systemBattery.Count; i++)
                                        if ((string)json.systemBattery[i] == "low")
                                            this.dralelinResponse[(int)PKT.BAT] = 0x2a;
                                }
                            }
                            catch
                            {
                                // A missing or malformed systemBattery lands here and leaves 0x00.
                                // The chain still goes on to ask for zones.
                                this.dralelinResponse[(int)PKT.BAT] = 0x00;
                            }

                            e.cmd = "get_zonas";
                            SendJSON(e);
                            break;
                        }
                    case "get_status_zonas":
                        {
                            if (controlePart1 == 0)
                                return;

                            // Each zone number counts from 1, so zona 3 writes bypassZonas[2] and
                            // STATUS_ZONAS + 2.
                            dynamic zonas = (Newtonsoft.Json.Linq.JArray)json.result;
                            if (zonas != null)
                            {
                                foreach (dynamic zona in zonas)
                                {
                                    // The bypass flag is cleared first, so a zone that no longer
                                    // reports bypass loses a flag set in an earlier round.
                                    this.bypassZonas[(int)zona.zona - 1] = 0x00 ;//Desabilita bypass

                                    byte estadoZona;
                                    // Order decides the state: bypass wins over disparada, and
                                    // disparada wins over open or closed. A bypassed zone that is
                                    // also disparada gets 0x81.
                                    if (zona.bypass == true)
                                        {
                                        estadoZona = 0x81;
                                        this.bypassZonas[(int)zona.zona - 1] = 0x80; //Habilita bypass
                                        }
                                    else if (zona.disparada == true)
                                        estadoZona = 0x82;
                                    else
                                        estadoZona = (byte)((zona.status == "aberta") ? (0x87) : (0x88));
                                    this.dralelinResponse[(int)PKT.STATUS_ZONAS + (int)zona.zona - 1] = estadoZona;
                                }
                            }

                            // Blocks the calling thread for one second before the PGM request goes
                            // out.
                            System.Threading.Thread.Sleep(1000);

                            e.cmd = "get_pgm";
                            // Only PGM 1 is named in the request, yet product 3's branch below
                            // reads one or two PGM entries from the reply.
                            e.pgm = 1;
                            SendJSON(e);

                            break;
                        }
                    case "get_pgm":
                        {
                            if (controlePart1 == 0)
                                return;

                            // Only the two-entry case of product 3 uses this sum. Each branch that
                            // matches none of its cases leaves the PGM byte as it was.
                            byte statePGM = 0x00;

                            if (json.ContainsKey("result") && json.result.Count > 0)
                            {
                                // Every product but 3 reads only the first entry: active gives 17
                                // and inactive gives 16.
                                if (this.dralelinConnection.Central.ProductID != 3)
                                    this.dralelinResponse[(int)PKT.PGM] = (byte)((bool)json.result[0].ativada ? 17 : 16);
                                else
                                {
                                    if (json.result.Count == 1)
                                    {
                                        if ((int)json.result[0].pgm == 1)
                                        {
                                            this.dralelinResponse[(int)PKT.PGM] = (byte)((bool)json.result[0].ativada ? 17 : 16);
                                        }
                                        else if ((int)json.result[0].pgm == 2)
                                        {
                                            this.dralelinResponse[(int)PKT.PGM] = (byte)((bool)json.result[0].ativada ? 33 : 32);
                                        }
                                    }

                                    // Each PGM adds its base (16 for PGM 1, 32 for PGM 2) plus its
                                    // active bit (1 or 2). PGM 1 active and PGM 2 inactive give
                                    // 16+1+32+0 = 49, and both active give 51.
                                    if (json.result.Count == 2)
                                    {
                                        for (int i = 0; i < json.result.Count; i++)
                                        {
                                            if ((int)(json.result[i].pgm) == 1)
                                            {
                                                statePGM += 16;
                                                statePGM += (byte)((bool)json.result[i].ativada ? 1 : 0);
                                            }
                                            else if ((int)(json.result[i].pgm) == 2)
                                            {
                                                statePGM += 32;
                                                statePGM += (byte)((bool)json.result[i].ativada ? 2 : 0);
                                            }
                                        }

                                        this.dralelinResponse[(int)PKT.PGM] = statePGM;
                                    }
                                }
                            }

                            // The server's local clock goes into the packet, each field passed
                            // through ToBCD. The year is stored as the year minus 2000.
                            var agora = System.DateTime.Now;
                            this.dralelinResponse[(int)PKT.HORA] = ToBCD((byte)agora.Hour);
                            this.dralelinResponse[(int)PKT.MIN] = ToBCD((byte)agora.Minute);
                            this.dralelinResponse[(int)PKT.SEG] = ToBCD((byte)agora.Second);
                            this.dralelinResponse[(int)PKT.DIA] = ToBCD((byte)agora.Day);
                            this.dralelinResponse[(int)PKT.MES] = ToBCD((byte)agora.Month);
                            this.dralelinResponse[(int)PKT.ANO] = ToBCD((byte)(agora.Year - 2000));
                            int id_central = Lorrevio.Database.CentralController.GetIdCentral(this.dralelinConnection.Central.Uuid);

                            // The first partition's account as four hex digits: bytes 0x12 and
                            // 0x34 give "1234". The debug line below prints this value, taken
                            // before any database fallback.
                            string conta = this.dralelinResponse[(int)PKT.H_CONTA_A].ToString("X2") + this.dralelinResponse[(int)PKT.L_CONTA_A].ToString("X2");
                            // An unknown panel returns without sending anything and leaves
                            // controlePart1 set.
                            if (id_central == -1)
                            {
                                return;
                            }
                            else
                            {

                                // A zero account, from a missing or invalid conta for partition 1,
                                // is replaced by the database account for partition 1.
                                if (conta == "0000")
                                {
                                    string cont_temp = Lorrevio.Database.CentralController.GetContaPartCentral(id_central, 1);
                                    var contaBytes = Lorrevio.CommonLib.Utils.HexToByteArray(cont_temp);
                                    this.dralelinResponse[(int)PKT.H_CONTA_A] = contaBytes[0];
                                    this.dralelinResponse[(int)PKT.L_CONTA_A] = contaBytes[1];
                                }

                                // XOR of every byte except the last, stored in the last byte.
                                // Bytes 0x01 and 0x03 followed by the checksum slot give 0x02. Any
                                // byte changed after this point would make the checksum wrong.
                                byte checksum = 0;
                                for (int i = 0; i < dralelinResponse.Length - 1; i++)
                                    checksum ^= dralelinResponse[i];
                                dralelinResponse[dralelinResponse.Length - 1] = checksum;
                                Lorrevio.CommonLib.Utils.PrintDebug("Conexão Monitoramento-Central ID: " + id_central + " - Conta: " + conta + " - Pacote respostas enviado");
                                this.dralelinConnection.SendComando(dralelinResponse);

                                // Clearing the gate makes further get_status, zone and PGM replies
                                // return early until partition 1 is handled again.
                                this.controlePart1 = 0;
                                Print("Status respondido");
                            }
                        }
                        break;
                    case "bypass":
                        // A bypass reply is passed on to CheckBypass and does not touch the packet
                        // chain.
                        CheckBypass();
                        break;
                    // Firmware replies are accepted and ignored, so they do not start a new round.
                    case "fw_update":
                        break;
                    case "fw_ack":
                        break;
                    default:
                        // Any other cmd, or a reply with no cmd, starts a new round through
                        // StartMount.
                        StartMount();
                        break;
                }
            }
            catch (Exception ex)
            {
                Lorrevio.CommonLib.Utils.PrintError(ex.StackTrace);
            }
        }

    }
}
