/*
 * Routes traffic between the web receiver and a list of DRALELINConnection entries, one for each
 * connection callback. ConnectionCallback makes sure the central exists in the database, adds an
 * entry and refreshes the registered and online counters. CloseCallback removes and shuts down the
 * entries that carry the closing connectionId. GetEvento sends each event to the entry matching
 * both Uuid and Origin, or else to the first entry for that Uuid, and may acknowledge or drop some
 * events instead of forwarding them. CommandCallback forwards JSON commands by device Uuid, and
 * every access to the list goes through the shared static lock.
 */
namespace WebReceiverLegacy
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.Linq;
    using Lorrevio.CommonLib;
    using CommonLib.Interfaces;
    using CommonLib.Models;
    using CommonLib.Settings;
    using WebReceiverCore;
    using Lorrevio.Database;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Keeps one DRALELINConnection per panel connection. Several entries can share a Uuid; events
    /// tell them apart by Origin, and disconnects remove them by connectionId.
    /// </summary>
    public class DRALELINProcessEvento : IProcessConnection
    {
        /// <summary>
        /// Static, so every instance shares one lock for adding to, removing from and searching the
        /// connection list.
        /// </summary>
        internal static readonly object connectionLock = new object();
        /// <summary>
        /// Holds one entry per open panel connection; it is read and changed only inside
        /// connectionLock.
        /// </summary>
        private readonly List<DRALELINConnection> connection;

        /// <summary>
        /// Static, so each new instance replaces the receiver that every instance uses to send
        /// acknowledgements.
        /// </summary>
        public static WebReceiver webReceiver;
        /// <summary>
        /// Static flag set after a failed log write has triggered SetPermissionWritePath, and
        /// cleared by the next successful write, so one run of failures retries the permission
        /// change only once.
        /// </summary>
        private static bool tentativaPermissao = false;
        private CommonLib.Settings.Settings settings;
        /// <summary>
        /// Kept as object and called through dynamic, so it needs SetSettings to have supplied it
        /// before a log-write failure is reported.
        /// </summary>
        private object webSocketConnInstance;

        public delegate void SoftwareConnection();

        public DRALELINProcessEvento(WebReceiver wrx)
        {
            // PrintError returns false when the log cannot be written; write permission on the log
            // path is then set and the separator written again.
            if (!Utils.PrintError("-----------------------------------------------------"))
            {
                Utils.SetPermissionWritePath();
                Utils.PrintError("-----------------------------------------------------");
            }
            Utils.PrintError("WebReceiver inicializado com a versão: 2.X - V-2.0.34");
            Utils.PrintError("-----------------------------------------------------");
            Utils.VersionWebReceiver = "2.X";

            Utils.numConnectDRALELIN = 0;
            CoreUtils.ModRunnerWebReceiver = 2;
            webReceiver = wrx;
            connection = new List<DRALELINConnection>();
        }

        public void SetSettings(CommonLib.Settings.Settings settings, object WebSocketConnection)
        {
            this.settings = settings;
            this.webSocketConnInstance = WebSocketConnection;
        }

        public override void CommandCallback(dynamic json)
        {
            try
            {
                // Routing depends on the device Uuid, so messages without a "device" key are
                // ignored.
                if (!json.ContainsKey("device")) return;
                // get_model reaches every entry for the Uuid, one per origin; any other command
                // goes only to the first match.
                if (json.cmd == "get_model")
                {
                    List<DRALELINConnection> conns;
                    lock (connectionLock)
                    {
                        // FindAll copies the matches into a new list, so ProcessCommand runs
                        // outside the lock.
                        conns = connection.FindAll(x => x.Central.Uuid == json.device.ToString());
                    }
                    foreach (var conn in conns)
                    {
                        conn.ProcessCommand(json);
                        Utils.PrintDebug("Conexão Monitoramento-Central ID conn: " + json.device + " Origin: " + conn.Central.Origin);
                    }
                }
                else
                {
                    DRALELINConnection conn;
                    lock (connectionLock)
                    {
                        conn = connection.Find(x => x.Central.Uuid == json.device.ToString());
                    }
                    // If no entry has this Uuid, Find returns null, the call throws, and the catch
                    // below logs the message.
                    conn.ProcessCommand(json);

                }
            }
            catch (Exception e)
            {
                // Failures are only logged at debug level and never rethrown to the caller.
                Utils.PrintDebug("CommandCallback(): " + e.Message);
            }
        }

        public override void GetEvento(Evento evt)
        {
            // The settings singleton supplies the discard flags checked below.
            var s = Settings.GetInstance();
            List<DRALELINConnection> conns;
            lock (connectionLock)
            {
                conns = connection.FindAll(conn => conn.Central.Uuid == evt.Uuid);
            }
            // An event whose Uuid has no entry is dropped without acknowledgement.
            if (conns == null || conns.Count == 0) return;

            for (var i = 0; i < conns.Count; i++)
            {
                // The first entry whose Origin equals the event's Origin handles the event, then
                // the method returns.
                if (conns[i].Central.Origin == evt.Origin)
                {
                    // With a discard flag on, a module id of 3 and the matching code in the event
                    // text, the event is acknowledged with its EventCounter but not forwarded.
                    if ((s.DescartaEvt412Paradox && conns[i].Central.IdModIpCentral == 3 && evt.Event.Contains("412")) ||
                            (s.DescartaEvt354Paradox && conns[i].Central.IdModIpCentral == 3 && evt.Event.Contains("354")))
                    {
                        Utils.PrintDebug("MacAddr: " + conns[i].Central.MacAddr + " - UID: " + conns[i].Central.Uuid + " - Evento: " + evt.Event + " - EventCounter: " + evt.EventCounter + " - Descartado pelo WBX - Paradox MG/SP");
                        webReceiver.SendEventAck(conns[i].Central, evt.EventCounter);
                    }
                    else if (evt.Event.Contains("888"))
                    {
                        // Events containing "888" are neither forwarded nor acknowledged.
                        Utils.PrintDebug("MacAddr: " + conns[i].Central.MacAddr + " - UID: " + conns[i].Central.Uuid + " - Evento: " + evt.Event + " - EventCounter: " + evt.EventCounter + " - Descartado pelo WBX");
                    }
                    else
                    {
                        conns[i].SendEvento(evt);
                    }
                    return;
                }

            }

            // Reached only when no entry shares the event's Origin; the first entry for the Uuid
            // then applies the same discard rule, without the "888" check, and otherwise forwards.
            if ((s.DescartaEvt412Paradox && conns[0].Central.IdModIpCentral == 3 && evt.Event.Contains("412")) ||
                            (s.DescartaEvt354Paradox && conns[0].Central.IdModIpCentral == 3 && evt.Event.Contains("354")))
            {
                Utils.PrintDebug("MacAddr: " + conns[0].Central.MacAddr + " - UID: " + conns[0].Central.Uuid + " - Evento: " + evt.Event + " - EventCounter: " + evt.EventCounter + " - Descartado pelo WBX - Paradox MG/SP");
                webReceiver.SendEventAck(conns[0].Central, evt.EventCounter);
            }
            else
            {
                conns[0].SendEvento(evt);
            }
        }

        public override void SetConnection(IConnection connection)
        {
            // Only logs; the connection passed in is not stored.
            Utils.PrintDebug("[DRALELIN]\tSet connection to automation");
        }

        public override void ConnectionCallback(CentralObject central, Guid connectionId)
        {
            Utils.PrintDebug("UUID: " + central.Uuid);
            // A negative id means the Uuid is not yet in the database.
            var idcentral = CentralController.GetIdCentral(central.Uuid);

            // SE NAO EXISTIR ADD A CENTRAL NA BASE
            if (idcentral < 0)
            {
                Utils.PrintDebug("(WebReceiverLegacy-DRALELINProcessEvento.cs-ConnectionCallback()) Update apelido => " + central.Apelido + " - idCentral: " + idcentral.ToString());
                CentralController.AddOrUpdate(central, false);
                // The id is read again after the insert so the new entry gets the database id.
                idcentral = CentralController.GetIdCentral(central.Uuid);
            }
            else
            {
                // A known central takes its stored MacAddr, which the log lines prefer over the
                // Uuid.
                central.MacAddr = CentralController.GetCentral(idcentral)?.Central.MacAddr;
            }

            lock (connectionLock)
            {
                // An entry is added even when the Uuid already has one; Origin and connectionId
                // tell them apart later.
                connection.Add(new DRALELINConnection(central, idcentral, connectionId));
            }

            //update counters
            List<CentralConnection> cc = new List<CentralConnection>();
            CentralController.GetList(cc);
            SoftwareStatus.GetInstance().Central.Cadastradas = cc.Count;
            // GroupBy on Uuid yields one group per panel, so a panel with several connections
            // counts once as online.
            SoftwareStatus.GetInstance().Central.Online = Central.GetListInstance().GroupBy(e => e.Uuid).Distinct().Count();

            // PrintDebug returns false when the log write fails; a success clears the retry flag.
            if (Utils.PrintDebug("[DRALELIN]\t" + (central.MacAddr ?? central.Uuid) + " has connected"))
            {
                tentativaPermissao = false;
            }
            else
            {
                //necessario usar dynamic pois quem incializa DRALELINProcessEvento é o proj sharedproject, "gerenciacentrallibrary"
                dynamic jsonResponse = new JObject();
                jsonResponse.cmd = "saveMsgConnectLogsFail";
                jsonResponse.msg = "Falha ao salvar mensagem de conexão com a central C:\\Lorrevio\\WebReceiver";
                ((dynamic)webSocketConnInstance).SendToWebPage(jsonResponse);
                if (!tentativaPermissao)
                {
                    tentativaPermissao = true;
                    Utils.SetPermissionWritePath();
                }
            }

        }

        public override void CloseCallback(CentralObject central, Guid connectionId)
        {
            // Without a central nothing is removed from the list; only a log line is written.
            if (central == null)
            {
                Utils.PrintDebug("[DRALELIN]\tIt has disconnected");
                return;
            }

            Utils.PrintDebug($"[DRALELIN]\t{central.MacAddr ?? central.Uuid} has disconnected");

            List<DRALELINConnection> conns = null;

            lock (connectionLock)
            {
                // Matches by connectionId rather than Uuid, so other connections of the same panel
                // stay in place.
                conns = connection.FindAll(conn => conn.ConnectionId == connectionId);
            }

            if (conns == null) return;

            for (var i = 0; i < conns.Count; i++)
            {
                try
                {
                    if (conns.Count == 0) return;

                    lock (connectionLock)
                    {
                        var conn = conns[i];
                        i = 0;
                        // Removal, StopTimer and EndConnection run together inside the lock.
                        connection.Remove(conn);
                        conn.StopTimer();
                        conn.EndConnection();
                        conn = null;
                    }
                }
                catch (Exception e)
                {
                    // A failure on one entry is logged with its stack trace and the loop goes on.
                    Utils.PrintError(e.StackTrace);
                }

            }

            //update counters
            SoftwareStatus.GetInstance().Central.Online = Central.GetListInstance().GroupBy(e => e.Uuid).Distinct().Count();
        }
    }

}
