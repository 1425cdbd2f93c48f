using System;
using CommonLib.Models;
using Lorrevio.CommonLib;

namespace CommonLib.Interfaces
{
    /// <summary>
    /// Processamento dos eventos e comandos entre as centrais e o monitoramento; a última instância
    /// criada fica em GetInstance.
    /// </summary>
    public abstract class IProcessConnection
    {
        private static IProcessConnection instance;

        protected IProcessConnection()
        {
            instance = this;
        }

        public static IProcessConnection GetInstance()
        {
            return instance;
        }

        public abstract void SetConnection(IConnection connection);

        public virtual void ReceiveCallback(byte[] data, int length)
        {
        }

        public abstract void GetEvento(Evento evt);

        public abstract void ConnectionCallback(CentralObject central, Guid connectionId);

        public abstract void CloseCallback(CentralObject central, Guid connectionId);

        public abstract void CommandCallback(dynamic json);
    }
}
