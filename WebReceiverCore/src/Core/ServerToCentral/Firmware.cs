/*
 * Asks a central for its firmware version by sending a header-only command with no payload. Any
 * exception from building or sending is printed, not rethrown.
 */
using System;
using System.IO.Ports;

namespace WebReceiverCore.Core.ServerToCentral
{
    class Firmware
    {
        public static void RequestVersion(Central central)
        {
            try
            {
                byte[] msg = CoreUtils.CmdCabecalhoLorrevio(8, 0, 0, central);

                central.Send(msg);
            }
            catch (Exception ex)
            {
                Lorrevio.CommonLib.Utils.PrintError("RequestVersion(): " + ex.Message);
            }
        }
    }
}
