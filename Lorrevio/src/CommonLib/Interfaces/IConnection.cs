/*
 * Contract for a connection that starts, sends bytes, closes, and hands received bytes with their
 * length to a registered callback.
 */
namespace CommonLib.Interfaces
{
    public interface IConnection
    {
        void SetReceiveCallback(ReceiveCallback callback);
        bool IsClient();
        bool IsConnected();
        void StartConnection();
        void Send(byte[] data);
        void CloseConnection();
        void CloseConnectionMonitoringServer();
        public delegate void ReceiveCallback(byte[] data, int length);
    }
}
