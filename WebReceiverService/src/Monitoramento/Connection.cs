/*
 * Keeps one TCP link to a monitoring peer, chosen by IsClient of the current entry. It either
 * dials a list of endpoints, main first and then backup, or listens for a single incoming peer.
 * StartConnection runs under lockConn and hands off to StartClient or to the accept loop.
 * ConnectCallback and AcceptCallback pass the new socket to SetConnection, which publishes the
 * state and starts the ReadCallback receive loop. Received bytes go to the registered receive
 * callback, and each connect or drop is written to SoftwareStatus and, except in
 * SetStatusConnected, pushed to the web page as a status_comm message.
 */
using CommonLib.Interfaces;
using CommonLib.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using static Lorrevio.CommonLib.Utils;
using Newtonsoft.Json.Linq;
using WebReceiverCore;
using WebInterface.WebSocketComm;

namespace WebReceiverService.Monitoramento
{
    class Connection : IConnection
    {
        /// <summary>
        /// Attempts on the main entry before each backup attempt; see the trace in StartConnection.
        /// </summary>
        private const int MAX_RETRIES = 3;

        private readonly object lockConn = new object();

        /// <summary>
        /// Index into connection of the entry in use now.
        /// </summary>
        private int currentConnection = 0;
        private int numRetries = MAX_RETRIES;

        /// <summary>
        /// Static, so it is shared by every Connection instance.
        /// </summary>
        public static Socket listener = null;
        private Socket client = null;
        /// <summary>
        /// Holds workSocket and buffer for Send, ReadCallback and the connect and accept callbacks.
        /// ReadCallback stores the object it gets back, which is the one SetConnection passed in.
        /// </summary>
        private StateObject state;

        private readonly System.Timers.Timer timer;

        private readonly List<ConnectionObject> connection;

        /// <summary>
        /// Signalled by SetConnection and by AcceptCallback on error, and reset only in the accept
        /// loop. In client mode it therefore stays set after the first connection.
        /// </summary>
        private readonly ManualResetEvent allDone;

        /// <summary>
        /// One JObject is reused for every status push; only status changes.
        /// </summary>
        private readonly dynamic response;
        IConnection.ReceiveCallback receiveCallback;
        /// <summary>
        /// Set by SetConnection and read by SetStatusConnected.
        /// </summary>
        IPAddress ipLastConnected;

        public Connection(List<ConnectionObject> conn)
        {
            connection = conn;
            state = new StateObject();
            timer = new System.Timers.Timer();

            allDone = new ManualResetEvent(false);

            timer.Elapsed += TimeoutConnection;
            // While enabled it fires every 10 s on a thread-pool thread (AutoReset is left true),
            // calling StartConnection again until SetConnection stops it; a tick that comes while
            // a call still runs is skipped.
            timer.Interval = 10000;
            timer.Enabled = false;

            response = new JObject();
            response.cmd = "status_comm";
            response.status = false;
        }

        public void SetReceiveCallback(IConnection.ReceiveCallback callback)
        {
            receiveCallback = callback;
        }

        public void StartConnection()
        {
            // One call at a time, so client, currentConnection and numRetries are not raced on
            // (StartListening keeps the lock for good; no other call comes in listening mode).
            lock (lockConn)
            {
                try
                {
                    // With two entries and MAX_RETRIES of 3: calls 1 and 2 leave numRetries at 2
                    // and 1 on entry 0. Call 3 reaches 0 and moves to entry 1 with numRetries 0.
                    // Call 4 goes below zero and returns to entry 0 with 3. That gives three main
                    // attempts for each backup attempt. With one entry the index stays 0.
                    numRetries--;
                    if (numRetries <= 0)
                    {
                        currentConnection = (++currentConnection) % connection.Count;
                        numRetries = currentConnection == 0 ? MAX_RETRIES : 0;
                    }

                    // A backup that is a client of the same URL and port as the main entry is not
                    // dialled; the call just returns.
                    if (currentConnection > 0 && connection[currentConnection].IsClient && connection[currentConnection].Port == connection[0].Port && connection[currentConnection].Url == connection[0].Url)
                        return;


                    //Quando Cliente, inicia timer para reset de thread
                    if (!timer.Enabled && connection[currentConnection].IsClient)
                        timer.Start();

                    // Once bound, StartListening does not return, so this thread stays in the
                    // accept loop.
                    if (connection[currentConnection].IsClient)
                        StartClient();
                    else
                        StartListening();
                }
                catch (SocketException e)
                {
                    PrintDebug(e.Message);
                }
                catch (Exception e)
                {
                    PrintError(e.ToString());
                }
            }
        }

        public bool IsClient()
        {
            // Reports the mode of the entry in use, not the state of any socket.
            return connection[currentConnection].IsClient;
        }

        public bool IsConnected()
        {
            // client is set only by StartClient, so in listening mode this is false.
            return client != null && client.Connected;
        }

        public void Send(byte[] data)
        {
            try
            {
                // Nothing is sent or reported while no socket is open.
                if (state.workSocket != null && state.workSocket.Connected)
                {
                    try
                    {
                        state.workSocket.BeginSend(data, 0, data.Length, 0, new AsyncCallback(SendCallback), state.workSocket);
                    }
                    catch (Exception e)
                    {
                        PrintError("Connection.Send(): " + e.Message);
                        // In client mode, a send that fails to start triggers an immediate
                        // reconnect.
                        if (connection[currentConnection].IsClient)
                        {
                            StartConnection();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PrintError("Connection.Send (): " + e.Message);
            }
        }

        public void CloseConnection()
        {
            // Acts on the dialled socket only; the accepted socket is closed by
            // CloseConnectionMonitoringServer.
            if (client.Connected)
                client.Close();
            else
                PrintError("Monitoring Client - CloseConnection() - client not connected");
        }

        #region Callbacks

        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                state = (StateObject)ar.AsyncState;
                int bytesRead = state.workSocket.EndReceive(ar);
                if (bytesRead > 0)
                {
                    // Data that arrives after a drop flips the status back to connected.
                    SetStatusConnected();
                    // The next BeginReceive reuses the buffer as soon as the callback returns, so
                    // the callback must copy any bytes it keeps.
                    receiveCallback?.Invoke(state.buffer, bytesRead);
                    state.workSocket.BeginReceive(state.buffer, 0, state.buffer.Length, 0, new AsyncCallback(ReadCallback), state);
                }
                else
                {
                    // Zero bytes means the peer closed the link.
                    PrintError("Connection monitoring " + state.workSocket.RemoteEndPoint?.ToString() + " closed");
                    SetDisconnection();

                    // In listening mode nothing more happens here, because the accept loop already
                    // has the next BeginAccept pending.
                    if (connection[currentConnection].IsClient)
                    {
                        // The closed socket is released before StartClient makes a new one.
                        state.workSocket.Close();
                        StartConnection();
                    }
                }
            }
            catch (Exception e)
            {
                PrintError("ReadCallback() - monitoring 1: " + e.Message);
                try
                {
                    if (connection[currentConnection].IsClient)
                    {
                        // Only a client reports the drop here; a listening side keeps its status
                        // until the next accept or CloseConnectionMonitoringServer.
                        SetDisconnection();
                    }
                }
                catch (Exception ee)
                {
                    PrintError("ReadCallback() - monitoring catch: " + ee.Message);
                }

                PrintError("ReadCallback() - monitoring 2: timer.Enable: " + timer.Enabled.ToString());
                // Starting the timer makes the client retry every 10 s.
                if (!timer.Enabled && connection[currentConnection].IsClient)
                {
                    try
                    {
                        timer.Start();
                        PrintError("ReadCallback() - monitoring catch2 - : client.Close() - timer.Start()");
                    }
                    catch
                    {
                        PrintError("ReadCallback() - monitoring - Falha ao fechar conexão - client.Close() - timer.Start()");
                    }
                }
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
        }

        private void TimeoutConnection(Object source, ElapsedEventArgs ea)
        {
            // Skipped while an earlier StartConnection still runs, e.g. one blocked in a connect.
            if (!Monitor.TryEnter(lockConn))
                return;
            try
            {
                // Monitor locks are re-entrant, so StartConnection can take lockConn again on this
                // thread.
                if (connection[currentConnection].IsClient)
                {
                    StartConnection();
                }
            }
            catch (Exception e)
            {
                PrintError("TimeoutConnection(): " + e.Message);
            }
            finally
            {
                Monitor.Exit(lockConn);
            }
        }
        #endregion

        #region Set On/Off
        private void SetStatusConnected()
        {
            // Updates status only on a change and sends nothing to the web page, unlike
            // SetConnection and SetDisconnection.
            if (!SoftwareStatus.GetInstance().Monitoring.IsConnected)
            {
                SoftwareStatus.GetInstance().Monitoring.IsConnected = true;
                SoftwareStatus.GetInstance().Monitoring.Url = ipLastConnected.ToString();
                SoftwareStatus.GetInstance().Monitoring.ConnectedAt = DateTime.Now;
                response.status = true;
            }
        }
        private void SetDisconnection()
        {
            SoftwareStatus.GetInstance().Monitoring.IsConnected = false;
            SoftwareStatus.GetInstance().Monitoring.ConnectedAt = null;
            SoftwareStatus.GetInstance().Monitoring.Url = null;
            response.status = false;
            WebSocketConnection.GetInstance().SendToWebPage(response);
        }
        private void SetConnection(IPAddress ip)
        {
            // Releases StartClient's final wait, or lets the accept loop issue its next
            // BeginAccept.
            allDone.Set();
            ipLastConnected = ip;

            SoftwareStatus.GetInstance().Monitoring.IsConnected = true;
            SoftwareStatus.GetInstance().Monitoring.Url = ip.ToString();
            SoftwareStatus.GetInstance().Monitoring.ConnectedAt = DateTime.Now;
            response.status = true;
            WebSocketConnection.GetInstance().SendToWebPage(response);

            // Resets the rotation: the main entry gets three attempts again, and after a backup
            // link drops the next StartConnection goes straight back to the main entry.
            numRetries = (currentConnection == 0 ? MAX_RETRIES : 0);

            // Stopped once a client is linked; a drop starts it again.
            if (connection[currentConnection].IsClient)
                timer.Stop();

            // Starts the receive loop that ReadCallback keeps going.
            state.workSocket.BeginReceive(state.buffer, 0, state.buffer.Length, 0, new AsyncCallback(ReadCallback), state);
        }
        #endregion

        #region Connections
        /// <summary>
        /// listener is static and is created once; while it is non-null a later call returns at
        /// once. A bind that fails sets it back to null. The backlog is 1.
        /// </summary>
        private void StartListening()
        {
            try
            {
                if (listener == null)
                {
                    listener = new Socket(IPAddress.Any.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    // Binds the ListenAddress from Settings on the entry's port.
                    listener.Bind(new IPEndPoint(IPAddress.Parse(CommonLib.Settings.Settings.GetInstance().ListenAddress), connection[currentConnection].Port));
                    listener.Listen(1);

                    while (true)
                    {
                        // Each pass accepts one peer, waiting until AcceptCallback either calls
                        // SetConnection or fails.
                        allDone.Reset();

                        listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);

                        allDone.WaitOne();
                    }
                }
            }
            catch (Exception e)
            {
                PrintDebug("StartListening(): " + e.Message);
                // A failed bind leaves no listener behind, so a later call binds again.
                listener?.Close();
                listener = null;
            }
        }

        private void StartClient()
        {
            try
            {
                IPAddress ip = null;
                try
                {
                    // A Url that is not an IP literal is resolved by DNS, and the first address
                    // that is not IPv6 is used. If none is found, ip stays null and the IPEndPoint
                    // constructor throws into the outer catch.
                    ip = IPAddress.Parse(connection[currentConnection].Url);
                }
                catch
                {
                    IPHostEntry iphostinfo = Dns.GetHostEntry(connection[currentConnection].Url);
                    for (int i = 0; i < iphostinfo.AddressList.Length; i++)
                        if (iphostinfo.AddressList[i].AddressFamily.ToString() != System.Net.Sockets.ProtocolFamily.InterNetworkV6.ToString())
                        {
                            ip = iphostinfo.AddressList[i];
                            break;
                        }
				}

                IPEndPoint remote = new IPEndPoint(ip, connection[currentConnection].Port);
                client = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                IAsyncResult result = client.BeginConnect(remote, new AsyncCallback(ConnectCallback), client);

                // Waits up to 1 s for the connect to finish.
                result.AsyncWaitHandle.WaitOne(1000, true);

                if (!client.Connected)
                {
                    // Waits until the attempt ends (ConnectCallback ends it): a socket that connects
                    // late is kept, a failed one is closed and skips the wait below.
                    result.AsyncWaitHandle.WaitOne();
                    if (!client.Connected)
                    {
                        client.Close();
                        return;
                    }
                }

                // Waits for SetConnection while still holding lockConn.
                allDone.WaitOne();
            }
            catch (Exception)
            {
                // Reports a drop only if the status still says connected; the timer started in
                // StartConnection does the retry.
                if (SoftwareStatus.GetInstance().Monitoring.IsConnected)
                {
                    SetDisconnection();
                }
            }
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Set before EndConnect so Send and ReadCallback use this socket. This local hides
                // the client field: the callback ends the attempt of its own socket.
                Socket client = (Socket)ar.AsyncState;
                state.workSocket = client;
                // EndConnect throws on a refused or timed-out attempt, which lands in the
                // SocketException branch.
                client.EndConnect(ar);
                PrintSuccess("Socket connected to monitoring-server: " + client.RemoteEndPoint.ToString());

                IPEndPoint remoteIpEndPoint = client.RemoteEndPoint as IPEndPoint;
                SetConnection(remoteIpEndPoint.Address);
            }
            catch (SocketException)
            {
                SetDisconnection();
                
                // Starts the retry timer again if it was stopped.
                if (!timer.Enabled && connection[currentConnection].IsClient)
                    timer.Start();
            }
            catch
            {
                if (!timer.Enabled && connection[currentConnection].IsClient)
                    timer.Start();
            }
        }

        /// <summary>
        /// Used in listening mode only: drops the accepted peer and reports the drop.
        /// </summary>
        public void CloseConnectionMonitoringServer()
        {
            try
            {
                if (state.workSocket != null && !connection[currentConnection].IsClient)
                {
                    PrintError("CloseConnectionMonitoringServer() - Monitoring - state.workSocket.Close()");
                    SetDisconnection();
                    state.workSocket.Close();
                }
            }
            catch
            {
                PrintError("CloseConnectionMonitoringServer() - Monitoring - falha ao fechar socket");
            }
        }

        private void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                // Only one peer is served at a time, so a new accept first closes and reports the
                // previous one.
                if (state.workSocket != null && !connection[currentConnection].IsClient)
                {
                    PrintError("AcceptCallback() - Monitoring - requisitada nova conexão com o Server - Fechada conexão antiga");
                    SetDisconnection();
                    state.workSocket.Close();
                }

                Socket listener = (Socket)ar.AsyncState;
                state.workSocket = listener.EndAccept(ar);

                PrintSuccess("Accepted connection monitoring-client from " + state.workSocket.RemoteEndPoint.ToString());
                PrintSuccess("Accepted connection monitoring-client from (antes) -  Address: " + (state.workSocket.RemoteEndPoint as IPEndPoint).Address?.ToString());

                IPEndPoint remoteIpEndPoint = state.workSocket.RemoteEndPoint as IPEndPoint;
                // SetConnection also signals allDone, so the accept loop moves on.
                SetConnection(remoteIpEndPoint.Address);

                PrintSuccess("Accepted connection monitoring-client from (depois) -  Address: " + (state.workSocket.RemoteEndPoint as IPEndPoint).Address?.ToString());
            }
            catch (Exception e)
            {
                PrintError("AcceptCallback() monitoring-client: " + e.Message);
                if (state.workSocket != null && !connection[currentConnection].IsClient)
                {
                    PrintError("AcceptCallback() - catch - state.workSocket.Close()");
                    SetDisconnection();
                    state.workSocket.Close();
                }
                // Lets the accept loop issue the next BeginAccept.
                allDone.Set();
            }
        }
        #endregion

    }
}
