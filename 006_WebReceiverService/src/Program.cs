using System;
using System.IO;
using System.Threading;
using CommonLib.Settings;
using Lorrevio.CommonLib;
using Lorrevio.Database;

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

            // Bloqueia até o processo ser encerrado
            new ManualResetEvent(false).WaitOne();
        }
    }
}
