/*
 * Requests a token from a central. The hex password from the JSON request is decoded and sent as
 * the whole payload, placed from index 7 after the header. Any failure is rethrown as
 * InvalidCommandException naming GetToken.
 */
using System;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using WebReceiverCore.Errors;

namespace WebReceiverCore.ServerToCentral
{
    class Token
    {
        public static void GetToken(Central central, dynamic json)
        {
            try
            {
                byte[] senha = Utils.HexToByteArray((string)json.password);
                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(4, 0, senha.Length, central);

                Array.Copy(senha, 0, msg, 7, senha.Length);

                central.Send(msg);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("GetToken(): " + ex.Message);
            }
        }
    }
}
