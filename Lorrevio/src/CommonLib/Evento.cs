using CommonLib.Models;

namespace Lorrevio.CommonLib
{
    /// <summary>
    /// Evento recebido de uma central (Contact ID: conta, código, partição e zona).
    /// </summary>
    public interface IEvento
    {
        long IdEvento { get; set; }
        string Uuid { get; set; }
        string Conta { get; set; }
        string Event { get; set; }
        uint Particao { get; set; }
        uint Zona { get; set; }
        long Timestamp { get; set; }
        int EventCounter { get; set; }
    }

    public class Evento : IEvento
    {
        public long IdEvento { get; set; }
        public string Uuid { get; set; }
        public string Conta { get; set; }
        public string Event { get; set; }
        public uint Particao { get; set; }
        public uint Zona { get; set; }
        public long Timestamp { get; set; }
        public int EventCounter { get; set; }
        public CentralConn Origin { get; set; }

        public override string ToString()
        {
            return $"{Conta} {Event} P{Particao:D2} Z{Zona:D3} (id {IdEvento}, counter {EventCounter})";
        }
    }

    /// <summary>
    /// Evento lido do banco, com a central e a confirmação do monitoramento.
    /// </summary>
    public class EventWithAck : Evento
    {
        public long IdCentral { get; set; }
        public bool IsDelivered { get; set; }
        public string MacAddr { get; set; }
        public string Apelido { get; set; }
    }
}
