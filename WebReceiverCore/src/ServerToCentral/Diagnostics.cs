using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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
