namespace WebReceiverService.Models
{
    /// <summary>
    /// Link state of one panel origin, as kept by EventConnection.
    /// </summary>
    public enum ConnectionStatus
    {
        DISCONNECTED,
        CONNECTED
    }
}
