/*
 * Bridges alarm panels and a monitoring link. Events from panels enter through GetEvento, are
 * filtered, saved and queued by AddEvent, and are then acknowledged to the panel through
 * webReceiver. SendEvento writes one event to the monitoring link as an ASCII frame ending in byte
 * 0x14. The connection callbacks keep panel records, online counts and the shared
 * CentralData.listStartDisconnection in step: a close adds the Uuid, and a reconnect of a known
 * panel or a get_model reply removes it. SetConnection must run before SendEvento or
 * SendKeepAlive; both raise SoftwareStatus Monitoring.SentWithoutACK, and ReceiveCallback passes
 * single-byte 0x06 replies to MessageQueue.AckReceived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommonLib.Interfaces;
using CommonLib.Models;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using WebInterface;
using WebInterface.Controllers;
using WebInterface.WebSocketComm;
using WebReceiverCore;
using WebReceiverService.Models;

namespace WebReceiverService
{
    internal class ProcessEvento : IProcessConnection
    {
        /// <summary>
        /// Outbound path to the panels: GetEvento sends event ACKs through it and
        /// ConnectionCallback sends get_model commands through it.
        /// </summary>
        private readonly WebReceiver webReceiver;
        /// <summary>
        /// Monitoring link stored by SetConnection; SendEvento dereferences it without a null
        /// check.
        /// </summary>
        private IConnection connection;
        /// <summary>
        /// One-shot flag: after a failed save the write-permission repair runs once, and only a
        /// later successful save in AddEvent re-arms it.
        /// </summary>
        private bool tentativaPermissao;
        /// <summary>
        /// Number of repeat sends of the event held in ultIdEvento; reset to 0 when a different
        /// IdEvento is sent or when the link is closed for lack of ACK.
        /// </summary>
        private int quantEnvEvtCount;
        /// <summary>
        /// IdEvento of the last event passed to SendEvento; it starts at 0, so an event with
        /// IdEvento 0 counts as a repeat on its first send.
        /// </summary>
        private long ultIdEvento;
        /// <summary>
        /// Baseline of SentWithoutACK for the keep-alive watchdog: it follows the counter down and
        /// jumps up to it when a close is triggered.
        /// </summary>
        private int quantEnvKeepAlive;
        public ProcessEvento(WebReceiver webReceiver)
        {
            // Caso não tenha permissão de escrita na pasta C:/Lorrevio
            if (Utils.PrintError("-----------------------------------------------------") == false)
            {
                // The separator is printed again after the repair, and its result is not checked a
                // second time.
                Utils.SetPermissionWritePath();
                Utils.PrintError("-----------------------------------------------------");
            }

            Utils.PrintError("WebReceiver inicializado com a versão: 3.X - V-3.0.40"); // "V" oficial do Web Receiver
            Utils.PrintError("-----------------------------------------------------");

            Utils.VersionWebReceiver = "3.X"; // "V" geral do Web Receiver
            CoreUtils.ModRunnerWebReceiver = 1;

            this.webReceiver = webReceiver;
            // Starting with an empty list drops any Uuids recorded earlier; CloseCallback adds to
            // it, and ConnectionCallback and CommandCallback remove from it.
            CentralData.listStartDisconnection = new List<string>();
        }

        public override void SetConnection(IConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Returns true when the event is accepted, which lets GetEvento ACK it to the panel; true
        /// also covers events discarded on purpose, and false means only a failed save or enqueue.
        /// </summary>
        public bool AddEvent(Evento evento)
        {
            var settings = Settings.GetInstance();
            var centralConnection = CentralController.GetCentral(evento.Uuid);
            // Events whose code contains 888 are dropped without saving or queueing, yet they
            // still return true, so the panel gets its ACK.
            if (evento.Event.Contains("888"))
            {
                Utils.PrintDebug("MacAddr: " + centralConnection.Central.MacAddr + " - UID: " + centralConnection.Central.Uuid +
                                " - Evento: " + evento.Event + " - EventCounter: " + evento.EventCounter + " - Descartado pelo WBX");
                return true;
            }

            // For panels with IdModIpCentral 3, codes 412 and 354 can be discarded by setting;
            // they are saved with flag 1 and reported to the web page but never added to
            // MessageQueue.
            if (((settings.DescartaEvt412Paradox && (centralConnection.Central.IdModIpCentral == 3)) && evento.Event.Contains("412")) ||
                ((settings.DescartaEvt354Paradox && (centralConnection.Central.IdModIpCentral == 3)) && evento.Event.Contains("354")))
            {
                Utils.PrintDebug("MacAddr: " + centralConnection.Central.MacAddr + " - UID: " + centralConnection.Central.Uuid +
                                " - Evento: " + evento.Event + " - EventCounter: " + evento.EventCounter + " - Descartado pelo WBX - Paradox MG/SP");
                // If this save fails, the event falls through to the normal save-and-queue path
                // below.
                if (EventController.SaveEventToDB(ref evento, 1))
                {
                    WebSocketEvento.Send(evento);
                    dynamic ackEvent = new Newtonsoft.Json.Linq.JObject();
                    ackEvent.cmd = "ackEvent";
                    ackEvent.idEvento = evento.IdEvento;
                    WebSocketConnection.GetInstance().SendToWebPage(ackEvent);
                    return true;
                }
            }

            // Short-circuit order: the event is queued only after the database save succeeds, and
            // a failed enqueue after a good save still takes the failure path.
            if (EventController.SaveEventToDB(ref evento, 0) && MessageQueue.GetInstance().Add(evento))
            {
                tentativaPermissao = false;
                WebSocketEvento.Send(evento);
                return true;
            }

            dynamic saveEventFail = new Newtonsoft.Json.Linq.JObject();
            saveEventFail.cmd = "saveEventFail";
            saveEventFail.msg = "Falha ao salvar o evento na pasta: C:\\Lorrevio\\WebReceiver";
            WebSocketConnection.GetInstance().SendToWebPage(saveEventFail);

            // Without the flag, every failed event would rerun the permission repair.
            if (!tentativaPermissao)
            {
                tentativaPermissao = true;
                Utils.SetPermissionWritePath();
            }

            return false;
        }

        /// <summary>
        /// Entry point for each event from a panel. The ACK is sent only when AddEvent returns
        /// true, so a rejected event gets no ACK, and any exception is logged and swallowed.
        /// </summary>
        public override void GetEvento(Evento evt)
        {
            try
            {
                SoftwareStatus.GetInstance().Central.LastEventReceived = DateTime.Now;

                if (AddEvent(evt))
                {
                    // PendingEvents mirrors the MessageQueue length after the enqueue.
                    SoftwareStatus.GetInstance().Monitoring.PendingEvents = MessageQueue.GetInstance().GetQueue().Count;

                    // A failure while recording the account is logged but does not stop the ACK
                    // below.
                    try 
                    {
                        var idCentral = CentralController.GetIdCentral(evt.Uuid);
                        AccountProcess.GetInstance().Add(idCentral, evt.Conta, evt.Particao, DateTime.Now);
                    }
                    catch
                    {
                        Utils.PrintDebug("GetEvento - Falha ao salvar ao inserir envento na fila EventCounter: " + evt.EventCounter);
                    }

                    // The counter is stored on the entry found by both Uuid and Origin.
                    Central.GetCentralByOrigin(evt.Uuid, evt.Origin).LastEventCounter = evt.EventCounter;
                    webReceiver.SendEventAck(evt, evt.EventCounter);
                    SoftwareStatus.GetInstance().Central.LastEventReceived = DateTime.Now;
                }
            }
            catch
            {
                Utils.PrintDebug("GetEvento - Falha ao salvar o evento recebido da central EventCounter: " + evt.EventCounter);
            }
        }

        /// <summary>
        /// Builds a frame of the host prefix, a space, 18, Conta formatted with X4, Event, Particao
        /// as two digits and Zona as three digits; with Particao 1 and Zona 5 the frame ends in
        /// 01005 followed by the terminator.
        /// </summary>
        public void SendEvento(Evento evt)
        {
            // The prefix is 5000 when this side is the client of the link and 500000 otherwise.
            var host = connection.IsClient() ? "5000" : "500000";
            var strEvt = string.Format("{0} 18{1:X4}{2}{3:D2}{4:D3}T", host, evt.Conta, evt.Event, evt.Particao, evt.Zona);
            var buff = Encoding.ASCII.GetBytes(strEvt);
            // The trailing T in the format string is a placeholder: after ASCII encoding it is
            // overwritten with byte 0x14, the same terminator SendKeepAlive writes.
            buff[buff.Length - 1] = 0x14;
            Utils.PrintDebug("Central Uid: " + evt.Uuid + " - IdEvento: " +
                           evt.IdEvento + " - EventCounter: " + evt.EventCounter + " - Evento Conta: " + evt.Conta + " - Event: " +
                           evt.Event + " - Particao: " + evt.Particao + " - Zona: " + evt.Zona + " =====>>> Evento enviado para o monitoramento");

            if (connection.IsClient())
            {
                if (connection.IsConnected())
                {
                    // Resend watchdog with a post-increment compare: the first send of an IdEvento
                    // sets the count to 0, and the ninth consecutive send of the same IdEvento
                    // closes the client link (count 7 > 6).
                    if (this.ultIdEvento != evt.IdEvento)
                    {
                        ultIdEvento = evt.IdEvento;
                        quantEnvEvtCount = 0;
                    }
                    else
                    {
                        if (quantEnvEvtCount++ > 6)
                        {
                            Utils.PrintError("Monitoring Client - CloseConnection() - 6x envio evt sem ACK");
                            quantEnvEvtCount = 0;
                            connection.CloseConnection();
                        }
                    }
                }
                else
                {
                    // While disconnected, the counters stay as they are and the frame is still
                    // passed to Send below.
                    Utils.PrintError("Monitoring Client - not connected");
                }
            }
            else
            {
                try
                {
                    // Same watchdog with a limit of 10: the thirteenth consecutive send of one
                    // IdEvento closes the server-side link.
                    if (this.ultIdEvento != evt.IdEvento)
                    {
                        ultIdEvento = evt.IdEvento;
                        quantEnvEvtCount = 0;
                    }
                    else
                    {
                        if (quantEnvEvtCount++ > 10)
                        {
                            Utils.PrintError("Monitoring Server - CloseConnection() - 10x envio evt sem ACK");
                            quantEnvEvtCount = 0;
                            connection.CloseConnectionMonitoringServer();
                        }
                    }
                }
                catch
                {
                    Utils.PrintError("KeepAlive fail ");
                }
            }

            // The frame is sent in every branch, and each send raises SentWithoutACK, which
            // SendKeepAlive also watches.
            connection.Send(buff);
            SoftwareStatus.GetInstance().Monitoring.SentWithoutACK++;
        }

        /// <summary>
        /// Sends the configured keep-alive text after mapping each 's' to a space and each 'T' to
        /// byte 0x14, so "AsT" becomes 'A', ' ', 0x14. Every exception, including one from an unset
        /// connection, is logged and swallowed.
        /// </summary>
        public void SendKeepAlive()
        {
            try
            {
                var buffSend = Encoding.ASCII.GetBytes(Settings.GetInstance().KeepAlive);
                for (int i = 0; i < buffSend.Length; i++)
                {
                    if (buffSend[i] == 's') 
                    {
                        buffSend[i] = (byte)' ';
                    }
                    else if (buffSend[i] == 'T') 
                    { 
                        buffSend[i] = 0x14; 
                    }
                }

                connection.Send(buffSend);

                //append a new timestamp
                SoftwareStatus.GetInstance().Monitoring.LastKeepAliveSent = DateTime.Now;
                // Post-increment: qntEnvSemResp is the count before this keep-alive, and it
                // includes frames sent by SendEvento.
                int qntEnvSemResp = SoftwareStatus.GetInstance().Monitoring.SentWithoutACK++;
                if (connection.IsClient())
                {
                    if (connection.IsConnected())
                    {
                        // Worked case: with a baseline of 0, the close happens when the count read
                        // is 11. The baseline then becomes 11, so another close needs a read above
                        // 21, unless the count first falls below the baseline and lowers it.
                        if (qntEnvSemResp < quantEnvKeepAlive)
                        {
                            quantEnvKeepAlive = qntEnvSemResp;
                        }
                        else if (qntEnvSemResp > quantEnvKeepAlive + 10)
                        {
                            quantEnvKeepAlive = qntEnvSemResp;
                            Utils.PrintError("Monitoring Client - CloseConnection() - 10x envio KeepAlive sem resposta");
                            connection.CloseConnection();
                        }
                    }
                    else
                    {
                        Utils.PrintError("Monitoring Client envio KeepAlive - not connected");
                    }
                }
                else
                {
                    // The server side applies the same rule without the connected check and closes
                    // through CloseConnectionMonitoringServer.
                    if (qntEnvSemResp < quantEnvKeepAlive)
                    {
                        quantEnvKeepAlive = qntEnvSemResp;
                    }
                    else if (qntEnvSemResp > quantEnvKeepAlive + 10)
                    {
                        quantEnvKeepAlive = qntEnvSemResp;
                        Utils.PrintError("Monitoring Client - CloseConnection() - 10x envio KeepAlive sem resposta");
                        connection.CloseConnectionMonitoringServer();
                    }
                }
            }
            catch
            {
                Utils.PrintError("catch - SendKeepAlive() - fail");
            }
        }

        /// <summary>
        /// Only a buffer of exactly one byte equal to 0x06 counts as an ACK; a 0x06 inside a longer
        /// buffer is ignored.
        /// </summary>
        public override void ReceiveCallback(byte[] data, int length)
        {
            if ((data != null) && (length == 1) && (data[0] == 0x06))
            {
                MessageQueue.GetInstance().AckReceived();
            }
        }

        /// <summary>
        /// Runs when a panel connects. An unknown Uuid (id below 0) is stored as received. A known
        /// one keeps its stored name, MAC, firmware and connection time, which are copied onto the
        /// incoming object before its status is published.
        /// </summary>
        public override void ConnectionCallback(CentralObject central, Guid connectionGuid)
        {
            var idCentral = CentralController.GetIdCentral(central.Uuid);

            if (idCentral < 0)
            {
                Utils.PrintDebug("(ProcessConnection.cs-ConnectionCallback() idCentral < 0) Update apelido => " + central.Apelido + 
                                " - idCentral: " + idCentral);
                CentralController.AddOrUpdate(central, false);

            } else {
                var centralConnection = CentralController.GetCentral(central.Uuid);

                Utils.PrintDebug("(ProcessConnection.cs-ConnectionCallback()) Update apelido => " + centralConnection.Central.Apelido +
                                " - idCentral: " + idCentral);

                centralConnection.Central.LastConnection = DateTime.Now;

                CentralController.AddOrUpdate(centralConnection.Central, false);

                central.Apelido = centralConnection.Central.Apelido;
                central.MacAddr = centralConnection.Central.MacAddr;
                central.VersaoFW = centralConnection.Central.VersaoFW;
                central.LastConnection = centralConnection.Central.LastConnection;

                // This removal runs only for panels already known; the branch for a new panel
                // skips it.
                int idx = CentralData.listStartDisconnection.FindIndex(r => r == central.Uuid);
                if (idx > -1)
                {
                    CentralData.listStartDisconnection.RemoveAt(idx);
                }
            }
            
            EventConnection.GetInstance().UpdateStatus(central, ConnectionStatus.CONNECTED);
            SoftwareStatus.GetInstance().Central.Cadastradas = CentralController.GetCount();
            SoftwareStatus.GetInstance().Central.Online = Central.GetUniqueCountConnected();

            Utils.PrintDebug((central.MacAddr ?? central.Uuid) + " has connected (Origin: " + central.GetOrigin() + ")");

            // The get_model command asks the panel for its model data; JSON with cmd get_model is
            // handled by CommandCallback.
            dynamic getModel = new Newtonsoft.Json.Linq.JObject();
            getModel.cmd = "get_model";
            getModel.device = central.Uuid;
            webReceiver.SendCommand(getModel);
        }

        /// <summary>
        /// Marks the panel disconnected and records its Uuid in listStartDisconnection at most
        /// once; a null central is only logged.
        /// </summary>
        public override void CloseCallback(CentralObject central, Guid connectionGuid)
        {
            if (central != null) {
                Utils.PrintDebug((central.MacAddr ?? central.Uuid) + " has disconnected");
                EventConnection.GetInstance().UpdateStatus(central, ConnectionStatus.DISCONNECTED);
                // Grouping by Uuid makes each Uuid count once; Distinct over the groups does not
                // change that count.
                SoftwareStatus.GetInstance().Central.Online = Central.GetListInstance().GroupBy(centr => centr.Uuid).Distinct().Count();

                int idx = CentralData.listStartDisconnection.FindIndex(r => r == central.Uuid);
                if (idx == -1)
                {
                    CentralData.listStartDisconnection.Add(central.Uuid);
                }
            }
            else {
                Utils.PrintDebug("It has disconnected");
            }
            
        }

        /// <summary>
        /// Handles only get_model replies and returns at once for any other command. The device
        /// Uuid must match a known central, because its Central fields are dereferenced without a
        /// check.
        /// </summary>
        public override void CommandCallback(dynamic json)
        {
            if (!json.ContainsKey("cmd") || json.cmd != "get_model")
            {
                return;
            }

            CentralConnection central = CentralController.GetCentral((string)json.device);

            int idx = CentralData.listStartDisconnection.FindIndex(r => r == central.Central.Uuid);
            if (idx > -1 )
            {
                CentralData.listStartDisconnection.RemoveAt(idx);
            }

            central.Central.VersaoHW = (string)json.hw_version;
            central.Central.VersaoFW = (string)json.fw_version;
            central.Central.MacAddr = (string)json.mac_addr;

            dynamic centralOnline = new Newtonsoft.Json.Linq.JObject();
            centralOnline.cmd = "central_online";
            centralOnline.device = central.Central.Uuid;

            // Each reported account is echoed in central_online and also written through
            // ContaController.UpdateConta; without a contas key, the message carries no accounts
            // at all.
            if (json.ContainsKey("contas"))
            {
                var contas = new Newtonsoft.Json.Linq.JArray();
                for (int j = 0; j < json.contas.Count; j++)
                {
                    uint particao = json.contas[j].particao;
                    string conta = json.contas[j].conta;
                    dynamic jsonConta = new Newtonsoft.Json.Linq.JObject();
                    jsonConta.conta = conta;
                    jsonConta.particao = particao;
                    contas.Add(jsonConta);
                    ContaController.UpdateConta(central.IdCentral, particao, conta);
                }

                // An empty contas array falls back to the accounts saved for this Uuid, where Key
                // is the partition and Value is the account.
                if (contas.Count == 0)
                {
                    var contasSalvas = ContaController.GetContas(central.Central.Uuid);
                    if (contasSalvas.Count > 0)
                    {
                        foreach (var item in contasSalvas)
                        {
                            dynamic jsonConta = new Newtonsoft.Json.Linq.JObject();
                            jsonConta.conta = item.Value;
                            jsonConta.particao = item.Key;
                            contas.Add(jsonConta);
                        }
                    }
                }
                centralOnline.contas = contas;
            }

            // ProductID is set only when the model name resolves to a ProductParams_t; otherwise
            // the previous value stays.
            var produto = Model.GetByModelName((string)json.model);
            if (produto is ProductParams_t)
            {
                var controlador = (ProductParams_t)produto;
                central.Central.ProductID = (uint)controlador.modelo;
            }

            Utils.PrintDebug("(WebReceiverService-Monitoramento-ProcessConnection.cs-CommandCallback()) Update apelido => " + central.Central.Apelido +
                            " - idCentral: " + central.IdCentral);

            CentralController.AddOrUpdate(central.Central, false);
            // The null-conditional call sends central_online only when a handler is attached, and
            // only after the central has been saved.
            PacketProcess.CommandCallback?.Invoke(centralOnline);
        }
    }
}
