namespace WebReceiverService.Monitoramento
{
    /// <summary>
    /// One monitoring endpoint: connect out to Url:Port when IsClient, otherwise listen on Port.
    /// </summary>
    public class ConnectionObject
    {
        public string Url { get; set; }
        public int Port { get; set; }
        public bool IsClient { get; set; }
    }
}
