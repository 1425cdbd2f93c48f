/*
 * Packs a zone's optional "pir" JSON settings into one options byte and writes it at the shared
 * position, advancing pos only when at least one setting was accepted. Sensitivity goes in bits
 * 6–7. When pirNeverSleep is false, the alarm count, window and inactivity fill the lower bit
 * pairs; when it is true, those four bits stay zero.
 */
namespace WebReceiverCore.Core.ServerToCentral.Config
{
    partial class ZoneConfig
    {
        private static void SetPirOptions(ConfigUtils config, ref int pos)
        {
            // PIR Real time
            bool ativo = false;
            byte zoneByteOptions = 0;
            // Without a "pir" object nothing is written and pos is left unchanged.
            if (!config.GetJson().ContainsKey("pir"))
                return;

            // bit 6 e 7 - Sensibilidade dos Sensores
            if (config.HasField(config.GetJson().pir, "pirSensibilidade", (int)MASK.PIR_SENSIBILITY))
            {
                // Example: a sensitivity of 2 becomes 2 << 6 = 0x80.
                zoneByteOptions |= (byte)((int)config.GetJson().pir.pirSensibilidade << 6);

                ativo = true;
            }

            if (config.GetJson().pir.ContainsKey("pirNeverSleep"))
            {
                if (!(bool)config.GetJson().pir.pirNeverSleep)
                {
                    // bit 4 e 5 - Número de disparos para considerar alarme
                    if (config.HasField(config.GetJson().pir, "pirDisparos", (int)MASK.PIR_NUM_ALARMS))
                    {
                        zoneByteOptions |= (byte)((int)config.GetJson().pir.pirDisparos << 4);

                        ativo = true;
                    }

                    // bit 2 e 3 - Janela de tempo que serão considerados os disparos
                    if (config.HasField(config.GetJson().pir, "pirJanela", (int)MASK.PIR_ALARMS_WINDOW))
                    {
                        zoneByteOptions |= (byte)((int)config.GetJson().pir.pirJanela << 2);

                        ativo = true;
                    }

                    // bit 0 e 1 - Tempo de inatividade para alterar o estado da zona baseado no PIR
                    if (config.HasField(config.GetJson().pir, "pirInatividade", (int)MASK.PIR_SLEEP_INTERVAL))
                    {
                        // This is stored as the value plus one with no shift, so an inactivity of
                        // 1 puts 2 in the low bits.
                        zoneByteOptions |= (byte)((int)config.GetJson().pir.pirInatividade + 1);

                        ativo = true;
                    }
                }
                else
                {
                    // Never-sleep adds no bits; it only marks the byte as worth writing.
                    if (config.HasField(config.GetJson().pir, "pirNeverSleep", (int)MASK.PIR_SLEEP_INTERVAL))
                    {
                        ativo = true;
                    }
                }
            }

            if (ativo)
            {
                // Post-increment writes at the current pos, then moves it past this byte for the
                // next field.
                config.SetByte(pos++, zoneByteOptions);
            }
        }
    }
}
