/*
 * Routes a monitoring-config command, chosen by the string in the JSON "cmd" field, to the Get,
 * Set or ResetDefault handler.
 */
using Newtonsoft.Json.Linq;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    partial class MonitoringConfig
    {
        public static void Process(Central central, dynamic json)
        {
            switch ((string)json.cmd)
            {
                case "config_monitoring_get":
                    Get(central, json);
                    break;
                case "config_monitoring_set":
                    // A set command runs Get first and then Set, both with the same central and
                    // json.
                    Get(central, json);
                    Set(central, json);
                    break;
                case "config_monitoring_reset":
                    ResetDefault(central, json);
                    break;
                // Any cmd value other than these three names throws InvalidCommandException.
                default:
                    throw new InvalidCommandException();
            }
        }
    }
}
