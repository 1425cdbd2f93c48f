using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Launcher
{
    class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        static void Main()
        {
            Mutex mutex = null;
            bool hasHandle = false;
            string appGuid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;
            string mutexId = String.Concat(@"Global\", appGuid);
            mutex = new Mutex(false, mutexId);
            try
            {
                try
                {
                    hasHandle = mutex.WaitOne(10, false);
                }
                catch (AbandonedMutexException)
                {
                    // Um mutex abandonado passa a pertencer a este processo
                    hasHandle = true;
                }
                if (!hasHandle)
                {
                    MessageBox.Show("O WebReceiver já está em execução", "Lorrevio WebReceiver", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                Process pr = new Process();
                pr.StartInfo.FileName = "WebReceiverService.exe";

                do
                {
                    pr.Start();
                    pr.WaitForExit();
                    // ExitCode != 0: processo encerrado com erro e deve ser reiniciado
                } while (pr.ExitCode != 0);
            }
            finally
            {
                // Finaliza o mutex quando o aplicativo é fechado
                if (hasHandle)
                    mutex.ReleaseMutex();
            }
        }
    }
}
