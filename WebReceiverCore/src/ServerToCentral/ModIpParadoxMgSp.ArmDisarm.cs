/*
 * Maps a JSON arm/disarm request to a Paradox command code and partition index. If a Paradox login
 * is active, the command is sent at once; otherwise it is stored on the central and a login is
 * started. An invalid id or mode reports "wrong_cmd" for update_partition.
 */
using Lorrevio.CommonLib;
using WebReceiverCore.Errors;

namespace WebReceiverCore.ServerToCentral
{
    partial class ModIpParadoxMgSp
    {
        public static void ArmDisarm(Central central, dynamic json)
        {
            try
            {
                // Only ids 1 and 2 are accepted, plus 255, which selects partition 2 below.
                if ((json["id"] < 1 || json["id"] > 2) && json["id"] != 255)
                {
                    ErrorCmd(central, "update_partition", "wrong_cmd");
                    return;
                }
                byte command;
                // A disarm gives 5. Arming with modo stay gives 2 and sleep gives 3, any other
                // modo is rejected, and arming without modo gives 4.
                if (json["cmd"] == "desarma_particao")
                {
                    command = 5;
                }
                else if (Utils.HasOwnProperty(json, "modo"))
                {
                    if (json["modo"] == "stay")
                    {
                        command = 2;
                    }
                    else if (json["modo"] == "sleep")
                    {
                        command = 3;
                    }
                    else
                    {
                        ErrorCmd(central, "update_partition", "wrong_cmd");
                        return;
                    }
                }
                else
                {
                    command = 4;
                }
                byte partition;
                if (json["id"] == 255)
                {
                    partition = 2;
                }
                else
                {
                    // Ids are 1-based: id 1 becomes partition 0 and id 2 becomes partition 1.
                    partition = (byte)(((byte)json.id & 0xFF) - 1);
                }
                if (CoreUtils.LoginAtivoParadox(central))
                {
                    // Setting both fields to 255 clears any stored command before sending
                    // directly.
                    central.ParadoxCmd = 255;
                    central.ParadoxCmdParam0 = 255;
                    byte[] toSend = sendParadoxCommand_Set(central, command, partition);
                    central.Send(toSend);
                }
                else
                {
                    // Without an active login, the command and partition are kept on the central
                    // instead of being sent.
                    central.ParadoxCmd = command;
                    central.ParadoxCmdParam0 = partition;
                    CoreUtils.LoginParadox(central);
                }
            }
            catch
            {
                // Any exception, including a failed dynamic lookup, reports the error to the
                // central and then rethrows as InvalidCommandException.
                ErrorCmd(central, "update_partition", "wrong_cmd");
                throw new InvalidCommandException("Error Cmd Paradox ArmDisarm() UUid: " + central.Uuid);
            }
        }
    }
}
