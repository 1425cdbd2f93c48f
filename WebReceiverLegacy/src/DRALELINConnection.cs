/*
 * Links one central, reached through the web receiver, to a monitoring socket (Connection). It
 * turns central events into fixed 16-byte ASCII frames, sends one-byte keep-alives and a 30-byte
 * handshake, and passes other received data to CommandProcess. A binary semaphore guards status
 * and LastSent, which the keep-alive timer thread, SendEvento and ReceiveCallback all share. The
 * expected order is: SoftwareConnectionCallback asks for get_model; when that command reaches
 * ProcessCommand, the MAC and accounts are stored and the handshake is sent; after that, status,
 * PGM and bypass commands are forwarded. If no 0x2B reply arrives within 2.5 s, AckTimeout resets
 * the state and starts the sequence again.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using CommonLib.utils;
using System.Text;
using CommonLib.Models;
using WebReceiverCore;

namespace WebReceiverLegacy {
    class DRALELINConnection {
        Connection connection;
        /// <summary>
        /// Counter of the event last passed to SendEvento. It is reset to -1 whenever the session
        /// is reset.
        /// </summary>
        private int eventCounter;
        private uint dralelinEventCounter;
        /// <summary>
        /// Counter of the last event the monitoring side acknowledged. SendEvento only transmits
        /// events whose counter is above it.
        /// </summary>
        private int dralelinLastEventCounter;
        /// <summary>
        /// Stays true until a get_model command has produced a handshake. While it is true,
        /// ProcessCommand drops forwarded commands.
        /// </summary>
        bool firstCommand;
        private byte[] macAddr;
        public Guid ConnectionId { get; private set; }
        public CentralObject Central { get; private set; }

        /// <summary>
        /// Initial and maximum count are both 1, so at most one thread at a time reads or changes
        /// status and LastSent.
        /// </summary>
        internal volatile System.Threading.Semaphore semaphore = new System.Threading.Semaphore(1, 1);
        System.Timers.Timer timer;
        DateTime LastSent;
        /// <summary>
        /// TIMEOUT means the line is free, WAITING_ACK follows a keep-alive, and ONGOING follows an
        /// event frame until its ACK arrives.
        /// </summary>
        private SemaphoreStatus status = SemaphoreStatus.TIMEOUT;
        private readonly System.Timers.Timer timerAck;
        private readonly CommandProcess commandProcess;
        public readonly string[] contas;
        private readonly int centralId;
        private int cmdPart;

        public DRALELINConnection(CentralObject central, int centralId, Guid connectionId) {
            this.centralId = centralId;
            this.firstCommand = true;
            this.commandProcess = new CommandProcess(this);
            Central = central;
            ConnectionId = connectionId;
            // Colons are stripped before the hex conversion, so the MAC is kept as raw bytes for
            // logging.
            if (Central.MacAddr != null) {
                macAddr = Utils.HexToByteArray(Central.MacAddr.Replace(":", ""));
            }

            Utils.PrintDebug("Central " + (Central.MacAddr ?? Central.Uuid) + " (GUID: " + connectionId + ") connected on " + Central.GetOrigin());
            connection = new Connection(central);
            // Callbacks are registered before StartConnection so that data or close events
            // arriving right after the start are not lost.
            connection.SetReceiveCallback(ReceiveCallback);
            connection.SetConnectionCallback(SoftwareConnectionCallback);
            connection.SetCloseCallback(SoftwareCloseConnection);

            connection.StartConnection();

            timer = new System.Timers.Timer();
            timer.Elapsed += SendKeepAlive;
            // A keep-alive goes out every 55 s. The ack timer below stays disabled until
            // SendHandshake arms it.
            timer.Interval = 55000;
            timer.Enabled = true;

            timerAck = new System.Timers.Timer();
            timerAck.Elapsed += AckTimeout;
            timerAck.Interval = 2500;
            timerAck.Enabled = false;
            contas = new string[2];
        }

        public byte[] GetMacAddr() {
            return macAddr;
        }

        private void SendKeepAlive(object source, ElapsedEventArgs e) {
            semaphore.WaitOne();
            try {
                // After 4 s without a send, any pending wait is treated as lost, so a missing ACK
                // cannot block the line for good.
                if ((DateTime.Now - LastSent).TotalSeconds > 4.0)
                    status = SemaphoreStatus.TIMEOUT;

                // A keep-alive is skipped only while an event awaits its ACK. In the WAITING_ACK
                // state another keep-alive is still sent.
                if (status != SemaphoreStatus.ONGOING) {
                    status = SemaphoreStatus.WAITING_ACK;
                    byte[] buf = new byte[] { 0x40 };
                    connection.Send(buf);

                    LastSent = DateTime.Now;

                    SoftwareStatus.GetInstance().Monitoring.LastKeepAliveSent = DateTime.Now;
                }
            } finally {
                semaphore.Release();
            }
        }

        public void EndConnection() {
            // Closing runs before Dispose because SoftwareCloseConnection still reads
            // connection.MacAddr.
            SoftwareCloseConnection();
            connection.Dispose();
        }

        public void StopTimer() {
            timer.Stop();
            timer.Dispose();
            // The field is left null, so a second call would fail on timer.Stop().
            timer = null;
        }

        public void SoftwareCloseConnection() {
            // Resets the counters so the next session starts again from get_model and the
            // handshake.
            this.firstCommand = true;
            this.eventCounter = -1;
            this.dralelinEventCounter = 0;
            this.dralelinLastEventCounter = -1;
            int idCentral = CentralController.GetIdCentralMacAddr(connection.MacAddr);
            string conta = CentralController.GetContaPartCentral(idCentral, 1);
            Utils.PrintDebug("Conexão Monitoramento-Central ID: "+idCentral+" - Conta: "+conta+" - Desconectada");
            connection.CloseConnection();
        }

        public void SendEvento(Lorrevio.CommonLib.Evento evt) {
            semaphore.WaitOne();
            try {
                if ((DateTime.Now - LastSent).TotalSeconds > 4.0)
                    status = SemaphoreStatus.TIMEOUT;

                // If the line is busy, the call returns without sending or queuing the event.
                if (status == SemaphoreStatus.TIMEOUT) {
                    Utils.PrintDebug((((macAddr == null) ? evt.Uuid : (BitConverter.ToString(macAddr).Replace("-", ":"))) + " (GUID: " + ConnectionId + " on " + Central.GetOrigin() + ") -> " + evt.ToString()));
                    status = SemaphoreStatus.ONGOING;
                    // A leading 'E' becomes '1' and any other first character becomes '3'; for
                    // example "E130" becomes "1130" and "R130" becomes "3130".
                    evt.Event = (evt.Event[0] == 'E' ? '1' : '3') + evt.Event.Substring(1); // Envio em formado DRALELIN pra central InterIP
                    // Layout: '$', account, event, 2-digit partition, 3-digit zone, one character
                    // 0x30 plus the counter mod 16, then '0'. For account "1234", event "1130",
                    // partition 1, zone 5 and counter 18, this gives "$123411300100520". Counters
                    // 10 to 15 map to ':' through '?'.
                    string str = (string.Format("${0}{1}{2:D2}{3:D3}{4}0", evt.Conta, evt.Event, evt.Particao, evt.Zona, (char)(0x30 + (evt.EventCounter % 16))));
                    byte[] buf = Encoding.UTF8.GetBytes(str);
                    // This assumes a 4-character account and a 4-character event, so that index 15
                    // is the trailing '0'. That byte is replaced by a zero byte.
                    buf[15] = 0;
                    eventCounter = evt.EventCounter;

                    // An event that was already acknowledged is not sent again. Only the ack to
                    // the web receiver is repeated. The status still stays ONGOING until an ACK
                    // arrives or 4 s pass.
                    if(eventCounter > dralelinLastEventCounter){
                        connection.Send(buf);
                    } else {
                        Utils.PrintError("Reenvia o ACK para a central-módulo-IP - conta:" + evt.Conta + "  eventCounter: " + eventCounter + " - CodEv: "+evt.Event);
                        DRALELINProcessEvento.webReceiver.SendEventAck(this.Central,eventCounter);
                    }               
                    LastSent = DateTime.Now;

                    SoftwareStatus.GetInstance().Monitoring.LastSentEvent = DateTime.Now;
                }
            } finally {
                semaphore.Release();
            }
        }

        void AckTimeout(Object source, ElapsedEventArgs e) {
            try {
                // Reached 2.5 s after a handshake if no 0x2B came back. Any exception here, such
                // as a null macAddr, is swallowed.
                Utils.PrintError(BitConverter.ToString(this.macAddr).Replace("-", ":") + " Moni has a bug");
                firstCommand = true;
                eventCounter = -1;
                dralelinEventCounter = 0;
                // Asks for the model again; the answer leads to a new handshake, which re-arms
                // this timer.
                SoftwareConnectionCallback();
            } catch(Exception) {}
            // System.Timers.Timer repeats by default, so it is disabled here even when the steps
            // above fail.
            timerAck.Enabled = false;
        }

        public void ReceiveCallback(byte[] data, int length) {
            // An ACK is exactly two bytes, 0x40 followed by a nonzero byte. A 0x40 0x00 pair falls
            // through to CommandProcess.
            if (length == 2 && data[0] == 0x40 && data[1] != 0) {// EITA ACK
                Utils.PrintDebug((macAddr == null ? Central.Uuid : (BitConverter.ToString(macAddr).Replace("-", ":"))) + " (GUID: " + ConnectionId
                   + " on " + Central.GetOrigin() + ") -> ACK Received");
                semaphore.WaitOne();
                // ONGOING means this ACK confirms the pending event. Any other status means it
                // answers a keep-alive.
                if (status == SemaphoreStatus.ONGOING) {
                    dralelinLastEventCounter = eventCounter;
                    Utils.PrintDebug((macAddr == null ? Central.Uuid : (BitConverter.ToString(macAddr).Replace("-", ":")))
                       + " (GUID: " + ConnectionId + " on " + Central.GetOrigin() + ") -> " + eventCounter + " ok - eventcounter confirmado pelo monitoramento");
                    DRALELINProcessEvento.webReceiver.SendEventAck(this.Central, eventCounter);

                    SoftwareStatus.GetInstance().Monitoring.LastEventAck = DateTime.Now;
                } else {
                    SoftwareStatus.GetInstance().Monitoring.LastKeepAliveReceived = DateTime.Now;
                }
                // Either kind of ACK frees the line for the next event or keep-alive.
                status = SemaphoreStatus.TIMEOUT;
                semaphore.Release();
            } else if (length == 1 && data[0] == 0x2B) {
                Utils.PrintSuccess(BitConverter.ToString(macAddr).Replace("-", ":") + " has authenticated on Moni");
                timerAck.Enabled = false;
            } else {
                commandProcess.Process(data);
            }
        }

        public void SoftwareConnectionCallback() {
            dynamic json = new JObject();
            json.cmd = "get_model";
            json.device = Central.Uuid;

            // The web receiver's reply to get_model is what drives ProcessCommand to send the
            // handshake.
            DRALELINProcessEvento.webReceiver.SendCommand(json);//CONNECTED
        }

        public void SendComando(byte[] data) {
            try {
                this.connection.Send(data);
            } catch (Exception e) {
                // A failed send closes the link instead of passing the exception on to the caller.
                connection.CloseConnection();
                Utils.PrintError("SendComando(): Connection not found Exception: " + e.Message);
            }
        }

        public void SendHandshake(string[] contas) {
            // Layout: 0x21, 15 bytes of 0xFF at 1..15, six decimal digits of centralId at 16..21,
            // two bytes from each account at 22..25, and four fixed bytes at 26..29.
            byte[] hs = new byte[30];
            int j = 0;

            hs[j++] = 0x21;
            for (int i = 0; i < 15; i++) {
                hs[j++] = 0xFF;
            }

            int id = this.centralId;
            for (int i = 0; i < 6; i++) {
                // Digits are written most significant first. For example, centralId 1234 gives
                // 0,0,1,2,3,4. Only the lowest six digits are kept.
                hs[j + 5 - i] = (byte)(id % 10);
                id /= 10;
            }
            j += 6;

            // Each account string must convert to at least two bytes; "0000" gives two zero bytes.
            byte[] conta = Utils.HexToByteArray(contas[0]);
            hs[j++] = conta[0];
            hs[j++] = conta[1];
            conta = Utils.HexToByteArray(contas[1]);
            hs[j++] = conta[0];
            hs[j++] = conta[1];

            hs[j++] = 0x10;
            hs[j++] = 0xA2;
            hs[j++] = 0x06;
            hs[j++] = 0x08;

            try {
                //send handshake
                string imei = hs[16].ToString("D2") + hs[17].ToString("D2") + hs[18].ToString("D2") + hs[19].ToString("D2") + hs[20].ToString("D2") + hs[21].ToString("D2");
                string conta1 = Lorrevio.Database.CentralController.GetContaPartCentral(this.centralId, 1);
                Utils.PrintDebug("Conexão Monitoramento-Central ID: " + this.centralId + " - Imei: " + imei + " - Conta: " + conta1 + " - handshake enviado");
                this.connection.Send(hs);
                // The ack timeout is armed only after the send has succeeded.
                timerAck.Enabled = true;
            } catch {
                Utils.PrintError("SendHandshake(): Connection not found");
            }
        }

        public void ProcessCommand(dynamic json) {
            try {
                #region Process
                /********* GET CONTA ***********/
                if (json.cmd == "get_particao" && json.particao == 0) {
                    return;
                }

                // Status, PGM and bypass commands are forwarded only after the handshake has been sent.
                // Before that, they are dropped.
                if (!firstCommand && (json.cmd == "get_particao"
                        || (json.cmd == "get_status" || json.cmd == "get_status_zonas")
                        || json.cmd == "get_pgm" || json.cmd == "bypass")) {
                    // The device field is removed before CommandProcess builds the packet.
                    json.Remove("device");
                    commandProcess.MountPacket(json);
                } else if (json.cmd == "get_model") {
                    // Both handshake accounts default to "0000" when the central reports fewer
                    // than two.
                    string[] contasHandshake = new string[2];
                    contasHandshake[0] = "0000";
                    contasHandshake[1] = "0000";
                    Lorrevio.CommonLib.Utils.PrintSuccess("Central " + this.Central.Uuid + " -> " + (json.mac_addr));
                    //captura mac da central
                    if (this.Central.MacAddr != json.mac_addr.ToString()) {
                        this.Central.MacAddr = (string)json.mac_addr;
                        CentralController.UpdateMacAddr(this.Central);

                    }
                    #region contas/particoes
                    if (json.ContainsKey("contas")) {
                        CentralConnection centralConnection = Lorrevio.Database.CentralController.GetCentral((string)json.device);
                        centralConnection.Central.VersaoHW = json.hw_version;
                        centralConnection.Central.VersaoFW = json.fw_version;
                        centralConnection.Central.MacAddr = json.mac_addr;
                        Utils.PrintDebug("(WebReceiverLegacy-DRALELINConnection.cs-ProcessCommand()) Update apelido => " + centralConnection.Central.Apelido + " - idCentral: " + centralConnection.IdCentral);
                        CentralController.AddOrUpdate(centralConnection.Central, false);

                        var contasAux = new JArray();
                        //captura as contas e particoes informadas pela central
                        for (int i = 0; i < json.contas.Count; i++) {
                            uint particao = (uint)json.contas[i].particao;
                            string conta = json.contas[i].conta;
                            dynamic jsonConta = new JObject();
                            jsonConta.conta = conta;
                            // Only the first two accounts go into the handshake, but every account
                            // is saved through ContaController.
                            if (i < 2)
                                contasHandshake[i] = conta;

                            jsonConta.particao = particao;
                            contasAux.Add(jsonConta);
                            ContaController.UpdateConta(centralConnection.IdCentral, particao, conta);
                        }

                        // A central that reports no accounts is saved with partition 1 and account
                        // "0000".
                        if (contasAux.Count == 0) {
                            dynamic jsonConta = new JObject();
                            jsonConta.conta = "0000";
                            jsonConta.particao = 1u;
                            ContaController.UpdateConta(centralConnection.IdCentral, 1, "0000");
                        }
                    }
                    #endregion contas/particoes

                    this.macAddr = Utils.HexToByteArray(json.mac_addr.ToString().Replace(":", ""));
                    // The connection's MAC is updated before the handshake so that later close
                    // logging looks up the right central.
                    this.connection.MacAddr = json.mac_addr;
                    this.SendHandshake(contasHandshake);
                    // This is set even if the handshake send failed, because SendHandshake handles
                    // that failure internally.
                    this.firstCommand = false;
                }
                #endregion Process
            } catch (Exception e) {
                // Errors are logged and not rethrown, so a malformed command only skips the rest
                // of this method.
                Utils.PrintError("ProcessCommand(): " + e.Message);
                Utils.PrintError("ProcessCommand(): " + e.StackTrace);
            }
        }
    }
}
