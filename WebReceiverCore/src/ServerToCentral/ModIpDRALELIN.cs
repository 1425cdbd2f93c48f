/*
 * Turns JSON commands from an interface into request frames for a central, sends them, and reports
 * errors and status back as JSON through JsonProcess.CommandCallback. ProcessCommand is the entry
 * point: it dispatches on the cmd field, checks ids, records the pending set command on the
 * Central object, and calls one of the two frame builders. Both builders lay out a first byte
 * equal to the number of bytes before the checksum, the command byte, three bytes from
 * CoreUtils.RetornaByteSenha over the central's password, optional parameters, and an 8-bit
 * additive checksum. The frame is then copied behind the first seven bytes of the
 * CmdCabecalhoModIp header and sent. A get_status request is answered locally by RespGetTrouble
 * with a fixed report.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WebReceiverCore.Core.ServerToCentral;

namespace WebReceiverCore.ServerToCentral
{
    class ModIpDRALELIN
    {
        /// <summary>
        /// Envia comandos para GET DRALELIN Byte não setado
        /// </summary>
        /// <param name="central"></param>
        /// <param name="param0"></param>
        /// <param name="param1"></param>
        /// <returns></returns>
        public static bool sendDRALELINCommand_Get(Central central, byte command, byte? param0 = null, byte? param1 = null)
        {
            try
            {
                // The frame is always six bytes, five fixed bytes plus the checksum, so the
                // leading 0x05 matches the count that sendDRALELINCommand_Set computes for a frame
                // with no parameters.
                byte[] msg = new byte[6];
                msg[0] = 0x05;
                msg[1] = command;
                msg[2] = CoreUtils.RetornaByteSenha(1, central.Password, "DRALELIN");
                msg[3] = CoreUtils.RetornaByteSenha(2, central.Password, "DRALELIN");
                msg[4] = CoreUtils.RetornaByteSenha(3, central.Password, "DRALELIN");
                int checksum = 0;
                // The loop stops before the last slot, which still holds 0 and then receives the
                // checksum. The sum is kept in an int and only its low 8 bits survive the cast;
                // for example, bytes summing to 0x1A3 give a checksum of 0xA3.
                for (int i = 0; i < msg.Length - 1; ++i)
                {
                    checksum += msg[i];
                }
                msg[msg.Length - 1] = (byte)(checksum);

                // The header array must have room for seven header bytes plus the frame; if it is
                // shorter, Array.Copy throws and the method returns false.
                byte[] sendBytes = CoreUtils.CmdCabecalhoModIp(central);
                Array.Copy(msg, 0, sendBytes, 7, msg.Length);

                central.Send(sendBytes);
                return true;
            }
            catch
            {
                // Any exception, including one raised by central.Send, is swallowed and reported
                // only as false.
                return false;
            }
        }

        /// <summary>
        /// Envia comandos para Partição DRALELIN
        /// </summary>
        /// <param name="central"></param>
        /// <param name="param0"></param>
        /// <param name="param1"></param>
        /// <returns></returns>
        public static bool sendDRALELINCommand_Set(Central central, byte command, byte? param0 = null, byte? param1 = null)
        {
            try
            {
                // Starts with 0x07 as a placeholder, which is replaced once the optional
                // parameters are known.
                List<byte> msg = new List<byte>();
                msg.Add(0x07);
                msg.Add(command);
                msg.Add(CoreUtils.RetornaByteSenha(1, central.Password, "DRALELIN"));
                msg.Add(CoreUtils.RetornaByteSenha(2, central.Password, "DRALELIN"));
                msg.Add(CoreUtils.RetornaByteSenha(3, central.Password, "DRALELIN"));
                if (param0 != null) msg.Add((byte)param0);
                if (param1 != null) msg.Add((byte)param1);
                // The first byte becomes the count of bytes before the checksum. It is 7 with both
                // parameters, as for arm or PGM commands. It is 6 with one parameter, as for
                // bypass, and 5 with none.
                msg[0] = (byte)msg.Count;
                // The checksum is not in the list yet, so every byte so far is summed.
                int checksum = 0;
                for (int i = 0; i < msg.Count; ++i)
                {
                    checksum += msg[i];
                }
                msg.Add((byte)(checksum));
                byte[] sendBytes = CoreUtils.CmdCabecalhoModIp(central);
                // Only msg.Count bytes are copied, so header bytes past the frame keep whatever
                // CmdCabecalhoModIp put there.
                Array.Copy(msg.ToArray(), 0, sendBytes, 7, msg.Count);

                central.Send(sendBytes);
                return true;
            }
            catch
            {
                return false;
            }

        }


        /// <summary>
        /// Envia comando de erro para a Interface.
        /// </summary>
        /// <param name="central"></param>
        /// <param name="cmd"></param>
        /// <param name="error"></param>
        public static void ErrorCmd(Central central, string cmd, string error)
        {
            // The JSON carries the command name, the error code and the central's Uuid. If no
            // callback is registered, nothing is sent and nothing fails.
            dynamic json = new JObject();

            json["cmd"] = cmd;

            json["error"] = error;

            json["device"] = central.Uuid;

            JsonProcess.CommandCallback?.Invoke(json);
        }

        /// <summary>
        /// Retorna o status da Central DRALELIN.
        /// </summary>
        /// <param name="central"></param>
        public static void RespGetTrouble(Central central)
        {
            try
            {
                // The report is built entirely from constants. Zone lists stay empty,
                // communication, bell and power supply read ok, and the system battery reads no
                // battery, so no request reaches the central.
                dynamic json = new JObject();
                JArray arrayZoneSupervision = new JArray();
                JArray arrayZoneBattery = new JArray();
                JArray arrayZoneTamper = new JArray();
                JArray arraySystemBattery = new JArray();
                JArray arrayCommunication = new JArray();
                JArray arrayBell = new JArray();
                arrayCommunication.Add("ok");
                arraySystemBattery.Add("no battery");
                arrayBell.Add("ok");
                json["cmd"] = "get_status";
                json["zoneSupervision"] = arrayZoneSupervision;
                json["zoneBattery"] = arrayZoneBattery;
                json["zoneTamper"] = arrayZoneTamper;
                json["systemBattery"] = arraySystemBattery;
                json["communication"] = arrayCommunication;
                json["bell"] = arrayBell;
                json["powerSupply"] = "ok";

                json["device"] = central.Uuid;
                JsonProcess.CommandCallback?.Invoke(json);
            }
            catch
            {
                // A failure while building the report is returned to the interface as a wrong_cmd
                // error for get_status.
                ErrorCmd(central, "get_status", "wrong_cmd");
            }
        }

        /// <summary>
        /// Processa comandos DRALELIN.
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static bool ProcessCommand(Central central, dynamic json)
        {
            try
            {
                // Unknown cmd values fall to default and still return true. Only an out-of-range
                // get_particao or an exception returns false; other range errors are reported
                // through ErrorCmd and the method still returns true.
                switch ((string)json.cmd)
                {
                    case "get_model":
                        ModelInfo.GetInfoCentral(central);
                        break;
                    case "get_particao":
                        // Accepted partitions are 1 to 16 or 99, so 0 or 17 is rejected here
                        // without any error message.
                        if ((json.particao < 1 || json.particao > 16) && json.particao != 99)
                        {
                            return false;
                        }
                        // The requested partition is stored on the central before the 0xc2 request
                        // goes out.
                        central.DRALELINGetPartitionInProcess = json.particao;
                        sendDRALELINCommand_Get(central, 0xc2);
                        break;
                    case "get_particoes":
                        // While the partition count is still zero, a 0xca request is sent first
                        // with InicialGetModel set. The calling thread then blocks for 1.5 seconds
                        // before the 0xc2 request, and zones and PGMs follow the same pattern.
                        if (central.DRALELINNumParticoes == 0)
                        {
                            central.InicialGetModel = true;
                            sendDRALELINCommand_Get(central, 0xca);
                            System.Threading.Thread.Sleep(1500);
                        }

                        // Unlike get_particao, this stores -1 instead of a partition number before
                        // sending the same 0xc2 request.
                        central.DRALELINGetPartitionInProcess = -1;
                        sendDRALELINCommand_Get(central, 0xc2);
                        break;

                    case "arma_particao":
                        if ((json.id < 1 || json.id > 16) && json.id != 99)
                        {
                            ErrorCmd(central, "update_partition", "wrong_cmd");
                            break;
                        }
                        // The pending command, sub-command and id are stored on the central, and
                        // then the same values go into the frame. Arm sends 0xc1 with sub-command
                        // 1 and the id, which gives a count of seven bytes before the checksum.
                        central.DRALELIN_Tipo_Cmd_Set = 0xc1;
                        central.DRALELIN_Tipo_SubCmd_Set = 1;
                        central.DRALELIN_Id_Cmd_Set = (byte)json.id;

                        sendDRALELINCommand_Set(central, 0xc1, 1, (byte)json.id);
                        break;

                    case "desarma_particao":
                        if ((json.id < 1 || json.id > 16) && json.id != 99)
                        {
                            ErrorCmd(central, "update_partition", "wrong_cmd");
                            break;
                        }
                        central.DRALELIN_Tipo_Cmd_Set = 0xc1;
                        // Disarm differs from arm only in sub-command 0.
                        central.DRALELIN_Tipo_SubCmd_Set = 0;
                        central.DRALELIN_Id_Cmd_Set = (byte)json.id;
                        sendDRALELINCommand_Set(central, 0xc1, 0, (byte)json.id);
                        break;

                    case "get_zonas":
                        if (central.DRALELINNumZonas == 0)
                        {
                            central.InicialGetModel = true;
                            sendDRALELINCommand_Get(central, 0xca);
                            System.Threading.Thread.Sleep(1500);
                        }
                        sendDRALELINCommand_Get(central, 0xc4);
                        break;

                    case "set_bypass":
                        if ((json.zona < 1 || json.zona > 16) && json.zona != 99)
                        {
                            ErrorCmd(central, "bypass", "wrong_cmd");
                            break;
                        }

                        // Bypass does not set DRALELIN_Tipo_SubCmd_Set, so it keeps whatever value the
                        // last command left.
                        central.DRALELIN_Tipo_Cmd_Set = 0xc3;
                        central.DRALELIN_Id_Cmd_Set = (byte)json.zona;
                        // Only one parameter is passed, so the frame has six bytes before the
                        // checksum.
                        sendDRALELINCommand_Set(central, 0xc3, (byte)json.zona);
                        break;

                    case "get_pgm":
                        if (central.DRALELINNumPGM == 0)
                        {
                            central.InicialGetModel = true;
                            sendDRALELINCommand_Get(central, 0xca);
                            System.Threading.Thread.Sleep(1500);
                        }
                        sendDRALELINCommand_Get(central, 0xc6);
                        break;
                    case "set_pgm":
                        // PGM numbers must be 1 to 16; unlike partitions and zones, 99 is not
                        // accepted.
                        if (json.pgm < 1 || (json.pgm > 16))
                        {
                            ErrorCmd(central, "update_pgm", "wrong_cmd");
                            break;
                        }

                        byte ativar = 0;
                        // ativar true maps to sub-command 1 and false to 0. A value that cannot be
                        // cast to bool ends in the catch, and the method returns false.
                        if ((bool)json.ativar) ativar = 1;
                        central.DRALELIN_Tipo_Cmd_Set = 0xc7;
                        central.DRALELIN_Tipo_SubCmd_Set = ativar;
                        central.DRALELIN_Id_Cmd_Set = (byte)json.pgm;
                        sendDRALELINCommand_Set(central, 0xc7, ativar, (byte)json.pgm);
                        break;
                    case "get_status":
                        // Answered without contacting the central.
                        RespGetTrouble(central);
                        break;
                    case "disconnect":
                        JsonProcess.Disconnect(central);
                        break;

                    default:
                        break;
                }

                // True means the command was dispatched; the results of the send calls are not
                // checked.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
