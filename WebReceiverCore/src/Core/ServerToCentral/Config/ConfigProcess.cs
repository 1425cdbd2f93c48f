/*
 * Picks a configuration handler for a central from the command name in a JSON message, then passes
 * the same central and message to that handler. Any category not matched below is ignored with no
 * error.
 */
using System;
using Newtonsoft.Json;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    class ConfigProcess
    {       

        public static void Process(Central central, dynamic json)
        {
            // The category is the second underscore-separated part of cmd, so "x_user_y" gives
            // "user" and later parts are ignored. A cmd with no underscore throws
            // IndexOutOfRangeException. Matching is exact and case-sensitive.
            switch (((string)json.cmd).Split('_')[1])
            {                
                case "zona":
                    ZoneConfig.Process(central, json);
                    break;
                case "part":
                    PartitionConfig.Process(central, json);
                    break;
                case "user":
                    UserConfig.Process(central, json);
                    break;
                case "pgm":
                    PgmConfig.Process(central, json);
                    break;
                case "bell":
                    BellConfig.Process(central, json);
                    break;
                case "keypad":
                    KeypadConfig.Process(central, json);
                    break;
                case "monitoring":
                    MonitoringConfig.Process(central, json);
                    break;
                case "network":
                    NetworkConfig.Process(central, json);
                    break;
                case "time":
                    DateTimeConfig.Process(central, json);
                    break;
                case "system":
                    SystemConfig.Process(central, json);
                    break;
                // Unlike the other cases, this one routes to Privilege rather than a name ending
                // in Config.
                case "privilege":
                    Privilege.Process(central, json);
                    break;
            }
               
        }
    }
}
