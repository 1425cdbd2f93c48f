/*
 * Builds replies for a central from state held on the Central object rather than from new input: a
 * list of PGM states and a fixed trouble status. Each method fills a dynamic JObject with a cmd
 * name and the central's Uuid as device, passes it to JsonProcess.CommandCallback when one is set,
 * and reports wrong_cmd through ErrorCmd if any exception is thrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonLib;
using Fleck;
using Lorrevio.Database;

namespace WebReceiverCore.ServerToCentral
{
    partial class ModIpParadoxMgSp
    {
        public static void RespGetPGMs(Central central)
        {
            try
            {
                // A missing mask is stored as 16 cleared flags, so every PGM reads as not
                // activated on this and later calls.
                if (central.ParadoxMascPGMs == null)
                {
                    central.ParadoxMascPGMs = new bool[16];
                }

                dynamic json_out = new JObject();
                json_out.cmd = "get_pgm";
                json_out.disp_id = CentralController.GetIdCentral(central.Uuid);

                dynamic result = new JArray();

                // A stored mask shorter than 16 throws here, which ends in the wrong_cmd error
                // reply.
                for (int pgmid = 0; pgmid < 16; pgmid++)
                {
                    dynamic item = new JObject();
                    // Numbers go out one-based: index 0 is pgm 1, index 15 is pgm 16.
                    item.pgm = pgmid + 1;
                    item.ativada = central.ParadoxMascPGMs[pgmid];
                    result.Add(item);
                }

                json_out.result = result;
                json_out.device = central.Uuid;

                // With no callback registered the reply is dropped without error.
                if (JsonProcess.CommandCallback != null)
                    JsonProcess.CommandCallback(json_out);
            }
            catch { ErrorCmd(central, "get_pgm", "wrong_cmd"); }
        }

        public static void RespGetTrouble(Central central)
        {
            try
            {
                dynamic json_out = new JObject();

                dynamic supervision_zone = new JArray();
                dynamic battery_zone = new JArray();
                dynamic tamper_zone = new JArray();
                dynamic communication = new JArray();
                dynamic system_battery = new JArray();
                dynamic bell = new JArray();
                // These values never depend on the central, and the three zone arrays are always
                // sent empty.
                communication.Add("ok");
                system_battery.Add("no battery");
                bell.Add("ok");

                json_out.cmd = "get_status";
                json_out.zoneSupervision = supervision_zone;
                json_out.zoneBattery = battery_zone;
                json_out.zoneTamper = tamper_zone;
                json_out.systemBattery = system_battery;
                json_out.communication = communication;
                json_out.bell = bell;
                json_out.powerSupply = "ok";

                //DEVICE
                json_out.device = central.Uuid;

                if (JsonProcess.CommandCallback != null)
                    JsonProcess.CommandCallback(json_out);
            }
            catch { ErrorCmd(central, "get_status", "wrong_cmd"); }
        }
    }
}
