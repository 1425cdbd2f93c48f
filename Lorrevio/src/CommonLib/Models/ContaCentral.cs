using System;

namespace CommonLib.Models
{
    /// <summary>
    /// Conta de uma partição de uma central e a hora do seu último evento.
    /// </summary>
    public class ContaCentral
    {
        public int IdCentral { get; set; }
        public string Conta { get; set; }
        public uint Particao { get; set; }
        public DateTime LastEvent { get; set; }
    }
}
