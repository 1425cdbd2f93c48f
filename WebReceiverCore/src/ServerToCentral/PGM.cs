/*
 * Sends PGM commands to a central from JSON requests. Each method decodes the hex password, builds
 * a header sized to its payload, copies the payload in from index 7 and sends it. Any failure is
 * rethrown as InvalidCommandException, tagged with the method name.
 */
using System;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using WebReceiverCore.Errors;

namespace WebReceiverCore.ServerToCentral
{
    class PGM
    {
        public static void GetPGM(Central central, dynamic json)
        {
            try
            {
                byte[] senha = Utils.HexToByteArray((string)json.password);
                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(10, 2, senha.Length, central);

                Array.Copy(senha, 0, msg, 7, senha.Length);

                central.Send(msg);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("GetPGM(): " + ex.Message);
            }
        }

        public static void SetPGM(Central central, dynamic json)
        {
            try
            {
                // The 5-byte payload holds the password bytes from index 0, then the zero-based
                // PGM number at byte 3 (a pgm of 2 becomes 1), then 1 to activate or 0 otherwise
                // at byte 4. A password longer than 5 bytes makes Array.Copy throw.
                byte[] buff = new byte[5];

                byte[] senha = Utils.HexToByteArray((string)json.password);
                Array.Copy(senha, buff, senha.Length);
                buff[3] = (byte)(json.pgm - 1);
                buff[4] = (byte)((bool)json.ativar ? 1 : 0);

                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(10, 0, buff.Length, central);

                Array.Copy(buff, 0, msg, 7, buff.Length);

                central.Send(msg);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("SetPGM(): " + ex.Message);
            }
        }
    }
}
