using System;
using System.IO;
using System.Threading;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using CommonLib.Interfaces;
using Newtonsoft.Json.Linq;
using WebReceiverCore;
using WebReceiverLegacy;
using WebReceiverService.Monitoramento;

namespace WebReceiverService
{
    class Program
    {
        static void Main(string[] args)
        {
            // Pasta de dados, banco e configurações
            Directory.CreateDirectory(Utils.Path);
            new DatabaseAccess(Utils.Path, "WebReceiver.db").Init();
            Settings.GetInstance();
            Utils.PrintDebug("WebReceiverService iniciado - pasta de dados: " + Utils.Path);

            // Eventos ainda não entregues ao monitoramento voltam para a fila
            EventController.LoadEventsFromDB(MessageQueue.GetInstance().GetQueue());

            // Servidor das centrais (WebSocket) com a chave da senha de comunicação
            var webReceiver = new WebReceiver(Settings.GetInstance().DevicesWebsocketPort, Settings.GetInstance().HashPassword);
            webReceiver.UpdateDefaultPassword(Settings.GetInstance().PasswordDefault);

            // Modo 1 (3.X): eventos guardados no banco e enviados ao monitoramento; modo 2 (2.X, argumento
            // "legacy"): cada central com seu próprio link ao monitoramento (WebReceiverLegacy), sem Manager
            bool legado = Array.IndexOf(args, "legacy") >= 0;
            if (legado)
                new DRALELINProcessEvento(webReceiver).SetSettings(Settings.GetInstance(), global::WebInterface.WebSocketComm.WebSocketConnection.GetInstance());
            else
                new ProcessEvento(webReceiver);

            // Interface web (criada aqui porque as respostas das centrais também vão para ela)
            var webInterface = new global::WebInterface.WebInterface(Reiniciar);

            // Eventos das centrais e respostas aos comandos (cada destino recebe sua cópia)
            PacketProcess.EventCallback = evt => IProcessConnection.GetInstance().GetEvento(evt);
            WebReceiver.CommandCallback respostaCentral = json =>
            {
                webInterface.SendCommand(((JObject)json).DeepClone());
                IProcessConnection.GetInstance()?.CommandCallback(((JObject)json).DeepClone());
            };
            PacketProcess.CommandCallback = respostaCentral;
            JsonProcess.CommandCallback = respostaCentral;

            // Modo 1: link com o monitoramento e as filas de eventos e keep-alive
            if (!legado)
                new Manager();

            // Interface web na porta HTTP (e HTTPS quando houver certificado)
            webInterface.SetCurrentFolder(AppContext.BaseDirectory);
            webInterface.SetDatabaseAccess(DatabaseAccess.GetInstance());
            webInterface.SetEventQueue(MessageQueue.GetInstance().GetQueue());
            webInterface.SetCentralList(Central.GetListInstance());
            webInterface.SetCentralAccountList(AccountProcess.GetInstance().GetList());
            webInterface.SetWebReceiver(webReceiver);
            webInterface.Run(Settings.GetInstance().HttpPort, Settings.GetInstance().HttpsPort, Settings.GetInstance().HttpsRedirection);

            // Bloqueia até o processo ser encerrado
            new ManualResetEvent(false).WaitOne();
        }

        /// <summary>
        /// Reinício pedido pela interface web (configuração alterada): sai com código diferente de zero um pouco
        /// depois, para a resposta HTTP ainda sair; o Launcher reinicia o serviço com as novas configurações.
        /// </summary>
        static void Reiniciar()
        {
            Utils.PrintDebug("Reinício pedido pela interface web");
            new Thread(() =>
            {
                Thread.Sleep(1000);
                Environment.Exit(1);
            }) { IsBackground = true }.Start();
        }
    }
}
