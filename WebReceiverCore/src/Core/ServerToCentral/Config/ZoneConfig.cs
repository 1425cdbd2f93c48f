/*
 * Packs a zone's JSON settings into a byte layout through ConfigUtils. SetZoneOptions1 checks each
 * option with config.HasField and ORs its bit into one options byte. If any option was present, it
 * writes that byte at pos and advances the shared cursor so the caller's next field follows it.
 */
using Newtonsoft.Json.Linq;
using System.Linq;

namespace WebReceiverCore.Core.ServerToCentral.Config {
    internal partial class ZoneConfig {
        /// <summary>
        /// Offsets chain from the sizes: zone id at 0 for 1 byte, user pass at 1 for 3 and mask at
        /// 4 for 4, so config fields start at 8.
        /// </summary>
        private const int POS_ZONE_ID = 0;
        private const int POS_USER_PASS = 1;
        private const int POS_MASK = 4;
        private const int INIT_POS_CONFIG = 8;
        private const int SIZE_ZONE_ID = 1;
        private const int SIZE_USER_PASS = 3;
        private const int SIZE_MASK = 4;
        private const int SIZE_TYPE = 1;
        private const int SIZE_ZONE_OPTIONS = 1;
        private const int SIZE_PARTITION = 1;
        private const int SIZE_SENSOR_TYPE = 1;
        private const int SIZE_SENSOR_ID = 3;
        private const int SIZE_NAME = 16;
        private const int SIZE_MAG_OPTS = 1;
        private const int SIZE_BIND_ZONE = 1;

        /// <summary>
        /// Flags inside the zone-options byte. Bits 4 and 5 also hold the two-bit alarm mode.
        /// </summary>
        private const byte BYPASSABLE = 0x01;
        private const byte INTELLIZONE = 0x02;
        private const byte FORCIBLE = 0x04;
        private const byte WIRE_ZONE = 0x08;
        private const byte ALARM_MODE = 0x10;
        private const byte TAMPER_BYPASS = 0x40;
        private const byte AUTO_BYPASS = 0x80;

        private const byte BYPASS_EXTERNAL = 0x01;
        private const byte BYPASS_INTERNAL = 0x02;
        private const byte CONTACT_TYPE = 0x04;

        private static void SetZoneOptions1(Central central, ConfigUtils config, ref int pos) {
            // With no option present, nothing is written and pos is left unchanged.
            bool refresh = false;
            // Starting from zero means options absent from the JSON are written as cleared bits.
            var zoneOptions = (byte)0;

            if (config.HasField("bypassable", (int)MASK.BYPASSABLE)) {
                zoneOptions |= (byte) (config.GetJson().bypassable == true ? BYPASSABLE : 0);
                refresh = true;
            }

            if (config.HasField("intelizone", (int)MASK.INTELLIZONE)) {
                zoneOptions |= (byte) (config.GetJson().intelizone == true ? INTELLIZONE : 0);
                refresh = true;
            }

            if (config.HasField("forcible", (int)MASK.FORCIBLE)) {
                zoneOptions |= (byte) (config.GetJson().forcible == true ? FORCIBLE : 0);
                refresh = true;
            }

            // Wire mode is read only for product ID 4. First throws when the string is not in
            // ZONE_WIRE_MODE, and any key above zero sets the flag.
            if (central.ProductID == 4u && config.HasField("zonaPorFio", (int)MASK.WIRE_ZONE)) {
                var zoneWire = Const.ZONE_WIRE_MODE.First(v => v.Value == (string) config.GetJson().zonaPorFio).Key;
                zoneOptions |= (byte) (zoneWire > 0 ? WIRE_ZONE : 0);
                refresh = true;
            }

            if (config.HasField("anularTamper", TAMPER_BYPASS)) {
                zoneOptions |= (byte) (config.GetJson().anularTamper == true ? TAMPER_BYPASS : 0);
                refresh = true;
            }

            if (config.HasField("autoBypass", AUTO_BYPASS)) {
                zoneOptions |= (byte) (config.GetJson().autoBypass == true ? AUTO_BYPASS : 0);
                refresh = true;
            }

            if (config.HasField("alarmMode", (int)MASK.ALARM_MODE)) {
                var alarmMode = Const.ZONE_ALARM_MODE.First(v => v.Value == (string) config.GetJson().alarmMode).Key;
                // Keeps the key's low two bits and moves them to bits 4 and 5. For example, key 2
                // gives 0x20 and key 3 gives 0x30.
                zoneOptions |= (byte) ((alarmMode & 0x3) << 4);
                refresh = true;
            }

            if (refresh) {
                config.SetByte(pos, zoneOptions);
                pos++;
            }
        }
    }
}
