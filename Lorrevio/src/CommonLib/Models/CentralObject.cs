using System;

namespace CommonLib.Models
{
    /// <summary>
    /// Dados de uma central (como guardados na tabela Central).
    /// </summary>
    public class CentralObject
    {
        public string Uuid { get; set; }
        public uint? ProductID { get; set; }
        public int IdModIpCentral { get; set; } = -1;
        public string VersaoHW { get; set; }
        public string VersaoFW { get; set; }
        public string FwGprs { get; set; }
        public string Apelido { get; set; }
        public string MacAddr { get; set; }
        public DateTime? LastConnection { get; set; }
        public DateTime? ConnectionGPRS { get; set; }
        public CentralConn Origin { get; set; }

        public string GetOrigin()
        {
            return Origin.ToString();
        }
    }
}
