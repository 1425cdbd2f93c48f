/*
 * Bit flags that mark which zone configuration fields a mask selects, with one bit per field.
 */
using System.Diagnostics.CodeAnalysis;
using Lorrevio.CommonLib;
using WebReceiverCore.Errors;
using Newtonsoft.Json.Linq;
using WebReceiverCore.Core;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    partial class ZoneConfig
    {
        enum MASK
        {
            /// <summary>
            /// Each member is a distinct power of two, so flags combine with OR: TYPE | NAME is 1 +
            /// 2048 = 2049.
            /// </summary>
            TYPE = (1 << 0),
            BYPASSABLE = (1 << 1),
            INTELLIZONE = (1 << 2),
            FORCIBLE = (1 << 3),
            WIRE_ZONE = (1 << 4),
            ALARM_MODE = (1 << 5),
            TAMPER_BYPASS = (1 << 6),
            AUTO_BYPASS = (1 << 7),
            PARTITION = (1 << 8),
            SENSOR_TYPE = (1 << 9),
            SENSOR_ID = (1 << 10),
            NAME = (1 << 11),
            BYPASS_EXTERNAL = (1 << 12),
            BYPASS_INTERNAL = (1 << 13),
            EXTERNAL_CONTACT_TYPE = (1 << 14),
            BIND_ZONE = (1 << 15),
            TERM_RESISTOR = (1 << 16),
            PIR_SMART_MODE = (1 << 17),
            PIR_ALWAYS_ARMED = (1 << 18),
            /// <summary>
            /// Bits 19 to 21 have no member, so PIR_SENSIBILITY is bit 22, which is 4194304.
            /// </summary>
            PIR_SENSIBILITY = (1 << 22),
            PIR_NUM_ALARMS = (1 << 23),
            PIR_ALARMS_WINDOW = (1 << 24),
            /// <summary>
            /// The highest bit is 25, so any combination fits in the enum's int type.
            /// </summary>
            PIR_SLEEP_INTERVAL = (1 << 25)
        }
    }
}
