/*
 * Routes a JSON command for an alarm central to the handler that carries it out, with replies
 * going out through a static callback. Process needs a "device" key, picks a connected Central
 * under Central.centralLock, adjusts the password, then dispatches first on the central's
 * CentralModIP text and otherwise on the "cmd" field. Built-in replies such as "wrong_cmd" and
 * "disp_offline" pass through SendResponse, which drops null responses and does nothing while
 * CommandCallback is unset.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using WebReceiverCore.Core.ServerToCentral;
using WebReceiverCore.Core.ServerToCentral.Config;
using WebReceiverCore.ServerToCentral;

namespace WebReceiverCore
{
    public class JsonProcess
    {
        /// <summary>
        /// Static and shared by all callers, so it must be assigned before Process runs or every
        /// reply built here is silently lost.
        /// </summary>
        public static WebReceiver.CommandCallback CommandCallback;

        public static void SendResponse(JObject response)
        {
            if (response != null)
            {
                CommandCallback?.Invoke(response);
            }
        }

        /// <summary>
        /// Returns true so callers can write "return SendError();" and still report the request as
        /// handled; the failure reaches the client only as a "wrong_cmd" message.
        /// </summary>
        public static bool SendError()
        {
            dynamic response = new JObject();
            response.cmd = "wrong_cmd";
            SendResponse(response);
            return true;
        }


        /// <summary>
        /// Exceptions from Central.Disconnect are logged and swallowed, so a failed disconnect
        /// still lets Process return true.
        /// </summary>
        public static void Disconnect(Central central)
        {
            try
            {
                if (central != null)
                    central.Disconnect("JSON request");
            }
            catch (Exception ex)
            {
                Utils.PrintError(ex.Message);
                Utils.PrintError(ex.StackTrace);
            }
        }

        /// <summary>
        /// Processes json Object
        /// </summary>
        /// <param name="json">Object with all parameters</param>
        public static bool Process(dynamic json)
        {
            Central central;

            try
            {
                dynamic response;

                if (!json.ContainsKey("device"))
                {
                    return SendError();
                }

                // The lock covers only the lookup and the choice of central; the chosen central is
                // used after the lock is released.
                lock (Central.centralLock)
                {
                    var centrals = Central.GetCentral((string)json.device);
                    if (centrals == null || centrals.Count == 0)
                    {
                        // Dispositivo offline.
                        response = new JObject();
                        response.cmd = "disp_offline";
                        response.device = json.device;
                        SendResponse(response);
                        return true;
                    }
                    // The first central is the default; the loop replaces it with the first one
                    // whose Origin is GPRS or XAMEIRO, so for [other, GPRS, XAMEIRO] index 1 is
                    // used.
                    central = centrals[0];
                    for (int i = 0; i < centrals.Count; i++)
                    {
                        if (centrals[i].Origin == CommonLib.Models.CentralConn.GPRS || centrals[i].Origin == CommonLib.Models.CentralConn.XAMEIRO)
                        {
                            central = centrals[i];
                            break;
                        }
                    }
                }


                // Get password
                if (json.ContainsKey("password") && ((string)json.password).Length == 4)
                {
                    // A four-character password gets "FF" appended, so "1234" becomes "1234FF";
                    // other lengths pass unchanged.
                    json.password = (string)json.password + "FF";
                }

                // Set on every request before dispatch, so module handlers and the common handlers
                // all see this request's password on the central.
                central.Password = (string)json.password;

                // Matching is a case-insensitive substring test run in the order shown, so a name
                // containing both "PARADOX MG" and "DRALELIN" takes the first branch; a matching
                // branch always returns, so the common commands below are never reached for it.
                if (central.CentralModIP != null)
                {
                    if (central.CentralModIP.ToUpper().Contains("PARADOX MG"))
                    {
                        if (ServerToCentral.ModIpParadoxMgSp.ProcessCommand(central, json)) return true;
                        return SendError();
                    }

                    if (central.CentralModIP.ToUpper().Contains("PARADOX EVO"))
                    {
                        // Reports success without running any handler or sending a response.
                        return true;
                    }

                    if (central.CentralModIP.ToUpper().Contains("DRALELIN"))
                    {
                        if (ServerToCentral.ModIpDRALELIN.ProcessCommand(central, json)) return true;
                        return SendError();
                    }

                    if (central.CentralModIP.ToUpper().Contains("CONTACT ID"))
                    {
                        if (ModIpContactID.ProcessCommand(central, json)) return true;
                        return SendError();
                    }
                }

                // Common functions
                if (((string)json.cmd).StartsWith("config"))
                {
                    ConfigProcess.Process(central, json);
                    return true;
                }

                // Each handler sends its own replies; Process returns true once a recognized
                // handler returns, and unknown commands get "wrong_cmd".
                switch ((string)json.cmd)
                {
                    case "get_particao":
                        ServerToCentral.Partition.GetPartition(central, json);
                        break;
                    case "get_particoes":
                        ServerToCentral.Partition.GetPartitions(central, json);
                        break;
                    case "arma_particao":
                    case "desarma_particao":
                        ServerToCentral.Partition.ArmDisarm(central, json);
                        break;
                    case "get_zonas":
                        ServerToCentral.Zone.GetZonas(central, json);
                        break;
                    case "get_zona":
                        ServerToCentral.Zone.GetZona(central, json);
                        break;
                    case "set_bypass":
                        ServerToCentral.Zone.SetBypass(central, json);
                        break;
                    case "token":
                        Token.GetToken(central, json);
                        break;
                    case "get_pgm":
                        ServerToCentral.PGM.GetPGM(central, json);
                        break;
                    case "set_pgm":
                        ServerToCentral.PGM.SetPGM(central, json);
                        break;
                    case "get_model":
                        ModelInfo.GetInfoCentral(central);
                        break;
                    case "get_status":
                        Trouble.GetTrouble(central, json);
                        break;
                    case "fw_upload":
                        FwUpdate.Upload(central, json);
                        break;
                    case "fw_commit":
                        FwUpdate.Commit(central);
                        break;
                    case "disconnect":
                        Disconnect(central);
                        break;
                    case "get_voltages":
                        Diagnostics.GetVoltages(central);
                        break;
                    default:
                        return SendError();
                }
                return true;
            }
            catch (WebReceiverCore.Errors.InvalidCommandException)
            {
                return SendError();
            }
            catch (Exception ex)
            {
                // Other failures are only logged; no response is sent, and the false result is the
                // only signal to the caller.
                Utils.PrintError("JSONProcess(): " + ex.Message);
                return false;
            }
        }
    }
}
