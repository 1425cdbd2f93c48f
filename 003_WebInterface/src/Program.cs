using System;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace WebInterface
{
    public class Program
    {
        /// <summary>
        /// Main calls none of the WebInterface setters, so its static members keep their defaults
        /// and only plain HTTP on port 80 is served.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args != null)
            {
                Console.WriteLine("OK");
            }

            WebHost.CreateDefaultBuilder().UseKestrel()
                .UseStartup<WebInterface>()
                .UseUrls("http://*:80")
                .Build().Run();
        }
    }
}
