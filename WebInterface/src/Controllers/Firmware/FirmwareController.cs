/*
 * Starts firmware transfers to connected centrals and reports to the browser over the caller's
 * WebSocket. Both actions find the caller's socket by matching connId against the
 * WebSocketConnection list. They then find the target central in CentralController's list, resolve
 * a Central by connection origin, and construct a worker (FirmwareThreadBurst or FirmwareThread)
 * from the firmware bytes, central id, uuid and socket. updateFwCentrais flashes many centrals
 * from a firmware catalogue and sends a "fw_listIdIini" list of the ids it started. UploadFirmware
 * flashes one central with an uploaded file. The constructed workers are not kept or called again
 * here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonLib.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using WebInterface.WebSocketComm;
using WebReceiverCore;

namespace WebInterface.Controllers.Firmware
{
    /// <summary>
    /// This class is responsible manage client requests
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route(template: "api/central/fw")]
    public class FirmwareController : Controller
    {

        /// <summary>
        /// Reads connId, atuFwIdCen (central ids) and atuFwGPRS (bool) from the body.
        /// InternalException thrown here is not caught in this method, unlike in UploadFirmware.
        /// </summary>
        [HttpPost(template: "updateFwCentrais")]
        public IActionResult updateFwCentrais(dynamic json)
        {
            string arqFulFilePath;
            byte[] fileFulFw;
            int threadNum = 0;
            // This is the number of OS threads in the process at request time, and every worker
            // gets the same value next to its own threadNum.
            int nOfThreads = System.Diagnostics.Process.GetCurrentProcess().Threads.Count;
            List<int> listIdIni = new List<int>();
            WebSocketObject webSocketObject = null;
            // Linear search comparing each ConnectionId's string form with the requested id.
            List<WebSocketObject> websocketConnectionList = WebSocketConnection.GetInstance().GetList();
            for (int i = 0; i < websocketConnectionList.Count; i++)
            {
                string webConnId = websocketConnectionList[i].ConnectionId.ToString();
                if (webConnId == (string)json.connId)
                {
                    webSocketObject = websocketConnectionList[i];
                    break;
                }
            }
            if (webSocketObject == null)
            {
                throw new InternalException("Conexão inválida");
            }
            var centralList = new List<CentralConnection>();
            // A failed central list or a missing catalogue returns "OK" without sending anything
            // on the socket.
            if (!CentralController.GetList(centralList))
            {
                return Ok("OK");
            }
            var fwJson = Utils.ReadFwCentraisJsonStr();
            if (fwJson == null)
            {
                return Ok("OK");
            }

            JObject fwObject = JObject.Parse(fwJson);
            // An empty id list skips all flashing, so the final report carries an empty list.
            if (json.atuFwIdCen.Count > 0)
            {
                int[] centralIds = new int[0];
                int[] productIds = new int[0];
                dynamic tmpJson = new JObject();
                tmpJson.cmd = "fw_listIdIini";
                tmpJson.listIdCenAtuIni = new JArray();
                // Before any work starts, the page is sent a list holding only 9999, and the real
                // list follows at the end.
                tmpJson.listIdCenAtuIni.Add(9999);
                FirmwareThreadBurst.SendReportToWebPageListIni(webSocketObject, tmpJson);
                if (json.atuFwIdCen.Count > 0)
                {
                    centralIds = new int[json.atuFwIdCen.Count];
                    productIds = new int[json.atuFwIdCen.Count];
                    for (int i = 0; i < json.atuFwIdCen.Count; i++)
                    {
                        // centralIds and productIds are parallel arrays, and index i in both
                        // refers to the same requested central.
                        int idCen = (int) json.atuFwIdCen[i];
                        centralIds[i] = idCen;
                        // A panel no longer registered matches no model (-1) and is skipped.
                        CentralConnection central = centralList.FirstOrDefault(c => c.IdCentral == idCen);
                        productIds[i] = central == null ? -1 : (int)central.Central.ProductID;
                    }
                }

                // Each catalogue entry supplies modelo, fwVersion and arqRad. The firmware file is
                // loaded for every entry, even one that matches no requested central.
                for (int i = 0; i < fwObject["centrais"].Count(); i++)
                {
                    string model = (string)fwObject["centrais"][i]["modelo"];
                    int pid = Model.GetProductIdByModel(model);
                    int FwVersionCen = Utils.ConvertFwVersionToInt((string)fwObject["centrais"][i]["fwVersion"]);
                    Central central = null;
                    arqFulFilePath = (string)fwObject["centrais"][i]["arqRad"];
                    fileFulFw = Utils.ReturnFwRadInByteArray(arqFulFilePath);
                    // Example: a request for [5, 7] where both centrals report product id 3 makes
                    // the catalogue entry whose model maps to 3 start workers for both, with
                    // threadNum 0 and 1.
                    if (pid != -1 && Array.IndexOf(productIds, pid) > -1)
                    {
                        for (int j = 0; j < productIds.Length; j++)
                        {
                            if (productIds[j] == pid)
                            {
                                int idCentral = centralIds[j];
                                CentralConnection centralConn = centralList.First(c => c.IdCentral == idCentral);
                                // The CLIENT_1/CLIENT_2 lookup is tried first. The GPRS lookup is
                                // tried only when atuFwGPRS is true. A central that neither finds
                                // is skipped and left out of the report.
                                central = Central.GetCentralByOrigin_1_2(u: centralConn.Central.Uuid, originalConn: CommonLib.Models.CentralConn.CLIENT_1, bestConn: CommonLib.Models.CentralConn.CLIENT_2);
                                if (central == null)
                                {
                                    if ((bool)json.atuFwGPRS)
                                    {
                                        central = Central.GetCentralByOrigin_1_2(u: centralConn.Central.Uuid, originalConn: CommonLib.Models.CentralConn.GPRS, bestConn: CommonLib.Models.CentralConn.GPRS);
                                    }
                                }

                                if (central != null)
                                {
                                    listIdIni.Add(idCentral);
                                    using (MemoryStream fileStreamAux = new MemoryStream())
                                    {
                                        FirmwareThreadBurst fwt = new FirmwareThreadBurst(fileFulFw, centralId: idCentral, uuid: central.Uuid, ws: webSocketObject, threadNum, nOfThreads);
                                    }
                                    // threadNum counts only workers actually started, so the
                                    // indexes run 0..n-1 over them.
                                    threadNum++;
                                }
                            }
                        }
                    }
                }
            }
            // Lists every central id that got a worker, in start order, for the final
            // "fw_listIdIini" message.
            int[] listIdCenIni = listIdIni.ToArray();
            dynamic tmpJsonInitFlashCentrais = new JObject();
            tmpJsonInitFlashCentrais.cmd = "fw_listIdIini";
            tmpJsonInitFlashCentrais.listIdCenAtuIni = new JArray();
            for (int i = 0; i < listIdCenIni.Length; i++)
            {
                tmpJsonInitFlashCentrais.listIdCenAtuIni.Add(listIdCenIni[i]);
            }

            FirmwareThreadBurst.SendReportToWebPageListIni(webSocketObject, tmpJsonInitFlashCentrais);

            return Ok("OK");
        }

        /// <summary>
        /// This API Method is responsible for updating the central firmware via OTA
        /// </summary>
        /// <returns>OK if success</returns>
        [HttpPost]
        public IActionResult UploadFirmware(IFormFile file, [FromForm] string connId, [FromForm] int centralId)
        {
            WebSocketObject webSocketObject = null;
            Central central = null;
            try
            {
                // A missing connId, or one longer than 64 characters, is rejected before any
                // lookup.
                if (connId == null || connId.Length > 64)
                {
                    throw new InternalException("Central Inválida");
                }

                if (file == null)
                {
                    throw new InternalException("Arquivo Inválido");
                }

                List<WebSocketObject> websocketConnectionList = WebSocketConnection.GetInstance().GetList();
                for (int i = 0; i < websocketConnectionList.Count; i++)
                {
                    string webConnId = websocketConnectionList[i].ConnectionId.ToString();
                    if (webConnId == connId)
                    {
                        webSocketObject = websocketConnectionList[i];
                        break;
                    }
                }
                if (webSocketObject == null)
                {
                    throw new InternalException("Conexão inválida");
                }
                var centralList = new List<CentralConnection>();
                // The return value is ignored here, so a failed or empty list ends in "Central
                // inválida".
                CentralController.GetList(centralList);
                var centralConn = centralList.FirstOrDefault(c => c.IdCentral == centralId);
                // Only the CLIENT_1 origin is tried, with no fallback, unlike the batch path.
                central = centralConn == null ? null : Central.GetCentralByOrigin(u: centralConn.Central.Uuid, originalConn: CommonLib.Models.CentralConn.CLIENT_1);
                if (central == null)
                {
                    throw new InternalException($"Central inválida");
                }
                using (MemoryStream fileStreamAux = new MemoryStream())
                {
                    // The whole upload is buffered in memory, and the worker receives the bytes
                    // from ToArray.
                    file.CopyTo(fileStreamAux);
                    FirmwareThread fwt = new FirmwareThread(fileStreamAux.ToArray(), centralId: centralId, uuid: central.Uuid, ws: webSocketObject);
                }
                return Ok("OK");
            }
            catch (InternalException e)
            {
                // Only InternalException is turned into a response by InternalExceptionResponse.
                // Any other exception propagates out of the action.
                return InternalExceptionResponse.GetResponse(e);
            }
        }
    }
}
