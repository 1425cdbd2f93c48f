using System;

namespace CommonLib.Models
{
    /// <summary>
    /// Estado do programa mostrado em api/status: centrais, monitoramento e firmwares.
    /// </summary>
    public class SoftwareStatus
    {
        private static SoftwareStatus instance;

        public static SoftwareStatus GetInstance()
        {
            if (instance == null)
                instance = new SoftwareStatus();
            return instance;
        }

        public CentralStatus Central { get; } = new CentralStatus();
        public MonitoringStatus Monitoring { get; } = new MonitoringStatus();
        public FwCentrais[] fwCentrais { get; set; } = new FwCentrais[0];

        public class CentralStatus
        {
            public int Cadastradas { get; set; }
            public int Online { get; set; }
            public DateTime? LastEventReceived { get; set; }
        }

        public class MonitoringStatus
        {
            public bool IsConnected { get; set; }
            public string Url { get; set; }
            public DateTime? ConnectedAt { get; set; }
            public int PendingEvents { get; set; }
            public int SentWithoutACK { get; set; }
            public DateTime? LastSentEvent { get; set; }
            public DateTime? LastEventAck { get; set; }
            public DateTime? LastKeepAliveSent { get; set; }
            public DateTime? LastKeepAliveReceived { get; set; }
        }

        public struct FwCentrais
        {
            public string modelo;
            public int atualizadas;
            public int desatualizadas;
        }
    }
}
