using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using WebReceiverCore;

namespace WebInterface
{
    public class Program
    {
        /// <summary>
        /// Main runs the web interface alone: it opens the database in the data folder and gives it an
        /// empty event queue and panel list (no panel server runs here); only plain HTTP on port 80 is
        /// served.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args != null)
            {
                Console.WriteLine("OK");
            }

            Directory.CreateDirectory(Utils.Path);
            new DatabaseAccess(Utils.Path, "WebReceiver.db").Init();
            var webInterface = new WebInterface();
            webInterface.SetCurrentFolder(AppContext.BaseDirectory);
            webInterface.SetEventQueue(new BlockingCollection<Evento>());
            webInterface.SetCentralList(new List<Central>());

            WebHost.CreateDefaultBuilder().UseKestrel()
                .UseStartup<WebInterface>()
                .UseUrls("http://*:80")
                .Build().Run();
        }
    }
}
