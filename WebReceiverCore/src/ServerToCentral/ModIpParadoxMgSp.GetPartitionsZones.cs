/*
 * Requests partition or zone status from a Paradox panel for a central: if the panel login is
 * active, it sends the get command at once; otherwise it records the requested command on the
 * central and starts a login instead. Any failure is reported as an error message through the
 * shared command callback, then thrown as an invalid command.
 */
using Newtonsoft.Json.Linq;
using WebReceiverCore.Errors;

namespace WebReceiverCore.ServerToCentral
{
    partial class ModIpParadoxMgSp
    {
        public static void GetPartitions(Central central)
        {
            try
            {
                if (CoreUtils.LoginAtivoParadox(central))
                {
                    // 0xFF means no command is left pending, because the request goes out now.
                    central.ParadoxCmd = 0xFF;
                    central.ParadoxCmdParam0 = 0xFF;
                    var toSend = sendParadoxCommand_Get(central, 0x01);
                    central.Send(toSend);
                }
                else
                {
                    // Keeps partitions code 0x01 on the central while a login is started instead
                    // of sending.
                    central.ParadoxCmd = 0x01;
                    central.ParadoxCmdParam0 = 0xFF;
                    CoreUtils.LoginParadox(central);
                }

            }
            catch
            {
                // Reports the failure before throwing a new exception that carries the central's
                // Uuid.
                ErrorCmd(central, "get_status_particoes", "wrong_cmd");
                throw new InvalidCommandException("Error Cmd Paradox GetPartitions() UUid: " + central.Uuid);
            }

        }

        public static void GetZonas(Central central)
        {
            try
            {
                if (CoreUtils.LoginAtivoParadox(central))
                {
                    central.ParadoxCmd = 0xFF;
                    central.ParadoxCmdParam0 = 0xFF;
                    var toSend = sendParadoxCommand_Get(central, 0x00);
                    central.Send(toSend);
                }
                else
                {
                    // Keeps zones code 0x00 on the central while a login is started.
                    central.ParadoxCmd = 0x00;
                    central.ParadoxCmdParam0 = 0xFF;
                    CoreUtils.LoginParadox(central);
                }

            }
            catch
            {
                ErrorCmd(central, "get_status_zonas", "wrong_cmd");
                throw new InvalidCommandException("Error Cmd Paradox GetZonas() UUid: " + central.Uuid);
            }
        }

        public static void ErrorCmd(Central central, string cmd, string error)
        {
            dynamic jsonMessageReceive = new JObject();

            jsonMessageReceive["cmd"] = cmd;
            jsonMessageReceive["error"] = error;
            jsonMessageReceive["device"] = central.Uuid;

            // Copied to a local so the null check and the call use the same delegate.
            WebReceiver.CommandCallback commandCallback = JsonProcess.CommandCallback;
            if (commandCallback != null)
                commandCallback(jsonMessageReceive);
        }
    }
}
