/*
 * Builds and sends zone configuration command frames to a Central from a dynamic JSON request.
 * Each method puts the hex-decoded password at POS_USER_PASS and usually a zero-based zone byte
 * into a payload. It gets a frame from CoreUtils.CmdCabecalhoLorrevio with group 0x80 and a
 * per-method subcommand, copies the payload in from index 7, and calls central.Send. Any failure
 * is rethrown as InvalidCommandException with the method name prefixed.
 */
using System;
using Lorrevio.CommonLib;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    partial class ZoneConfig
    {
        public static void Bind(Central central, dynamic json)
        {
            try
            {
                Byte[] buffer = new byte[4];

                Byte[] password = Utils.HexToByteArray(json.password);

                // The password must fit in the 4-byte buffer from POS_USER_PASS on; a longer one
                // makes Array.Copy throw, and the catch below rewraps that.
                Array.Copy(password, 0, buffer, POS_USER_PASS, password.Length);

                // Requests number zones from 1 while the frame uses 0, so zona 3 is sent as byte
                // 2.
                buffer[POS_ZONE_ID] = (byte)(json.zona - 1);

                // The payload length passed here sizes the frame, which must be at least 7 +
                // buffer.Length for the copy below.
                Byte[] data = CoreUtils.CmdCabecalhoLorrevio(0x80, 0x02, buffer.Length, central);

                Array.Copy(buffer, 0, data, 7, buffer.Length);

                central.Send(data);
            }
            catch (Exception ex)
            {
                throw new Errors.InvalidCommandException("ZoneConfig.Bind(): " + ex.Message);
            }
        }

        public static void SetBind(Central central, dynamic json)
        {
            try
            {
                Int32 id;

                // ConfigUtils tracks both payload bytes and a field mask at POS_MASK; each SetMask
                // call marks which optional field follows.
                ConfigUtils buffer = new ConfigUtils(json, POS_MASK);
                // index walks the variable part of the payload and ends as its total length.
                Int32 index = INIT_POS_CONFIG;

                Byte[] password = Utils.HexToByteArray(json.password);

                buffer.SetArray(password, 0, POS_USER_PASS, password.Length);
                buffer.SetByte(POS_ZONE_ID, (byte)((int)json.zona - 1));

                buffer.SetMask((int)MASK.SENSOR_TYPE);

                switch ((string)json.tipoSensor)
                {
                    case "mag915": buffer.SetByte(index, 0x01); break;
                    case "pir915": buffer.SetByte(index, 0x03); break;
                    case "mag433": buffer.SetByte(index, 0x08); break;
                    case "pir433": buffer.SetByte(index, 0x09); break;
                    // Any sensor type string not listed is rejected before anything is sent.
                    default: throw new Errors.InvalidCommandException("ZoneConfig.SetBind(): ");
                }

                index++;

                id = Convert.ToInt32(json.sensorId);

                // Sensor id packed as three little-endian bytes: 0x123456 becomes 0x56, 0x34,
                // 0x12; bits above 24 are dropped.
                Byte[] sensorId = new byte[] { (byte)(id & 0xFF), (byte)(id >> 8), (byte)(id >> 16) };

                buffer.SetMask((int)MASK.SENSOR_ID);
                buffer.SetArray(sensorId, 0, index, sensorId.Length);

                index += sensorId.Length;

                // Only the first index bytes of the ConfigUtils array are used as payload.
                Byte[] data = CoreUtils.CmdCabecalhoLorrevio(0x80, 0x01, index, central);

                Array.Copy(buffer.GetArray(), 0, data, 7, index);

                central.Send(data);
            }
            catch (Exception ex)
            {
                throw new Errors.InvalidCommandException("ZoneConfig.SetBind(): " + ex.Message);
            }
        }

        public static void ResetDefault(Central central, dynamic json)
        {
            try
            {
                Byte[] buffer = new byte[4];

                Byte[] password = Utils.HexToByteArray(json.password);

                Array.Copy(password, 0, buffer, POS_USER_PASS, password.Length);

                buffer[POS_ZONE_ID] = (byte)(json.zona - 1);

                Byte[] data = CoreUtils.CmdCabecalhoLorrevio(0x80, 0x04, buffer.Length, central);

                Array.Copy(buffer, 0, data, 7, buffer.Length);

                central.Send(data);
            }
            catch (Exception ex)
            {
                throw new Errors.InvalidCommandException("ZoneConfig.ResetDefault(): " + ex.Message);
            }
        }

        public static void ResetAll(Central central, dynamic json)
        {
            try
            {
                // Unlike the other methods, no zone byte is written, so that position stays zero.
                Byte[] buffer = new byte[4];

                Byte[] password = Utils.HexToByteArray(json.password);

                Array.Copy(password, 0, buffer, POS_USER_PASS, password.Length);

                Byte[] data = CoreUtils.CmdCabecalhoLorrevio(0x80, 0x05, buffer.Length, central);

                Array.Copy(buffer, 0, data, 7, buffer.Length);

                central.Send(data);
            }
            catch (Exception ex)
            {
                throw new Errors.InvalidCommandException("ZoneConfig.Get(): " + ex.Message);
            }
        }
    }
}
