/*
 * Builds zone configuration commands from a dynamic JSON object and sends them to a central. Get
 * sends a fixed four-byte payload holding the password and zone. Set and Unbind fill a ConfigUtils
 * buffer whose mask bits flag which fields are present. Optional fields are written at a running
 * index in call order, so the field order in the payload follows the order of the calls, and the
 * final index is the payload length. The payload is copied after a 7-byte header, and any failure
 * is rethrown as InvalidCommandException with the method name prefixed.
 */
using Lorrevio.CommonLib;
using System;
using System.Linq;
using System.Text;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    internal partial class ZoneConfig
    {
        public static void Get(Central central, dynamic json)
        {
            try
            {
                byte[] cmd = new byte[4];
                byte[] password = Utils.HexToByteArray((string)json.password);
                // If the password does not fit in cmd from POS_USER_PASS onward, Array.Copy
                // throws, and the catch converts that into InvalidCommandException.
                Array.Copy(password, 0, cmd, POS_USER_PASS, password.Length);
                // The JSON zone number is one-based and the command uses zero-based ids, so zona 1
                // is sent as byte 0.
                cmd[POS_ZONE_ID] = (byte)(json.zona - 1);
                byte[] buffer = CoreUtils.CmdCabecalhoLorrevio(0x80, 0, cmd.Length, central);
                // The header built above takes the first 7 bytes, so the payload starts at offset
                // 7.
                Array.Copy(cmd, 0, buffer, 7, cmd.Length);
                central.Send(buffer);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("ZoneConfig.Get(): " + e.Message);
            }
        }

        public static void Set(Central central, dynamic json)
        {
            try
            {
                ConfigUtils configUtils = new ConfigUtils(json, POS_MASK);

                // index is the next free payload offset; each present field advances it by the
                // field's width.
                int index = INIT_POS_CONFIG;
                byte[] password = Utils.HexToByteArray((string)json.password);
                configUtils.SetArray(password, 0, POS_USER_PASS, password.Length);
                configUtils.SetByte(POS_ZONE_ID, (byte)((int)json.zona - 1));

                if (configUtils.HasField("tipo", (int)MASK.TYPE))
                {
                    // The tipo string is mapped back to its numeric key; First throws when no
                    // entry matches.
                    configUtils.SetByte(index, (byte)Const.TIPO_ARRAY.First(v => v.Value == (string)json.tipo).Key);
                    index++;
                }

                // The helpers take index by ref, so each one writes its own fields and advances
                // the shared offset.
                SetZoneOptions1(central, configUtils, ref index);

                if (configUtils.HasField("particao", (int)MASK.PARTITION))
                {
                    configUtils.SetByte(index, (byte)(json.particao - 1));
                    index++;
                }

                if (configUtils.HasField("nome", (int)MASK.NAME))
                {
                    byte[] buffer = Encoding.ASCII.GetBytes((string)json.nome);
                    // Names longer than SIZE_NAME are truncated, and index still advances by
                    // SIZE_NAME, so the field is fixed-width whatever the name's length.
                    configUtils.SetArray(buffer, 0, index, buffer.Length > SIZE_NAME ? SIZE_NAME : buffer.Length);
                    index += SIZE_NAME;
                }

                SetMagOptions(configUtils, ref index);

                if (configUtils.HasField("zonaVinculada", (int)MASK.BIND_ZONE))
                {
                    configUtils.SetByte(index, (byte)json.zonaVinculada);
                    index++;
                }

                SetZoneOptions2(central, configUtils, ref index);

                SetPirOptions(configUtils, ref index);

                SetMagOptions2(configUtils, ref index);

                // cabecalho e envio
                byte[] buffer2 = CoreUtils.CmdCabecalhoLorrevio(0x80, 1, index, central);
                // Only the first index bytes are copied, so fields whose check failed take no
                // space in the payload.
                Array.Copy(configUtils.GetArray(), 0, buffer2, 7, index);
                central.Send(buffer2);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("ZoneConfig.Set(): " + e.Message);
            }
        }

        public static void Unbind(Central central, dynamic json)
        {
            try
            {
                ConfigUtils configUtils = new ConfigUtils(json, POS_MASK);

                int index = INIT_POS_CONFIG;
                byte[] password = Utils.HexToByteArray((string)json.password);
                configUtils.SetArray(password, 0, POS_USER_PASS, password.Length);
                configUtils.SetByte(POS_ZONE_ID, (byte)((int)json.zona - 1));
                // Masks are set directly here rather than through HasField, because Unbind always
                // writes both fields whatever the JSON holds.
                configUtils.SetMask((int)MASK.SENSOR_TYPE);
                configUtils.SetByte(index, 0);
                index++;

                // A new byte array is zero-filled, so the sensor id is sent as SIZE_SENSOR_ID zero
                // bytes.
                byte[] buf = new byte[SIZE_SENSOR_ID];
                configUtils.SetMask((int)MASK.SENSOR_ID);
                configUtils.SetArray(buf, 0, index, buf.Length);
                index += buf.Length;

                // cabecalho e envio
                byte[] buffer2 = CoreUtils.CmdCabecalhoLorrevio(0x80, 1, index, central);
                Array.Copy(configUtils.GetArray(), 0, buffer2, 7, index);
                central.Send(buffer2);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("ZoneConfig.Unbind(): " + e.Message);
            }
        }
    }
}
