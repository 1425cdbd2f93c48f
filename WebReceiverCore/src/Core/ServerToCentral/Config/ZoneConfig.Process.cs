/*
 * Routes one zone configuration command, given as dynamic JSON, to the handler named by its cmd
 * field, passing the central and the whole JSON on unchanged.
 */
using Newtonsoft.Json;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    internal partial class ZoneConfig
    {
        public static void Process(Central central, dynamic json)
        {
            // Matching on the cmd string is exact and case-sensitive, so "config_zona_reset" and
            // "config_zona_reset_all" go to different handlers.
            switch ((string)json.cmd)
            {
                case "config_zona_get":
                    Get(central, json);
                    break;
                case "config_zona_set":
                    Set(central, json);
                    break;
                case "config_zona_bind":
                    Bind(central, json);
                    break;
                case "config_zona_unbind":
                    Unbind(central, json);
                    break;
                case "config_zona_setbind":
                    SetBind(central, json);
                    break;
                case "config_zona_reset":
                    ResetDefault(central, json);
                    break;
                case "config_zona_reset_all":
                    ResetAll(central, json);
                    break;
                default:
                    // Any other cmd value throws instead of being ignored, so callers must handle
                    // InvalidCommandException.
                    throw new InvalidCommandException();
            }
        }
    }
}
