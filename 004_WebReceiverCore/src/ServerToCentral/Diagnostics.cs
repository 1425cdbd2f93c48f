using CommonLib.CentralDomain.Device;
using CommonLib.Connection;
using CommonLib.CoreDomain;
using CommonLib.Integration;
using CommonLib.Log;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebReceiver;
using static CommonLib.CommonLegacy.RetornoExtenso;

namespace WebReceiverCore.ServerToCentral
{
    class Diagnostics
    {
        public static void GetVoltages(Central central)
        {
            // Product IDs 1 and 3 are skipped silently: nothing is sent and the caller gets no
            // signal.
            if (central.ProductID != 1 && central.ProductID != 3)
            {
                byte[] data = CoreUtils.CmdCabecalhoLorrevio(9, 0, 0, central);
                central.Send(data);
            }
        }

    }
}
