using System;
using System.IO;
using System.Threading;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using CommonLib.Interfaces;
using Newtonsoft.Json.Linq;
using WebReceiverCore;

namespace WebReceiverService
{
    class Program
    {
        static void Main(string[] args)
        {
            // 1. Pasta de dados, banco e configurações
            Directory.CreateDirectory(Utils.Path);
            new DatabaseAccess(Utils.Path, "WebReceiver.db").Init();
            Settings.GetInstance();
            Utils.PrintDebug("WebReceiverService iniciado - pasta de dados: " + Utils.Path);

            // 3. Servidor das centrais (WebSocket) com a chave da senha de comunicação
            var webReceiver = new WebReceiver(Settings.GetInstance().DevicesWebsocketPort, Settings.GetInstance().HashPassword);
            webReceiver.UpdateDefaultPassword(Settings.GetInstance().PasswordDefault);

            // 5. Eventos das centrais e respostas aos comandos (cada destino recebe sua cópia)
            PacketProcess.EventCallback = evt => IProcessConnection.GetInstance().GetEvento(evt);
            WebReceiver.CommandCallback respostaCentral = json =>
            {
                IProcessConnection.GetInstance()?.CommandCallback(((JObject)json).DeepClone());
            };
            PacketProcess.CommandCallback = respostaCentral;
            JsonProcess.CommandCallback = respostaCentral;

            // Bloqueia até o processo ser encerrado
            new ManualResetEvent(false).WaitOne();
        }
    }
}
