/*
 * Builds the monitoring endpoint list from Settings, wires a Connection into IProcessConnection
 * and starts its background threads. Manager does all of this in its constructor. The connection
 * and its receive callback are registered before ThreadSocket.Run, so data is routed from the
 * first byte that arrives.
 */
using CommonLib.Interfaces;
using CommonLib.Models;
using CommonLib.Settings;
using System.Collections.Generic;
using System.Threading;
using static Lorrevio.CommonLib.Utils;

namespace WebReceiverService.Monitoramento
{
    /// <summary>
    /// Starts three background threads, so none of them keeps the process alive. One runs the
    /// connection, and the other two run MessageQueue's ProcessEvent and ProcessMessageKeepAlive.
    /// </summary>
    class ThreadSocket
    {
        private readonly IConnection connection;
        
        public ThreadSocket(IConnection connection)
        {
            this.connection = connection;
        }

        public void Run()
        {
            // In listening mode StartConnection never returns once bound; in client mode it
            // returns when an attempt ends, and the timer carries on from there.
            Thread thCon = new Thread(connection.StartConnection)
            {
                IsBackground = true
            };
            thCon.Start();

            Thread thEvent = new Thread(ProcessThread)
            {
                IsBackground = true
            };
            thEvent.Start();

            Thread thKeep = new Thread(ProcessKeepAlive)
            {
                IsBackground = true
            };
            thKeep.Start();
        }

        public void ProcessThread()
        {
            MessageQueue.GetInstance().ProcessEvent();
        }

        public void ProcessKeepAlive()
        {
            MessageQueue.GetInstance().ProcessMessageKeepAlive();
        }
    }

    public class Manager
    {

        private readonly ThreadSocket tSocket;
        private readonly IConnection connection;

        public Manager()
        {
            // Entry 0 is the main server; its IsClient sets the mode for that entry.
            List<ConnectionObject> conn = new List<ConnectionObject>
            {
                new ConnectionObject()
                {
                    Url = Settings.GetInstance().MainServer,
                    Port = Settings.GetInstance().MainServerPort,
                    IsClient = Settings.GetInstance().IsClient(),
                }
            };

            // A backup entry is added only when this side dials out.
            if (Settings.GetInstance().IsClient())
                conn.Add(new ConnectionObject()
                {
                    Url = Settings.GetInstance().BackupServer,
                    Port = Settings.GetInstance().BackupServerPort,
                    IsClient=true,
                });

            // The backup stays only when its use is enabled.
            if(conn.Count>1 && !Settings.GetInstance().EnableBackupPort)
                conn.RemoveAt(1);

            connection = new Connection(conn);
            tSocket = new ThreadSocket(connection);
            IProcessConnection.GetInstance().SetConnection(connection);

            connection.SetReceiveCallback(new IConnection.ReceiveCallback(IProcessConnection.GetInstance().ReceiveCallback));

            tSocket.Run();
        }
    }
}
