namespace WebReceiverCore
{
    /// <summary>
    /// Sub-comandos (data[1]) das configurações.
    /// </summary>
    public enum ConfigCmd
    {
        GET = 0,
        SET = 1,
        BIND = 2,
        RESET = 4,
        RESET_ALL = 5
    }
}
