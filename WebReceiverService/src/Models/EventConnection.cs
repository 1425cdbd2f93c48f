/*
 * Tracks, per central and per connection origin, whether a link is up, and turns changes into R899
 * or E899 events queued on the ProcessEvento instance. UpdateStatus takes connection reports and
 * records the current state of each origin, plus a remembered CONNECTED state for each. A
 * 30-second timer then checks entries left unchanged for the configured delay. If a central that
 * was once connected has no live connection in Central's list, the timer resets it and raises a
 * disconnection event. Both paths share listEvent under the static listLock, and InsertEvent is
 * only called while that lock is held.
 */
using CommonLib;
using CommonLib.Interfaces;
using CommonLib.Models;
using CommonLib.Settings;
using System;
using System.Collections.Generic;
using System.Timers;
using WebInterface.Controllers;
using WebReceiverCore;
using Lorrevio.CommonLib;
using static Lorrevio.CommonLib.Utils;
using static Lorrevio.Database.CentralController;

namespace WebReceiverService.Models
{
    class EventConnection
    {
        static readonly object listLock = new object();

        /// <summary>
        /// One entry per central Uuid; entries are added but never removed, and Tick only resets
        /// them.
        /// </summary>
        readonly List<StatusCentral> listEvent;
        readonly Timer timer;

        /// <summary>
        /// Set by the constructor, so each new EventConnection replaces the one GetInstance
        /// returns.
        /// </summary>
        static EventConnection instance;

        public EventConnection()
        {
            listEvent = new List<StatusCentral>();
            instance = this;
            // Fires every 30 s on a thread-pool thread, and SetInterval changes the period in
            // milliseconds. It is enabled before GetContas runs, so a tick can come while the
            // constructor is still working.
            timer = new Timer()
            {
                Interval = 30000,
            };
            timer.Elapsed += Tick;
            timer.Enabled = true;

            GetContas( AccountProcess.GetInstance().GetList() );
        }

        public static EventConnection GetInstance()
        {
            // The constructor stores itself in instance, so the result of new is not kept here.
            if (instance == null)
                new EventConnection();

            return instance;
        }

        public void SetInterval(int interval)
        {
            timer.Interval = interval;
        }

        public void UpdateStatus(CentralObject central, ConnectionStatus status)
        {
            lock (listLock)
            {
                // Entries are keyed by Uuid. central.Origin, cast to int, picks one of four slots,
                // so it must lie in 0–3.
                int idx = listEvent.FindIndex(x => x.Uuid == central.Uuid);
                if (idx < 0)
                {
                    StatusCentral st = new StatusCentral
                    {
                        Uuid = central.Uuid,
                        Timestamp = DateTime.Now,
                    };

                    // Status holds the latest report per origin. LastStatus keeps CONNECTED once
                    // an origin has connected, and only the CONNECTED branch below and Tick change
                    // it afterwards.
                    st.Status = new ConnectionStatus[4];
                    st.LastStatus = new ConnectionStatus[4];
                    for (int i = 0; i < 4; i++)
                    {
                        st.Status[i] = ConnectionStatus.DISCONNECTED;
                        st.LastStatus[i] = ConnectionStatus.DISCONNECTED;
                    }

                    st.Status[(int)central.Origin] = status;
                    if (status == ConnectionStatus.CONNECTED)
                        st.LastStatus[(int)central.Origin] = status;

                    PrintDebug((central.MacAddr ?? central.Uuid) + " UpdateStatus 1  - Status Connection: " + status.ToString());
                    listEvent.Add(st);

                    // The first report for a central raises an event whatever its status:
                    // CONNECTED gives R899 and any other status gives E899.
                    InsertEvent(st, status);
                }
                else
                {
                    if (status == ConnectionStatus.CONNECTED)
                    {
                        // R899 is raised only when no origin is, or last was, connected. For
                        // example, if origin 0 is already CONNECTED and origin 1 connects, no new
                        // event is raised.
                        bool hasConnection = false;
                        for (int i = 0; i < 4; i++)
                            if (listEvent[idx].Status[i] == ConnectionStatus.CONNECTED || listEvent[idx].LastStatus[i] == ConnectionStatus.CONNECTED)
                            {
                                hasConnection = true;
                                break;
                            }

                        if (!hasConnection)
                            InsertEvent(listEvent[idx], status);

                        listEvent[idx].Status[(int)central.Origin] = status;
                        listEvent[idx].LastStatus[(int)central.Origin] = listEvent[idx].Status[(int)central.Origin];
                        PrintDebug((central.MacAddr ?? central.Uuid) + " UpdateStatus 2  - Status Connection: " + status.ToString());
                    }
                    else
                    {
                        // A drop changes Status only. LastStatus still says CONNECTED, which is
                        // what Tick looks for to spot a lost link.
                        listEvent[idx].Status[(int)central.Origin] = status;
                    }


                    // Any report resets the age that Tick compares against
                    // DisconnectionEventDelay.
                    listEvent[idx].Timestamp = DateTime.Now;
                }
            }
        }

        private void InsertEvent(StatusCentral st, ConnectionStatus status)
        {
            // Kept when GetIdCentral gives no id above zero.
            string account = "0000";
            int idCentral = GetIdCentral(st.Uuid);

            if ( idCentral > 0)
                account = AccountProcess.GetInstance().GetConta(idCentral, 1);

            Evento evento = new Evento()
            {
                Uuid = st.Uuid,
                Event = status == ConnectionStatus.CONNECTED ? "R899" : "E899",
                Conta = account,
                Particao = 1,
                Zona = 0,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };


            // Events are queued only when the registered IProcessConnection is a ProcessEvento;
            // otherwise this one is dropped.
            if (typeof(ProcessEvento).IsInstanceOfType(IProcessConnection.GetInstance()))
            {
                ((ProcessEvento)IProcessConnection.GetInstance()).AddEvent(evento);
            }
        }

        void Tick(object sender, EventArgs ea)
        {
            try
            {
                lock (listLock)
                {
                    // DisconnectionEventDelay is in minutes: with 5, only entries last updated at
                    // least 5 minutes ago are checked.
                    DateTime dateSearch = (DateTime.Now - new TimeSpan(0, Settings.GetInstance().DisconnectionEventDelay, 0));
                    int i;
                    List<StatusCentral> list = listEvent.FindAll(
                        delegate (StatusCentral x)
                        {
                            return x.Timestamp <= dateSearch;
                        }
                    );

                    if (list.Count == 0)
                        return;

                    // The loop runs backwards so RemoveAt keeps the lower indexes valid. An entry
                    // stays only when no origin is CONNECTED and at least one is DISCONNECTED with
                    // LastStatus CONNECTED. For example, Status {DISCONNECTED, CONNECTED, ...} is
                    // dropped at j = 1 even if slot 0 lost its link.
                    for (i = list.Count-1; i >=0 ; i--)
                    {
                        bool isConnected = true;
                        for (int j = 0; j < 4; j++)
                        {
                            if (list[i].Status[j] == ConnectionStatus.CONNECTED)
                            {
                                isConnected = true;
                                break;
                            }
                            else if(list[i].Status[j] == ConnectionStatus.DISCONNECTED)
                            {
                                if (list[i].LastStatus[j] == ConnectionStatus.CONNECTED)
                                    isConnected = false;
                            }
                        }

                        if (isConnected)
                            list.RemoveAt(i);
                    }

                    foreach (StatusCentral st in list)
                    {
                        // Central's list holds the live connections, and any match on this Uuid
                        // means the central is back. Its origins are then marked CONNECTED and no
                        // event is raised. Timestamp is left as it was, so the entry is checked
                        // again on the next tick.
                        List<Central> connections = Central.GetListInstance().FindAll(c => st.Uuid == c.Uuid);

                        if (connections.Count > 0)
                        {
                            for (int j = 0; j < connections.Count; j++)
                            {
                                st.Status[(int)connections[j].Origin] = ConnectionStatus.CONNECTED;
                                // Removes one matching Uuid for each connection found.
                                i = CentralData.listStartDisconnection.FindIndex(r => r == st.Uuid);
                                if (i > -1)
                                    CentralData.listStartDisconnection.RemoveAt(i);
                            }
                            continue;
                        }
                        else
                        {
                            // Clearing LastStatus too means the next tick removes this entry from
                            // the check list instead of raising a second E899 for the same drop.
                            for (int j = 0; j < 4; j++)
                            {
                                st.Status[j] = ConnectionStatus.DISCONNECTED;
                                st.LastStatus[j] = ConnectionStatus.DISCONNECTED;
                            }
                            st.Timestamp = DateTime.Now;

                            i = CentralData.listStartDisconnection.FindIndex(r => r == st.Uuid);
                            if (i > -1)
                                CentralData.listStartDisconnection.RemoveAt(i);

                            InsertEvent(st, ConnectionStatus.DISCONNECTED);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Errors are logged here so none escapes onto the timer thread.
                PrintError(e.Message);
                PrintError(e.StackTrace);
            }
        }

        /// <summary>
        /// Per-central record; both arrays hold four slots indexed by (int)Origin.
        /// </summary>
        internal class StatusCentral
        {
            public string Uuid
            {
                get;
                set;
            }
            public ConnectionStatus[] Status
            {
                get;
                set;
            }
            public ConnectionStatus[] LastStatus
            {
                get;
                set;
            }
            public DateTime Timestamp
            {
                get;
                set;
            }
        }
    }
}
