
/*
 * Packs the "magnetico" JSON section into one config byte at pos, and advances pos only when that
 * byte is written. When magNeverSleep is false, each field that HasField accepts is OR'd into its
 * own bit range. When magNeverSleep is true and HasField accepts it, a zero byte is written.
 */
namespace WebReceiverCore.Core.ServerToCentral.Config
{
    partial class ZoneConfig
    {
        private static void SetMagOptions2(ConfigUtils config, ref int pos)
        {
            bool changed = false;
            byte value = 0;

            // If the magnetico section or its magNeverSleep key is absent, nothing is written and
            // pos stays unchanged.
            if (!config.GetJson().ContainsKey("magnetico"))
                return;

            if (config.GetJson().magnetico.ContainsKey("magNeverSleep"))
            {
                if (!(bool)config.GetJson().magnetico.magNeverSleep)
                {
                    if (config.HasField(config.GetJson().magnetico, "magDisparos", 8388608))
                    {
                        // The value is shifted up to bit 4, so magDisparos 2 gives 0x20; the byte
                        // cast drops anything above bit 7.
                        value |= (byte)((int)config.GetJson().magnetico.magDisparos << 4);
                        changed = true;
                    }
                    if (config.HasField(config.GetJson().magnetico, "magJanela", 16777216))
                    {
                        value |= (byte)((int)config.GetJson().magnetico.magJanela << 2);
                        changed = true;
                    }
                    if (config.HasField(config.GetJson().magnetico, "magInatividade", 33554432))
                    {
                        // The value is stored plus one in the low bits, so magInatividade 0 is
                        // written as 1.
                        value |= (byte)((int)config.GetJson().magnetico.magInatividade + 1);
                        changed = true;
                    }
                }
                else if (config.HasField(config.GetJson().magnetico, "magNeverSleep", 33554432))
                    changed = true;
            }

            // For never sleep, value stays 0, so a zero byte is written.
            if (changed)
            {
                config.SetByte(pos, value);
                // Moves pos past the written byte so the next setter writes after it.
                pos += 1;
            }
        }
    }
}
