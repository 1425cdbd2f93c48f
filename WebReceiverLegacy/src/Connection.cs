/*
 * Keeps a TCP client link to the main server named in Settings, retrying on a 30-second timer
 * until it connects. StartConnection builds the SimpleTcpClient through InitConnection when none
 * exists, arms the timer and connects. Each timer tick calls StartConnection again, and the
 * Connected event handler stops the timer. Connected raises a static connection counter shared by
 * every instance and sets the monitoring flag; CloseConnection lowers the counter and clears the
 * flag once it reaches zero. The connection and receive callbacks are invoked without a null
 * check, so they must be set before the client raises events.
 */
using CommonLib.Interfaces;
using CommonLib.Models;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using SimpleTcp;
using System;
using System.Timers;
using static WebReceiverLegacy.DRALELINProcessEvento;

namespace WebReceiverLegacy
{
    class Connection : IConnection
    {
        SoftwareConnection ConnectionCallback;
        SoftwareConnection CloseCallback;
        IConnection.ReceiveCallback receiveCallback;
        public string MacAddr { get; set; }

        private readonly object _lock = new object();
        // Guards the shared counter numConnectDRALELIN and the monitoring flag it drives.
        private static readonly object counterLock = new object();
        private SimpleTcpClient client;

        private readonly Timer timer;
        private readonly CentralObject Central;

        public Connection(CentralObject central)
        {
            Central = central;
            // AutoReset is left at its default of true, so while enabled the timer fires every
            // interval and each tick retries the connection.
            timer = new Timer();
            timer.Elapsed += TimeoutConnection;
            timer.Interval = (30 * 1000); // Espera 30 segundos rpa respodder com o dado.(001)
            timer.Enabled = false;
        }

        public void StartConnection()
        {
            try
            {
                lock (_lock)
                {
                    // The timer is re-armed just before Connect, so an attempt that fails or never
                    // reaches Connected is retried on the next tick.
                    timer.Enabled = false;

                    // An existing client is reused across retries and is rebuilt only after
                    // CloseConnection or a failure other than a timeout has set it to null.
                    if (client == null)
                    {
                        InitConnection();
                    }

                    timer.Enabled = true;
                    client.Connect();
                }
            }
            catch (TimeoutException)
            {
                // A timeout keeps the current client and simply waits for the next tick.
                timer.Enabled = true;
            }
            catch (Exception)
            {
                // Any other failure disposes the client and rebuilds it from the current server
                // settings before the next retry.
                client?.Dispose();
                client = null;
                InitConnection();
                timer.Enabled = true;
            }
        }

        public void Send(byte[] data)
        {
            try
            {
                // If the client is null, the resulting exception is caught here too and re-arms
                // the reconnect timer.
                client.Send(data);
            }
            catch
            {
                timer.Enabled = true;
            }
        }

        public void SetReceiveCallback(IConnection.ReceiveCallback callback)
        {
            receiveCallback = callback;
        }

        public void Dispose()
        {
            timer?.Dispose();
            client?.Dispose();
        }

        public void CloseConnection()
        {
            try
            {
                // If the client is already null, this throws into the empty catch and the counter
                // is left unchanged.
                this.client.Dispose();
                this.client = null;
                lock (counterLock)
                {
                    // The check stops the shared counter from going below zero when a close has no
                    // matching Connected.
                    if (Utils.numConnectDRALELIN > 0)
                        Utils.numConnectDRALELIN--;
                    if (Utils.numConnectDRALELIN <= 0)
                    {
                        SoftwareStatus.GetInstance().Monitoring.IsConnected = false;
                    }
                }

            }
            catch (Exception) { }
        }

        public void SetConnectionCallback(SoftwareConnection callback)
        {
            ConnectionCallback = callback;
        }

        public void SetCloseCallback(SoftwareConnection callback)
        {
            CloseCallback = callback;
        }

        public bool IsClient()
        {
            return true;
        }

        public bool IsConnected()
        {
            // Returns true whatever the socket state is.
            return true;
        }

        private void Connected(object sender, EventArgs ea)
        {

            // The MAC address is stored on the central record only when it has more than one
            // character.
            if (MacAddr != null && MacAddr.Length > 1)
            {
                Central.MacAddr = MacAddr;
                Utils.PrintDebug("(WebReceiverLegacy-Connected()) Update apelido => " + Central.Apelido + " - MacAddr: " + Central.MacAddr);
                CentralController.AddOrUpdate(Central, false);
            }
            lock (counterLock)
            {
                SoftwareStatus.GetInstance().Monitoring.IsConnected = true;
                Utils.numConnectDRALELIN++;
            }
            int ID = CentralController.GetIdCentral(Central.Uuid);
            string Conta = CentralController.GetContaPartCentral(ID, 1);
            Utils.PrintDebug(
                "Conexão Monitoramento-Central ID: " + ID +
                " - Conta: " + Conta +
                " - Conectada");
            Utils.PrintSuccess((MacAddr ?? Central.Uuid) + " has connected to Automation");
            // Stopping the timer here ends the retry loop that StartConnection started.
            timer.Enabled = false;
            ConnectionCallback.Invoke();
        }

        private void Disconnected(object sender, EventArgs ea)
        {
            try
            {
                // Re-arming the timer on disconnect starts reconnect attempts. If Dispose has
                // already run, this throws ObjectDisposedException, which is caught below.
                timer.Enabled = true;
                CloseCallback?.Invoke();
                Utils.PrintDebug("SW has disconnected");
            }
            catch (ObjectDisposedException)
            {
                Utils.PrintDebug((MacAddr ?? Central.Uuid) + ": Timer has disposed");
            }
        }

        private void DataReceived(object sender, DataReceivedFromServerEventArgs data)
        {
            // The whole received buffer is passed along with its length.
            receiveCallback.Invoke(data.Data, data.Data.Length);
        }

        private void InitConnection()
        {
            try
            {
                var url = Settings.GetInstance().MainServer;
                var port = Settings.GetInstance().MainServerPort;
                client = new SimpleTcpClient(url, port, false, null, null);
                // Each connect attempt waits one second at most.
                client.Settings.ConnectTimeoutSeconds = 1;
                client.Events.Connected += Connected;
                client.Events.DataReceived += DataReceived;
                client.Events.Disconnected += Disconnected;

                // The keepalive values below are set, but TCP keepalives stay turned off.
                client.Keepalive.EnableTcpKeepAlives = false;
                client.Keepalive.TcpKeepAliveInterval = 5000;
                client.Keepalive.TcpKeepAliveTime = 5000;
                client.Keepalive.TcpKeepAliveRetryCount = 5;
                int ID = CentralController.GetIdCentral(Central.Uuid);
                string Conta = CentralController.GetContaPartCentral(ID, 1);
                Utils.PrintDebug(
                "Conexão Monitoramento-Central ID: " + ID +
                " - MAC: " + Central.MacAddr +
                " - Conta: " + Conta +
                " -  URL: " + url +
                " - Porta: " + port +
                " - Tentativa Conexão");
            }
            catch (Exception)
            {
                // If construction fails while client is null, it stays null. The Connect call in
                // StartConnection then throws into its general catch, which tries the build again.
                Utils.PrintError("Fail to connect to automation: URL or port are invalid");
            }
        }

        private void TimeoutConnection(Object source, ElapsedEventArgs e)
        {
            // Elapsed runs on a pool thread, and the lock in StartConnection keeps overlapping
            // ticks from building or connecting at the same time.
            Utils.PrintError((MacAddr ?? Central.Uuid) + " Thread ID:  -> reconnecting...");
            StartConnection();
        }

        public void CloseConnectionMonitoringServer()
        {

        }
    }
}
