/*
 * Sends queued events to the monitoring side one at a time and mixes in keep-alive messages,
 * coordinated by one shared semaphore and the static semaphoreCmd flag. ProcessEvent and
 * ProcessMessageKeepAlive are endless blocking loops, so each needs its own thread. Each loop
 * takes the semaphore before it sends and does not release it afterwards. The outstanding message
 * therefore blocks the other until AckReceived runs: it reads semaphoreCmd to tell which message
 * was acknowledged, signals the matching wait handle and releases the semaphore. An unacknowledged
 * event or keep-alive is resent every EVENT_TIMEOUT.
 */
using WebInterface.WebSocketComm;
using CommonLib.Interfaces;
using CommonLib.utils;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using System;
using System.Collections.Concurrent;
using System.Threading;
using CommonLib.Models;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;

namespace WebReceiverService
{
    public class MessageQueue
    {
        private readonly BlockingCollection<Evento> eventQueue;

        private const int EVENT_TIMEOUT = 4000; // ms
        private const int KEEP_ALIVE_TIMEOUT = 30000; // ms

        /// <summary>
        /// Manual-reset handles stay signalled until a sender loop resets them just before each
        /// send.
        /// </summary>
        private readonly ManualResetEvent ackEvent;
        private readonly ManualResetEvent ackKeepAlive;

        /// <summary>
        /// Capacity 1: it is held from the moment a message is sent until its acknowledgment
        /// arrives.
        /// </summary>
        internal volatile Semaphore semaphore = new Semaphore(1, 1);
        /// <summary>
        /// Records which kind of message currently holds the semaphore, so AckReceived knows what
        /// the acknowledgment belongs to.
        /// </summary>
        public static SemaphoreStatus semaphoreCmd;

        private static MessageQueue instance;
        /// <summary>
        /// The keep-alive loop waits 30000 ms while idle and 4000 ms while a keep-alive is awaiting
        /// its acknowledgment.
        /// </summary>
        private int keepAliveTimeout;
        private bool updateTime;
        /// <summary>
        /// Written by ProcessEvent before it sends, so AckReceived marks that event as delivered.
        /// </summary>
        private long lastIdEvento;

        public MessageQueue()
        { 
            try
            {
                keepAliveTimeout = KEEP_ALIVE_TIMEOUT;
                eventQueue = new BlockingCollection<Evento>();
                ackEvent = new ManualResetEvent(false);
                ackKeepAlive = new ManualResetEvent(false);

                instance = this;
            }
            catch (Exception ex)
            {
                Utils.PrintError("MessageQueue(): " + ex.Message);
            }
        }

        public static MessageQueue GetInstance()
        {
            if (instance == null)
                new MessageQueue();
            return instance;
        }

        public BlockingCollection<Evento> GetQueue()
        {
            return eventQueue;
        }

        /// <summary>
        /// Returns false instead of throwing when the collection rejects the item.
        /// </summary>
        public bool Add(Evento evento)
        {
            try
            {
                eventQueue.Add(evento);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For an event, the handle is signalled and the web page notified only if the database
        /// update succeeds. Release runs whatever semaphoreCmd holds.
        /// </summary>
        public bool AckReceived()
        {
            try
            {
                if (semaphoreCmd == SemaphoreStatus.EVENT)
                {
                    if (EventController.MarkAsDelivered(lastIdEvento))
                    {
                        SoftwareStatus.GetInstance().Monitoring.PendingEvents = eventQueue.Count;
                        SoftwareStatus.GetInstance().Monitoring.LastEventAck = DateTime.Now;
                        SoftwareStatus.GetInstance().Monitoring.SentWithoutACK = 0;
                        semaphoreCmd = SemaphoreStatus.FREE;
                        ackEvent.Set();
                        dynamic root = new JObject();
                        root.cmd = "ackEvent";
                        root.idEvento = lastIdEvento;
                        Utils.PrintDebug(typeof(Utils), "ACK: recebido - IdEvento: " + root.idEvento + " =====>>> ACK de evento recebido do monitoramento");
                        WebSocketConnection.GetInstance().SendToWebPage(root);
                    }
                }
                else if (semaphoreCmd == SemaphoreStatus.KEEP_ALIVE)
                {
                    SoftwareStatus.GetInstance().Monitoring.LastKeepAliveReceived = DateTime.Now;
                    SoftwareStatus.GetInstance().Monitoring.SentWithoutACK = 0;
                    // Setting updateTime makes the keep-alive loop restore the idle timeout and
                    // reset its handle on its next pass.
                    keepAliveTimeout = KEEP_ALIVE_TIMEOUT;
                    updateTime = true;
                    semaphoreCmd = SemaphoreStatus.FREE;
                    ackKeepAlive.Set();
                }

                Release();
                return true;
            }
            catch (Exception ex)
            {
                Utils.PrintError("GetPartitions(): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Swallowing SemaphoreFullException lets an extra acknowledgment arrive while the count is
        /// already 1 without raising an error.
        /// </summary>
        private void Release()
        {
            try
            {
                semaphore.Release();
            }
            catch (SemaphoreFullException) {}
        }

        /// <summary>
        /// Any exception outside the inner try ends the loop, and the method returns.
        /// </summary>
        public void ProcessEvent()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(25);
                    Evento evento = eventQueue.Take();
                    // Saved before waiting on the semaphore, so the ID is in place when the
                    // acknowledgment arrives.
                    lastIdEvento = evento.IdEvento;

                    semaphore.WaitOne();
                    // The same event is resent every EVENT_TIMEOUT until ackEvent is set, and the
                    // next event is taken only after that.
                    do
                    {
                        try
                        {
                            if (semaphoreCmd == SemaphoreStatus.FREE || semaphoreCmd == SemaphoreStatus.EVENT)
                            {
                                semaphoreCmd = SemaphoreStatus.EVENT;
                                ackEvent.Reset();

                                SoftwareStatus.GetInstance().Monitoring.LastSentEvent = DateTime.Now;

                                ((ProcessEvento)IProcessConnection.GetInstance()).SendEvento(evento);
                            }
                            else
                            {
                                // Another message holds the flag, so this pass sends nothing and
                                // waits one more timeout.
                                ackEvent.Reset();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A send failure pauses 5 s before the loop waits again and retries.
                            Thread.Sleep(5000);
                            Utils.PrintError("ProcessEvent() do-while: " + ex.Message);
                            Utils.PrintError("ProcessEvent() evento.IdEvento: " + evento.IdEvento);
                        }
                    }
                    while (!ackEvent.WaitOne(EVENT_TIMEOUT, false));
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("ProcessEvent(): " + ex.Message);
            }
        }

        public void ProcessMessageKeepAlive()
        { 
            try
            {
                while (true)
                {
                    try
                    {
                        // Trace after an acknowledged keep-alive: the wait below returns at once,
                        // this branch restores 30000 ms, and the next pass finds FREE and sends
                        // again.
                        if (updateTime)
                        {
                            updateTime = false;
                            keepAliveTimeout = KEEP_ALIVE_TIMEOUT;
                            ackKeepAlive.Reset();
                        }
                        else if (semaphoreCmd == SemaphoreStatus.EVENT)
                        {
                            ackKeepAlive.Reset();
                        }
                        else if (semaphoreCmd == SemaphoreStatus.FREE)
                        {
                            // May block until a pending event's acknowledgment releases the
                            // semaphore.
                            semaphore.WaitOne();
                            // No keep-alive while events are waiting or the connection is down.
                            // The semaphore is given back, and the loop waits the full idle
                            // timeout.
                            if (eventQueue.Count > 0 || !SoftwareStatus.GetInstance().Monitoring.IsConnected)
                            {
                                semaphore.Release();
                            }
                            else
                            {
                                // The semaphore is kept held, so ProcessEvent cannot send until
                                // this keep-alive is acknowledged.
                                semaphoreCmd = SemaphoreStatus.KEEP_ALIVE;
                            }
                        }

                        if (semaphoreCmd == SemaphoreStatus.KEEP_ALIVE)
                        {
                            semaphoreCmd = SemaphoreStatus.KEEP_ALIVE;
                            // Shortened so the keep-alive is resent every 4000 ms until
                            // acknowledged.
                            keepAliveTimeout = EVENT_TIMEOUT;
                            ackKeepAlive.Reset();

                            ((ProcessEvento)IProcessConnection.GetInstance()).SendKeepAlive();
                        }
                    }
                    catch (Exception ex)
                    {
                        Thread.Sleep(5000);
                        Utils.PrintError("ProcessMessageKeepAlive() do-while: " + ex.Message);
                        Utils.PrintError("ProcessMessageKeepAlive() keepAliveTimeout: " + keepAliveTimeout);
                    }
                    // Returns early once AckReceived signals the handle; otherwise it times out
                    // and the loop re-evaluates the state.
                    ackKeepAlive.WaitOne(keepAliveTimeout, false);
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("ProcessMessageKeepAlive(): " + ex.Message);
            }
        }
    }
}
