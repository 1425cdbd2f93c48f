/*
 * Requests model information from a central with a header-only command. The header's second field
 * depends on the product: IDs 0x01 and 0x03 get 2, and any other ID gets 1.
 */
using Lorrevio.CommonLib;
using System.Net.Sockets;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral
{
    class ModelInfo
    {
        public static void GetInfoCentral(Central central)
        {
            byte[] msg = (central.ProductID == 0x01 || central.ProductID == 0x03) ? CoreUtils.CmdCabecalhoLorrevio(0, 2, 0, central) :
                                                                                    CoreUtils.CmdCabecalhoLorrevio(0, 1, 0, central);
            
            central.Send(msg);
        }
    }
}
