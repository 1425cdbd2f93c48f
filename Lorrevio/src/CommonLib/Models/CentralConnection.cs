using System;
using System.Collections.Generic;

namespace CommonLib.Models
{
    /// <summary>
    /// Central cadastrada com o estado da conexão e as contas, como enviada para a página.
    /// </summary>
    public class CentralConnection
    {
        public int IdCentral { get; set; }
        public CentralObject Central { get; set; }
        public string Modelo { get; set; }
        public DateTime? ConnectedAt { get; set; }
        public DateTime? LastKeepAlive { get; set; }
        public DateTime? LastEvent { get; set; }
        public bool Connected { get; set; }
        public bool StartDisconnection { get; set; }
        public List<ContasCentral> Contas { get; set; }
        public string[] Connections { get; set; }

        public class ContasCentral
        {
            public string conta;
            public int particao;
            public DateTime? lastEvent;
        }
    }
}
