// Stand-ins for the hosts this receiver talks to but that cannot run here: an alarm panel, the monitoring
// station and the cloud. One program, a mode per host: `StandIns panel|station|cloud [options]`.
using System;
using System.Linq;

namespace StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var rest = args.Skip(1).ToArray();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "panel":
                    return PanelStandIn.Main(rest);
                case "station":
                    if (rest.Length > 0 && rest[0] == "dralelin")
                        return StationLegacyStandIn.Main(rest.Skip(1).ToArray());
                    return StationStandIn.Main(rest);
                case "cloud":
                    return CloudStandIn.Main(rest);
                default:
                    Console.Error.WriteLine("uso: StandIns panel|station|cloud [opcoes]");
                    return 2;
            }
        }
    }
}
