/*
 * Turns JSON commands for one central into either binary frames sent to it or JSON replies handed
 * to JsonProcess.CommandCallback. ProcessCommand picks a handler from the "cmd" string. The PGM
 * handlers build a frame with CoreUtils.CmdCabecalhoLorrevio, send it with central.Send, and
 * rethrow any failure as InvalidCommandException. The partition, zone and status handlers build
 * replies from fixed values and empty arrays. Every reply, including errors from ErrorCmd, carries
 * the central's Uuid under "device" and is dropped when no callback is registered.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using System;
using static WebReceiverCore.WebReceiver;
using WebReceiverCore.Core.ServerToCentral;
using WebReceiverCore.Errors;

namespace WebReceiverCore.ServerToCentral
{
    class ModIpContactID
    {
        public static void GetPGM(Central central, dynamic json)
        {
            try
            {
                // The converted password is not stored. If this conversion throws, no frame is
                // sent and the failure is reported as InvalidCommandException.
                Utils.HexToByteArray((string)json.password);
                // Read request: second header byte 0x02 and a payload length of 0, so nothing is
                // copied after the header.
                byte[] data = CoreUtils.CmdCabecalhoLorrevio(0x0A, 0x02, 0, central);
                central.Send(data);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("GetPGM(): " + ex.Message);
            }
        }

        public static void SetPGM(Central central, dynamic json)
        {
            try
            {
                byte[] bytes = new byte[2];
                // The JSON pgm number starts at 1 but the frame byte starts at 0: pgm 1 becomes 0
                // and pgm 3 becomes 2. A missing or non-numeric pgm throws and is rewrapped below.
                bytes[0] = (byte)(json.pgm - 1);
                bytes[1] = (byte)((bool)json.ativar ? 1 : 0);
                // Write request: second header byte 0 and a payload length of 2, unlike the 0x02
                // used by GetPGM.
                byte[] data = CoreUtils.CmdCabecalhoLorrevio(0x0A, 0, bytes.Length, central);
                // The two payload bytes go at indexes 7 and 8 of the frame returned for that
                // payload length.
                Array.Copy(bytes, 0, data, 7, bytes.Length);
                central.Send(data);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("SetPGM(): " + ex.Message);
            }
        }

        public static void RespGetPartition(Central central, dynamic json)
        {
            try
            {
                dynamic r = new JObject();
                r.cmd = "get_particao";
                r.particao = json.particao;
                r.ativada = false;
                r.status = "desarmada";
                r.disparada = false;
                // The account number comes from the database in two steps: first the central's id
                // by its Uuid, then the account for that id and the requested partition. Any
                // failure here lands in the catch and sends a "wrong_cmd" error instead.
                int id = CentralController.GetIdCentral(central.Uuid);
                r.conta = CentralController.GetContaPartCentral(id, (int)json.particao);
                r.t_entrada_1 = 0;
                r.t_entrada_2 = 0;
                r.t_saida = 0;
                r["device"] = central.Uuid;

                CommandCallback commandCallback = JsonProcess.CommandCallback;
                if (commandCallback != null)
                {
                    commandCallback(r);
                }
            }
            catch
            {
                ErrorCmd(central, "get_particao", "wrong_cmd");
            }
        }

        /// <summary>
        /// Always replies with an empty "result" array.
        /// </summary>
        public static void RespGetPartitions(Central central)
        {
            try
            {
                dynamic r = new JObject();
                r.cmd = "get_status_particoes";
                JArray partitions = new JArray();
                r["result"] = partitions;
                r["device"] = central.Uuid;
                CommandCallback commandCallback = JsonProcess.CommandCallback;
                if (commandCallback != null)
                {
                    commandCallback(r);
                }
            }
            catch
            {
                ErrorCmd(central, "get_status_particoes", "wrong_cmd");
            }
        }

        /// <summary>
        /// Always replies with an empty "result" array, in the same shape as RespGetPartitions.
        /// </summary>
        public static void RespGetZonas(Central central)
        {
            try
            {
                dynamic r = new JObject();
                r.cmd = "get_status_zonas";
                JArray zones = new JArray();
                r["result"] = zones;
                r["device"] = central.Uuid;
                CommandCallback commandCallback = JsonProcess.CommandCallback;
                if (commandCallback != null)
                {
                    commandCallback(r);
                }
            }
            catch
            {
                ErrorCmd(central, "get_status_zonas", "wrong_cmd");
            }
        }

        /// <summary>
        /// Replies with fixed trouble values: empty zone lists, "no battery" for the system
        /// battery, and "ok" for communication, bell and power supply.
        /// </summary>
        public static void RespGetTrouble(Central central)
        {
            try
            {
                dynamic r = new JObject();
                r.cmd = "get_status";

                JArray zoneSupervision = new JArray();
                JArray zoneBattery = new JArray();
                JArray zoneTamper = new JArray();
                JArray systemBattery = new JArray();
                systemBattery.Add("no battery");
                JArray communication = new JArray();
                JArray bell = new JArray();
                communication.Add("ok");
                bell.Add("ok");

                r.cmd = "get_status";

                r.zoneSupervision = zoneSupervision;
                r.zoneBattery = zoneBattery;
                r.zoneTamper = zoneTamper;
                r.systemBattery = systemBattery;
                r.communication = communication;
                r.bell = bell;
                r.powerSupply = "ok";

                r["device"] = central.Uuid;

                CommandCallback commandCallback = JsonProcess.CommandCallback;
                if (commandCallback != null)
                {
                    commandCallback(r);
                }
            }
            catch
            {
                ErrorCmd(central, "get_status", "wrong_cmd");
            }
        }

        /// <summary>
        /// Sends a reply with the original command name and an error code. It has no try block of
        /// its own, so an exception here propagates to the caller.
        /// </summary>
        public static void ErrorCmd(Central central, string cmd, string error)
        {
            dynamic r = new JObject();
            r["cmd"] = cmd;
            r["error"] = error;
            r["device"] = central.Uuid;
            CommandCallback commandCallback = JsonProcess.CommandCallback;
            if (commandCallback != null)
            {
                commandCallback(r);
            }
        }

        /// <summary>
        /// Returns true for every cmd that completes without throwing, including cmd values matched
        /// by no case, which do nothing. Returns false when reading cmd or running a handler
        /// throws. The response builders catch their own errors and report them through ErrorCmd,
        /// so they normally return true here.
        /// </summary>
        public static bool ProcessCommand(Central central, dynamic json)
        {
            try
            {
                string cmd = (string)json.cmd;
                switch (cmd)
                {
                    case "get_model":
                        ModelInfo.GetInfoCentral(central);
                        break;

                    case "get_particao":
                        RespGetPartition(central, json);
                        break;

                    case "get_particoes":
                        RespGetPartitions(central);
                        break;

                    case "get_zonas":
                        RespGetZonas(central);
                        break;

                    case "get_pgm":
                        GetPGM(central, json);
                        break;

                    case "set_pgm":
                        SetPGM(central, json);
                        break;

                    case "get_status":
                        RespGetTrouble(central);
                        break;

                    case "disconnect":
                        JsonProcess.Disconnect(central);
                        break;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
