/*
 * Sends a trouble request to a central with the hex password from the JSON as payload, rethrowing
 * any failure as an invalid-command error.
 */
using Lorrevio.CommonLib;
using System;
using WebReceiverCore.Errors;
using WebReceiverCore.Core;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    internal class Trouble
    {
        public static void GetTrouble(Central central, dynamic json)
        {
            try
            {
                byte[] data = Utils.HexToByteArray((string)json.password);
                byte[] cmd = CoreUtils.CmdCabecalhoLorrevio(12, 0, data.Length, central);
                // The command buffer must hold at least 7 + data.Length bytes.
                Array.Copy(data, 0, cmd, 7, data.Length);
                central.Send(cmd);
            }
            catch (Exception err)
            {
                throw new InvalidCommandException("GetTrouble(): " + err.Message);
            }
        }
    }
}
