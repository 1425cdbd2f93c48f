/*
 * Dispatches a JSON command for a central to the handler matching the string in json.cmd. It
 * returns false only when a single-partition request names a partition outside 1 to 2, or when any
 * step throws. Unknown commands fall through and still return true.
 */
using CommonLib;
using Newtonsoft.Json.Linq;
using WebReceiverCore.Core.ServerToCentral;

namespace WebReceiverCore.ServerToCentral
{
    internal partial class ModIpParadoxMgSp
    {
        public static bool ProcessCommand(Central central, dynamic json)
        {
            try
            {
                string cmd = json.cmd;
                switch (cmd)
                {
                    case "get_model":
                        WebReceiverCore.Core.ServerToCentral.ModelInfo.GetInfoCentral(central);
                        break;
                    case "get_particao":
                        // Only partition numbers 1 and 2 pass; for example, 3 returns false
                        // without changing the central.
                        if (json.particao >= 1 && json.particao <= 2)
                        {
                            central.ParadoxGetPartitionInProcess = json.particao;
                            GetPartitions(central);
                        }
                        else
                            return false;
                        break;
                    case "get_particoes":
                        // -1 is stored in place of a partition number, and the thread then blocks
                        // for one second before GetPartitions runs.
                        central.ParadoxGetPartitionInProcess = -1;
                        System.Threading.Thread.Sleep(1000);
                        GetPartitions(central);
                        break;
                    case "arma_particao":
                    // Arming and disarming share one handler, which gets the whole json, including
                    // cmd.
                    case "desarma_particao":
                        ArmDisarm(central, json);
                        break;
                    case "get_zonas":
                        GetZonas(central);
                        break;
                    case "set_bypass":
                        SetBypass(central, json);
                        break;
                    case "get_pgm":
                        RespGetPGMs(central);
                        break;
                    case "set_pgm":
                        SetPGM(central, json);
                        break;
                    case "get_status":
                        RespGetTrouble(central);
                        break;
                    case "disconnect":
                        JsonProcess.Disconnect(central);
                        break;
                }
                // This is also reached when no case matches cmd.
                return true;
            }
            catch
            {
                // Any exception from dynamic member access or from a handler is swallowed here and
                // reported as false.
                return false;
            }
        }
    }
}
