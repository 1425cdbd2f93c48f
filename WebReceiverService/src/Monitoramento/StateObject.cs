using System.Net.Sockets;

namespace WebReceiverService.Monitoramento
{
    /// <summary>
    /// The monitoring socket and the buffer its reads land in.
    /// </summary>
    public class StateObject
    {
        public const int BufferSize = 1024;
        public byte[] buffer = new byte[BufferSize];
        public Socket workSocket = null;
    }
}
