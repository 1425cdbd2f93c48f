/*
 * Handles two commands for a Paradox panel: bypassing a zone and switching a PGM output. Each
 * reads a 1-based number from the dynamic json, checks its range and converts it to a 0-based
 * byte. If a Paradox login is active, it builds and sends the command at once. Otherwise it stores
 * the command code and parameter on the central and then starts a login. Out-of-range input
 * reports "wrong_cmd"; any exception also reports it and then throws InvalidCommandException.
 */
using System.Timers;
using CommonLib;
using WebReceiverCore.Errors;

namespace WebReceiverCore.ServerToCentral
{
    internal partial class ModIpParadoxMgSp
    {
        public static void SetBypass(Central central, dynamic json)
        {
            try
            {
                central.ParadoxCmdBypassInProcess = -1;

                var zona = json.zona;
                // Accepts zones 1 to 32 only; for example, zona 5 gives param 4.
                if (!(zona < 1 || zona > 32))
                {
                    var param = (byte)(zona - 1);

                    if (CoreUtils.LoginAtivoParadox(central))
                    {
                        // When already logged in, both pending-command fields are set to 255
                        // before sending directly.
                        central.ParadoxCmd = 255;
                        central.ParadoxCmdParam0 = 255;

                        var toSend = sendParadoxCommand_Set(central, 16, param);

                        central.Send(toSend);
                    }
                    else
                    {
                        // Code 16 is the same bypass code sent directly above.
                        central.ParadoxCmd = 16;
                        central.ParadoxCmdParam0 = param;

                        CoreUtils.LoginParadox(central);
                    }

                    return;
                }

                ErrorCmd(central, "bypass", "wrong_cmd");
            }
            catch
            {
                ErrorCmd(central, "bypass", "wrong_cmd");
                throw new InvalidCommandException("Error Cmd Paradox SetBypass() UUid: " + central.Uuid);
            }
        }

        public static void SetPGM(Central central, dynamic json)
        {
            try
            {
                var pgm = json.pgm;
                // Accepts PGMs 1 to 16, so param 0 to 15 fits the 16-entry mask array created
                // below.
                if (!(pgm < 1 || pgm > 16))
                {
                    var param = (byte)(pgm - 1);
                    if (central.ParadoxMascPGMs == null) { central.ParadoxMascPGMs = new bool[16]; }

                    byte paradoxCmd;
                    // Only a value equal to true activates (0x32); a missing or false value
                    // deactivates (0x33).
                    var ativar = json.ativar == true;

                    if (ativar)
                    {
                        paradoxCmd = 0x32;
                    }
                    else
                    {
                        paradoxCmd = 0x33;
                    }

                    if (CoreUtils.LoginAtivoParadox(central))
                    {
                        central.ParadoxCmd = 255;
                        central.ParadoxCmdParam0 = 255;

                        var toSend = sendParadoxCommand_Set(central, paradoxCmd, param);

                        central.Send(toSend);
                    }
                    else
                    {
                        central.ParadoxCmd = paradoxCmd;
                        central.ParadoxCmdParam0 = param;

                        CoreUtils.LoginParadox(central);
                    }

                    return;
                }

                ErrorCmd(central, "update_pgm", "wrong_cmd");
            }
            catch
            {
                ErrorCmd(central, "update_pgm", "wrong_cmd");
                throw new InvalidCommandException("Error Cmd Paradox SetBypass() UUid: " + central.Uuid);
            }
        }
    }
}
