namespace CommonLib.Models
{
    public enum CentralConn
    {
        MON_1,
        MON_2,
        MON_GPRS,
        INVALID,
        SIZE
    }
}
