
/*
 * Reads the optional "magnetico" JSON object and packs its bypass and contact settings into one
 * option byte at pos, which is passed by reference so later setters write after it.
 */
namespace WebReceiverCore.Core.ServerToCentral.Config
{
    internal partial class ZoneConfig
    {
        private static void SetMagOptions(ConfigUtils config, ref int pos)
        {
            bool setGot = false;
            byte value = 0;

            // Without the object, nothing is written and pos stays unchanged.
            if (!config.GetJson().ContainsKey("magnetico"))
            {
                return;
            }

            if (config.HasField(config.GetJson().magnetico, "anularExterno", (int)MASK.BYPASS_EXTERNAL))
            {
                // The bit is inverted: anularExterno false sets BYPASS_EXTERNAL, and true leaves
                // it clear.
                value |= (byte)(config.GetJson().magnetico.anularExterno == false ? BYPASS_EXTERNAL : 0x00);
                setGot = true;
            }

            //Em alguns casos o reed vem possuir skewness e acaba sendo ativado de forma inadequada, esse field impede que  reedswitch atue na tarifacao
            if (config.HasField(config.GetJson().magnetico, "anularReedSwitch", (int)MASK.BYPASS_INTERNAL))
            {
                value |= (byte)(config.GetJson().magnetico.anularReedSwitch == false ? BYPASS_INTERNAL : 0x00);
                setGot = true;
            }

            if (config.HasField(config.GetJson().magnetico, "contato", (int)MASK.EXTERNAL_CONTACT_TYPE))
            {
                // Any contato value other than "NA" leaves the bit clear.
                value |= (byte)(config.GetJson().magnetico.contato == "NA" ? CONTACT_TYPE : 0x00);
                setGot = true;
            }

            // pos advances only when at least one field was accepted, so absent fields take no
            // byte.
            if (setGot)
            {
                config.SetByte(pos, value);
                pos += 1;
            }
        }
    }
}
