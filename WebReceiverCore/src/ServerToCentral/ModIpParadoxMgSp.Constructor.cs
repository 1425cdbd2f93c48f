using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebReceiverCore.ServerToCentral
{
    /// <summary>
    /// Controle para as centrais com IP64 MG SP
    /// </summary>
    partial class ModIpParadoxMgSp
    {
        /// <summary>
        /// Parameterless constructor that performs no initialization of its own.
        /// </summary>
        public ModIpParadoxMgSp()
        {

        }
    }
}
