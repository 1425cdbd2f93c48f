/*
 * Packs zone option flags from the config JSON into one byte by OR-ing bits: 1 for wire mode key
 * 2, 4 for magnetic always-armed, 2 for PIR smart mode, and 4 again for PIR always-armed. The byte
 * is written at pos only when at least one field was present.
 */
using System.Linq;
using static Lorrevio.Database.Model;

namespace WebReceiverCore.Core.ServerToCentral.Config {
    partial class ZoneConfig {
        private static void SetZoneOptions2(Central central, ConfigUtils config, ref int pos)
        {
            bool configSet = false;
            byte value = 0;

            // Wire mode counts only for products with wire zones; First throws if the zonaPorFio
            // string matches no ZONE_WIRE_MODE value.
            if (ProductParams[central.ProductID.Value].WireZonesNumber > 0 &&
                config.HasField("zonaPorFio", 65536))
            {
                //Nobreak
                if (Const.ZONE_WIRE_MODE.First(v => v.Value == (string)config.GetJson().zonaPorFio).Key == 2)
                    value |= 1;
                configSet = true;
            }

            if (config.GetJson().ContainsKey("magnetico"))
            {
                if (config.HasField(config.GetJson().magnetico, "magSempreArmado", 262144))
                {
                    value |= (byte)((config.GetJson().magnetico.magSempreArmado == true) ? 4 : 0);
                    configSet = true;
                }
            }

            if (config.GetJson().ContainsKey("pir"))
            {
                if (config.HasField(config.GetJson().pir, "pirSmartMode", (int)MASK.PIR_SMART_MODE))
                {
                    value |= (byte)((config.GetJson().pir.pirSmartMode == true) ? 2 : 0);
                    configSet = true;
                }
                // Shares bit 4 with magSempreArmado, so either true flag sets it.
                if (config.HasField(config.GetJson().pir, "pirSempreArmado", (int)MASK.PIR_ALWAYS_ARMED))
                {
                    value |= (byte)((config.GetJson().pir.pirSempreArmado == true) ? 4 : 0);
                    configSet = true;
                }
            }

            // With no fields present, nothing is written and pos stays unchanged.
            if (configSet)
            {
                config.SetByte(pos++, value);
            }
        }
    }
}
