/*
 * Sends zone commands to a central from JSON requests. Each method decodes the hex password and
 * builds its payload, then takes a header from CoreUtils.CmdCabecalhoLorrevio sized to that
 * payload, copies the payload in from index 7 and sends it. Failures of any kind, including
 * missing JSON fields, are rethrown as InvalidCommandException prefixed with the method name.
 */
using Lorrevio.CommonLib;
using System;
using System.Net.Sockets;
using WebReceiverCore.Errors;

namespace WebReceiverCore.ServerToCentral
{
    class Zone
    {
        public static void SetBypass(Central central, dynamic json)
        {
            try
            {
                // In the 4-byte payload, byte 0 is the zero-based zone (a zona of 1 becomes 0) and
                // bytes 1 to 3 hold the password. A password longer than 3 bytes makes Array.Copy
                // throw, which surfaces as InvalidCommandException.
                byte[] buff = new byte[1 + 3];

                byte[] senha = Utils.HexToByteArray((string)json.password);
                Array.Copy(senha, 0, buff, 1, senha.Length);
                buff[0] = (byte)(json.zona - 1);

                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(1, 4, buff.Length, central);

                Array.Copy(buff, 0, msg, 7, buff.Length);

                central.Send(msg);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("SetBypass(): " + ex.Message);
            }
        }

        public static void GetZonas(Central central, dynamic json)
        {
            try
            {
                byte[] senha = Utils.HexToByteArray((string)json.password);
                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(1, 0, senha.Length, central);

                Array.Copy(senha, 0, msg, 7, senha.Length);

                central.Send(msg);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("GetZonas(): " + ex.Message);
            }
        }

        public static void GetZona(Central central, dynamic json)
        {
            try
            {
                // This uses the same layout as SetBypass, but the zone comes from id_zona and the
                // header's second field is 1 instead of 4.
                byte[] buff = new byte[1 + 3];

                byte[] senha = Utils.HexToByteArray((string)json.password);
                Array.Copy(senha, 0, buff, 1, senha.Length);
                buff[0] = (byte)(json.id_zona - 1);

                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(1, 1, buff.Length, central);

                Array.Copy(buff, 0, msg, 7, buff.Length);

                central.Send(msg);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("GetZona(): " + ex.Message);
            }
        }
    }
}
