/*
 * Keeps a shared, lock-guarded list of open WebSocket connections and routes JSON messages to
 * them. Recv and APIRecv accept a socket, add it to the list, and pass each complete incoming
 * message to WebSocketProcess.ProcessRequest until the client closes; the socket is then removed
 * from the list. Outgoing messages go through SendToWebPage, which filters by device id and event
 * flag before SendToSocket serializes and writes them. The static wsList and instance fields are
 * reached from both static and instance members.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;

namespace WebInterface.WebSocketComm
{
    public class WebSocketConnection
    {
        /// <summary>
        /// Shared by every instance and static method; any code that walks or changes it locks on
        /// the list object itself.
        /// </summary>
        public static List<WebSocketObject> wsList;
        public static WebSocketConnection instance;
        /// <summary>
        /// Each construction assigns a new empty list to the static field and makes itself the
        /// instance, so connections added through an earlier list are no longer in wsList.
        /// </summary>
        public WebSocketConnection()
        {
            wsList = new List<WebSocketObject>();
            instance = this;
        }
        /// <summary>
        /// Returns the live list without locking, so a caller that enumerates it must lock on it
        /// too.
        /// </summary>
        public List<WebSocketObject> GetList()
        {
            return wsList;
        }

        public void Add(WebSocketObject connection)
        {
            lock (wsList)
                wsList.Add(connection);
        }

        public void Remove(WebSocketObject connection)
        {
            lock (wsList)
                wsList.Remove(connection);
        }
        /// <summary>
        /// Creates the instance lazily on first call; later calls return the same object unless the
        /// constructor runs again.
        /// </summary>
        public static WebSocketConnection GetInstance()
        {
            if (instance == null)
            {
                instance = new WebSocketConnection();
            }
            return instance;
        }
        /// <summary>
        /// Filtra o WS pelo id do dispositivo
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="msg"></param>
        private void FilterDispId(WebSocketObject ws, dynamic msg)
        {
            // caso nao seja mensagem do REST, ignora a mensagem
            if (!msg.ContainsKey("disp_id"))
            {
                return;
            }

            // caso o id do dispositivo do ws nao corresponda ao do JSON recebido, ignora a mensagem
            if (ws.FilterDeviceId != (int)msg.disp_id)
            {
                return;
            }

            // caso corresponda, envia a mensagem
            SendToSocket(ws.WebSocket, msg);
        }

        /// <summary>
        /// Returns true only for a "token" command whose SetToken call returns true; the caller
        /// then stops and does not broadcast the message.
        /// </summary>
        private bool FilterToken(dynamic msg)
        {
            if (msg.ContainsKey("cmd") && msg.cmd == "token")
            {
                return Controllers.CloudThread.SetToken(msg);
            }


            return false;

        }

        /// <summary>
        /// Envia a mensagem a todos os sockets conectados
        /// </summary>
        /// <param name="msg"></param>
		public void SendToWebPage(dynamic msg)
        {
            try
            {

                if (FilterToken(msg))
                    return;

                // Connections open and close on other threads, so the list is locked while it is walked.
                lock (wsList)
                {
                    wsList.ForEach(ws =>
                    {

                        // A socket with a positive device id receives only messages whose disp_id
                        // equals that id; it never gets messages that lack disp_id, including
                        // events.
                        if (ws.FilterDeviceId > 0)
                        {
                            FilterDispId(ws, msg);
                            return;
                        }


                        // Event messages reach only sockets with SendEvent set, which Recv sets
                        // and APIRecv clears; any other message reaches every unfiltered socket.
                        if (msg.ContainsKey("cmd") && ((string)msg.cmd == "event")) // SIGLE API CMD CODE
                        {
                            if (ws.SendEvent)
                                SendToSocket(ws.WebSocket, msg);
                        }
                        else
                        {
                            SendToSocket(ws.WebSocket, msg);
                        }
                    });
                }

                
            }
            catch (Exception e)
            {
                Utils.PrintError("catch - SendToWebPage: " + e.Message);
            }

        }
        /// <summary>
        /// Envia a mensagem ao socket especificado
        /// </summary>
        /// <param name="msg"></param>
        public static void SendToWebPage(WebSocketObject ws,dynamic msg)
        {
            // A firmware progress burst is copied to every socket in the list and ignores device
            // and event filters; any other message goes only to the given socket.
            bool isBurst = msg.ContainsKey("cmd") && ((string)msg.cmd == "fw_progress_burst");

            


            
                if (isBurst)
                {
                    lock (wsList)
                        wsList.ForEach(c => WebSocketConnection.SendToSocket(c.WebSocket, msg));
                }
                else
                {
                    WebSocketConnection.SendToSocket(ws.WebSocket, msg);
                }
            
        }

        /// <summary>
        /// Converte a mensagem para string e envie para o socket especificado
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="json"></param>
        public static void SendToSocket(WebSocket socket, JObject json)
        {
            // Formatting.None writes the JSON on one line, and the UTF-8 bytes of that text go out
            // as a single text frame (endOfMessage true).
            var content = json.ToString(Formatting.None);

            try
            {
                // The returned task is not awaited, so the catch only sees exceptions thrown
                // before SendAsync returns its task.
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(content)), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }


        }

        public async Task Recv(HttpContext context, string privilege, string name)
        {
            // With a 4 KB buffer, a message longer than 4096 bytes arrives over several receives;
            // its parts are gathered (the buffer doubles when full) and processed once, at its end.
            var buffer = new byte[1024 * 4];
            // The "jwt" subprotocol is negotiated here, and the socket starts unfiltered with
            // events enabled.
            var conn = new WebSocketObject
            {
                WebSocket = await context.WebSockets.AcceptWebSocketAsync("jwt"),
                SendEvent = true,
                ConnectionId = Guid.NewGuid(),
                FilterDeviceId = 0,
            };
            // Added before the first receive, so the socket can get broadcasts even before it
            // sends anything.
            lock (wsList)
                wsList.Add(conn);
            try
            {
                Utils.PrintDebug(name + " has logged in 1");
                WebSocketReceiveResult result = await conn.WebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);
                int count = 0;
                while (!result.CloseStatus.HasValue)
                {
                    count += result.Count;
                    if (result.EndOfMessage)
                        WebSocketProcess.ProcessRequest(conn, buffer, count);
                    // Once a message ends, the next one is written from offset zero, and the
                    // enlarged buffer is kept for later messages.
                    count = result.EndOfMessage ? 0 : count;
                    // For example, a 10000-byte message could fill all 4096 bytes (buffer grows to
                    // 8192), then 4096 more (grows to 16384), then the last 1808, bringing count
                    // to 10000 when EndOfMessage is set.
                    if (count == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);
                    // Each receive writes after the bytes already gathered, into the space left in
                    // the buffer.
                    result = await conn.WebSocket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), System.Threading.CancellationToken.None);
                }
                Utils.PrintDebug(name + " has logged out 1");
                // Echoes the client's close status and description to finish the closing
                // handshake.
                await conn.WebSocket.CloseAsync(result.CloseStatus.Value, result.CloseStatusDescription, System.Threading.CancellationToken.None);

            }
            catch (Exception e)
            {
                Utils.PrintError( e.Message);
                Utils.PrintError(e.StackTrace);
            }
            finally
            {
                // Runs on normal close and on errors alike, so a dead socket does not stay in the
                // broadcast list.
                lock (wsList)
                    wsList.Remove(conn);
                Utils.PrintDebug("Remove Websocket - Recv");
            }
        }

        /// <summary>
        /// Same receive loop as Recv, but no subprotocol is requested and event messages are not
        /// sent to this socket.
        /// </summary>
        public async Task APIRecv(HttpContext context)
        {
            var buffer = new byte[1024 * 4];
            // FilterDeviceId is not set here, so its default decides whether device filtering
            // applies.
            var conn = new WebSocketObject
            {
                WebSocket = await context.WebSockets.AcceptWebSocketAsync(),
                SendEvent = false,
                ConnectionId = Guid.NewGuid(),
            };
            lock (wsList)
                wsList.Add(conn);
            try
            {
                Utils.PrintDebug("Monitoring API has logged in 2");
                WebSocketReceiveResult result = await conn.WebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);
                int count = 0;
                while (!result.CloseStatus.HasValue)
                {
                    count += result.Count;
                    if (result.EndOfMessage)
                        WebSocketProcess.ProcessRequest(conn, buffer, count);
                    count = result.EndOfMessage ? 0 : count;
                    // Doubling happens only when the buffer is exactly full, so the next receive
                    // always has room to write.
                    if (count == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);
                    result = await conn.WebSocket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), System.Threading.CancellationToken.None);
                }
                Utils.PrintDebug("Monitoring API has logged out 2");
                await conn.WebSocket.CloseAsync(result.CloseStatus.Value, result.CloseStatusDescription, System.Threading.CancellationToken.None);

            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
                Utils.PrintError(e.StackTrace);
            }
            finally
            {
                lock (wsList)
                    wsList.Remove(conn);
                Utils.PrintDebug("Remove Websocket - APIRecv");
            }
        }
    }
}
