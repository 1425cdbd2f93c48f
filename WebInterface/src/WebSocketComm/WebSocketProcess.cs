/*
 * Routes JSON messages between browser WebSocket clients and devices. ProcessRequest parses a
 * client frame and answers local queries itself: the connection id, the device list and a
 * per-connection device filter. For other commands it turns a numeric disp_id into the device's
 * Uuid and passes the message to the WebReceiver singleton, or to a new CloudThread for
 * cloud_join. CommandCallback handles the reverse direction: it swaps the device field for a
 * numeric disp_id, records firmware version replies, passes firmware acks to both firmware threads
 * and forwards everything else to web pages.
 */
using CommonLib.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using WebInterface.Controllers;

namespace WebInterface.WebSocketComm
{
    public class WebSocketProcess
    {
        /// <summary>
        /// Changes json in place. The device field is replaced by its looked-up id in disp_id, so
        /// forwarded messages carry only disp_id. Messages without cmd are silently dropped.
        /// </summary>
        public static void CommandCallback(dynamic json)
        {
            if (json.ContainsKey("device"))
            {
                json.disp_id = CentralController.GetIdCentral(json.device.ToString());
                json.Remove("device");
            }
            
            if (json.ContainsKey("cmd"))
            {
                if (json.cmd == "fw_version")
                {
                    CentralConnection central = CentralController.GetCentral((int)json.disp_id);
                    if(central == null)
                    {
                        // A version reply for an unknown device is discarded.
                        return;
                    }
                    central.Central.VersaoFW = json.version;
                    Utils.PrintDebug("(WebInterface-WebSocketProcess()) Update apelido => " + central.Central.Apelido  + " - idCentral: " + json.disp_id);
                    // Saves the new firmware version through the controller.
                    CentralController.AddOrUpdate(central.Central, false);
                    return;
                }

                // A fw_ack whose result is not "ack" falls to the else branch and reaches web
                // pages, while successful acks are not forwarded. Both firmware threads get every
                // ack.
                if (json.cmd == "fw_ack" && json.result == "ack")
                {
                    global::WebInterface.Controllers.Firmware.FirmwareThread.Ack((int)json.disp_id);
                    global::WebInterface.Controllers.Firmware.FirmwareThreadBurst.Ack((int)json.disp_id);
                }
                else
                {
                    WebSocketConnection.GetInstance().SendToWebPage(json);
                }
            }
        }
        public static void ListCentrais(System.Net.WebSockets.WebSocket webSocket)
        {
            dynamic json = new JObject();
            json.cmd = "list_centrais";
            List<CentralConnection> list = new List<CentralConnection>();
            CentralData.GetList(list);

            // The list is serialized with the shared JsonFormat settings and parsed back into a
            // JArray so it can be attached to the dynamic JObject.
            json.result = JArray.Parse(JsonConvert.SerializeObject(list, global::WebInterface.Controllers.JsonSettings.JsonFormat));

            WebSocketConnection.SendToSocket(webSocket, json);

        }
        public static void ProcessRequest(WebSocketObject ws, byte[] data, int length)
        {
            WebSocket webSocket = ws.WebSocket;
            dynamic user_output = new JObject();
            try
            {
                // Only the first length bytes are decoded. Invalid JSON throws and is answered
                // with wrong_cmd by the catch.
                dynamic json = JObject.Parse(Encoding.UTF8.GetString(data, 0, length));

                if (json.ContainsKey("cmd") == false)
                {
                    user_output.cmd = "wrong_cmd";
                    WebSocketConnection.SendToSocket(webSocket, user_output);
                    return;
                }

                else if (json.cmd == "listenDevice")
                {
                    // Sets which device this connection listens to and sends no reply. A missing
                    // devId fails the cast and ends in the catch.
                    ws.FilterDeviceId = (int)json.devId;
                    return;
                }
                else if (json.cmd == "list_centrais")
                {
                    ListCentrais(webSocket);
                    return;
                }
                else if (json.cmd == "get_conn_id")
                {
                    user_output.cmd = "get_conn_id";
                    user_output.connId = ws.ConnectionId.ToString();
                    WebSocketConnection.SendToSocket(webSocket, user_output);
                    return;
                }
                else
                {
                    // The client addresses devices by numeric id, so the id is resolved to the
                    // device's Uuid in the device field before forwarding.
                    if (json.ContainsKey("disp_id"))
                    {
                        CentralConnection central = CentralController.GetCentral((int)json.disp_id);
                        if (central != null)
                        {
                            json.device = central.Central.Uuid;
                        }
                        else
                        {
                            dynamic output = new JObject();
                            output.cmd = "disp_not_found";
                            WebSocketConnection.SendToSocket(webSocket, output);
                            return;
                        }

                    }

                    if (json.cmd == "cloud_join")
                    {
                        // The constructor is relied on to do the work, since the instance is not
                        // kept.
                        CloudThread cloudThread = new CloudThread(ws, json);
                        return;
                    }
                    WebReceiverCore.WebReceiver webReceiver = WebReceiverCore.WebReceiver.GetInstance();
                    webReceiver.SendCommand(json);
                }
            }
            catch (Exception _error)
            {
                // Any exception, including one from forwarding or sending, is answered with
                // wrong_cmd.
                user_output.cmd = "wrong_cmd";
                Utils.PrintError(_error.ToString());
                WebSocketConnection.SendToSocket(webSocket, user_output);
            }
        }
    }
}
